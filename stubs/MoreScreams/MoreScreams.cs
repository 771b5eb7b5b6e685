// Stand-in for the MoreScreams mod (GUID egeadam.MoreScreams), reached by the parts only through the
// loader: a dead player's voice is still heard for ShutUpAfter seconds after death. Plain: only its
// setting is kept.
using BepInEx;
using BepInEx.Configuration;

namespace MoreScreams
{
    [BepInPlugin("egeadam.MoreScreams", "MoreScreams", "1.0.0")]
    public class MoreScreamsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> ShutUpAfter;

        private void Awake() =>
            ShutUpAfter = Config.Bind("General", "ShutUpAfter", 2f, "Seconds a dead player's voice is still heard after death.");
    }
}
