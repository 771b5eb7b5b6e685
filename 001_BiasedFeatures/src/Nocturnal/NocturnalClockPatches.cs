/*
 * Makes the HUD clock read hours past midnight during nocturnal overtime. The SetClock prefix adds
 * the overtime progress to the normalized time. The postfix rewrites the text once the minutes
 * reach 1440. The GetClockTimeFormatted prefix replaces the game's result for times past 1440
 * while nocturnal mode is on.
 */
using BiasedFeatures.Nocturnal;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BiasedFeatures.Nocturnal;

/// <summary>
/// The time shown on the HUD clock, including the hours after midnight.
/// </summary>
[HarmonyPatch(typeof(HUDManager))]
internal static class NocturnalClockPatches
{
    private const int MinutesAtMidnight = 1440;

    private static int ClockMinutes(float timeNormalized, float numberOfHours)
    {
        // The day starts at 6:00, which is 360 minutes.
        return (int)(timeNormalized * (60f * numberOfHours)) + 360;
    }

    private static string AfterMidnight(int minutes, bool createNewLine)
    {
        // For example, 1530 gives 25 − 24 = 1, so "01:30" is trimmed to "1:30 AM". Hour 0 becomes
        // 12, so 1440 to 1499 read as 12:xx AM.
        var hours = minutes / 60 - 24;

        if (hours == 0)
        {
            hours = 12;
        }
        else if (hours > 12)
        {
            hours %= 12;
        }

        return string.Format("{0:00}:{1:00}", hours, minutes % 60).TrimStart('0')
            + (createNewLine ? "\n" : " ") + "AM";
    }

    /// <summary>
    /// During overtime the extra time past midnight is added before the time is turned into digits.
    /// </summary>
    [HarmonyPatch("SetClock")]
    [HarmonyPrefix]
    private static void SetClockPrefix(ref float timeNormalized)
    {
        if (NocturnalMode.InOvertime && NocturnalMode.Overtime > 0f)
        {
            timeNormalized += NocturnalMode.Overtime;
        }
    }

    [HarmonyPatch("SetClock")]
    [HarmonyPostfix]
    private static void SetClockPostfix(HUDManager __instance, float timeNormalized,
        float numberOfHours, bool createNewLine)
    {
        if (!NocturnalMode.InOvertime || NocturnalMode.Overtime <= 0f)
        {
            return;
        }

        // Below midnight, the game's own text is kept.
        var minutes = ClockMinutes(timeNormalized, numberOfHours);

        if (minutes >= MinutesAtMidnight)
        {
            __instance.clockNumber.text = AfterMidnight(minutes, createNewLine);
        }
    }

    [HarmonyPatch("GetClockTimeFormatted")]
    [HarmonyPrefix]
    private static bool FormatPrefix(float timeNormalized, float numberOfHours, bool createNewLine,
        ref string __result)
    {
        if (!NocturnalMode.Enabled)
        {
            return true;
        }

        var minutes = ClockMinutes(timeNormalized, numberOfHours);

        // A value of exactly 1440 is still left to the game's formatting.
        if (minutes <= MinutesAtMidnight)
        {
            return true;
        }

        __result = AfterMidnight(minutes, createNewLine);
        return false;
    }
}
