// Stand-in for the always-hear-walkies mod (ZetaArcade.LCAlwaysHearActiveWalkieFork), reached by
// the parts only through the loader and by name. Its small work is real: the local player counts as
// listening on a walkie (holdingWalkieTalkie) when a powered walkie comes within AudibleDistance, and
// no longer when it leaves; while near, its own voice pass plays every transmitting player flat, at
// full volume.
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;

namespace LCAlwaysHearActiveWalkie
{
    [BepInPlugin("ZetaArcade.LCAlwaysHearActiveWalkieFork", "LCAlwaysHearActiveWalkieFork", "1.0.0")]
    public class AlwaysHearWalkiePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> AudibleDistance;

        private PlayerControllerB listener;
        private bool wasNear;

        private void Awake() =>
            AudibleDistance = Config.Bind("General", "AudibleDistance", 20f, "How near (meters) a powered walkie must be for you to hear it.");

        private void Update()
        {
            var round = StartOfRound.Instance;
            var local = round != null ? round.localPlayerController : null;
            if (local == null || local.isPlayerDead) return;
            bool near = false;
            foreach (var walkie in WalkieTalkie.allWalkieTalkies)
            {
                if (walkie != null && walkie.isBeingUsed &&
                    (walkie.playerHeldBy == local || Vector3.Distance(walkie.transform.position, local.transform.position) <= AudibleDistance.Value))
                    near = true;
            }
            // The flag is changed only when a walkie comes near or goes, so the game's own setting of it stands.
            if (local != listener) (listener, wasNear) = (local, false);
            if (near != wasNear) local.holdingWalkieTalkie = wasNear = near;
            if (near) UpdateVoices(round, local);
        }

        /// <summary>The mod's voice pass: every other player transmitting on a walkie is heard flat, at full volume.</summary>
        public static void UpdateVoices(StartOfRound round, PlayerControllerB listener)
        {
            foreach (var player in round.allPlayerScripts)
            {
                if (player == null || player == listener || !player.speakingToWalkieTalkie) continue;
                if (player.currentVoiceChatIngameSettings != null) player.currentVoiceChatIngameSettings.set2D = true;
                if (player.voicePlayerState != null) player.voicePlayerState.Volume = 1f;
            }
        }
    }
}
