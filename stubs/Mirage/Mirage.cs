// Stand-in for the Mirage mod (GUID qwbarch.Mirage), reached by the parts only by name: enemies that
// mimic a player play that player's voice through an AudioSource of their own (MimicVoice). Plain:
// the scene's MimicVoice components are built by whoever needs them.
using BepInEx;
using GameNetcodeStuff;
using UnityEngine;

namespace Mirage
{
    [BepInPlugin("qwbarch.Mirage", "Mirage", "1.0.0")]
    public class MiragePlugin : BaseUnityPlugin
    {
    }
}

namespace Mirage.Unity
{
    /// <summary>A voice Mirage plays: whose voice it copies, and the source it plays on.</summary>
    public class MimicVoice : MonoBehaviour
    {
        public PlayerControllerB mimicPlayer;
        public AudioSource audioSource;
    }
}
