using BepInEx;
using BepInEx.Configuration;

namespace Tests;

/// <summary>Another mod with settings, loaded beside the parts in every instance, for the config sync tests.</summary>
[BepInPlugin("tests.sample", "SampleMod", "1.0.0")]
public class SampleMod : BaseUnityPlugin
{
    public static ConfigEntry<float> Volume = null!;
    public static ConfigEntry<string> Name = null!;

    private void Awake()
    {
        Volume = Config.Bind("General", "Volume", 0.5f, "A value the host may sync.");
        Name = Config.Bind("General", "Name", "own", "Another value.");
    }
}
