// Stand-in for the game's player settings (IngamePlayerSettings): plain values, no menu.
using UnityEngine;

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; set; }

    /// <summary>The settings in effect.</summary>
    public Settings settings = new Settings();

    public bool flipCamera;

    private void Awake() => Instance = this;

    public class Settings
    {
        public bool headBobbing = true;
    }
}
