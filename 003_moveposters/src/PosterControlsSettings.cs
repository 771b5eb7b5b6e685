/*
 * Holds the controls' fixed tuning values and the local stare volume, which SetStareVolume clamps
 * to 0–300, so 450 becomes 300.
 */
using UnityEngine;

namespace moveposters;

internal static class PosterControlsSettings
{
    /// <summary>Seconds without looking around before the bar fades out.</summary>
    internal const float HideDelay = 3f;

    internal const string ClickKey = "<Mouse>/leftButton";

    internal const int StareVolumeMax = 300;

    internal static int StareVolumePercent { get; private set; } = 100;

    internal static void SetStareVolume(int percent)
    {
        StareVolumePercent = Mathf.Clamp(percent, 0, StareVolumeMax);
    }
}
