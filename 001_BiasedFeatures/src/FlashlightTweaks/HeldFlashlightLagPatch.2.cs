/*
 * Rotates the local player's arms rig, and a held item with it, toward a lagged copy of the arms'
 * target rotation, adding the shared instability offset when the item is a flashlight. Step runs
 * from postfixes on the player's Update and LateUpdate; it activates on the first wanted frame,
 * advances the smoothing once per frame and writes the pose on every call. Once the effect is no
 * longer wanted it keeps following until caught up, then deactivates and restores any separately
 * rotated holder.
 */
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    /// <summary>
    /// Makes the local player's arms, and with them a held item, trail the
    /// camera. A held flashlight also gets the shared instability offset.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]
    internal static class HeldFlashlightLagPatch
    {
        /// <summary>
        /// Degrees within which the lagged rotation counts as caught up, allowing release.
        /// </summary>
        private const float ReleaseAngle = 0.1f;

        private static bool _active;
        /// <summary>
        /// _smoothed is the lagged arms rotation; _pose is what gets written, with offset and beam
        /// limiting included.
        /// </summary>
        private static Quaternion _smoothed;
        private static Quaternion _pose;

        // Set when the item holder is not a child of the arms rig, so it has
        // to be rotated on its own.
        private static Transform _holder;
        private static Quaternion _holderLocalRotation;

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            Step(__instance);
        }

        [HarmonyPatch("LateUpdate")]
        [HarmonyPostfix]
        private static void LateUpdatePostfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            Step(__instance);
        }

        private static void Step(GameNetcodeStuff.PlayerControllerB player)
        {
            if (!LagMath.IsLocalPlayer(player))
                return;

            var metarig = player.playerModelArmsMetarig;
            var arms = player.localArmsRotationTarget;
            if (metarig == null || arms == null)
                return;

            float strength = LagMath.Strength;
            bool flashlight = IsHoldingFlashlight(player);
            bool want = (strength > 0f || (FlashlightInstability.Enabled && flashlight)) && !player.inSpecialInteractAnimation && IsHoldingItem(player);

            if (!want && !_active)
                return;

            // Special animations end the effect at once, without catching up.
            if (player.inSpecialInteractAnimation)
            {
                Deactivate();
                return;
            }

            Quaternion target = arms.rotation;

            // Both postfixes call this; the smoothing only advances once per frame.
            if (_lastStepFrame != Time.frameCount)
            {
                _lastStepFrame = Time.frameCount;

                if (!_active)
                    Activate(player, metarig);

                // With delay on, strength 1 gives a 0.5 s time constant; when releasing or with
                // only instability, 0.0667 s keeps the arms close to the target.
                float tc = want && strength > 0f ? strength * 0.5f : 0.06666667f;
                _smoothed = LagMath.Follow(_smoothed, target, tc);

                // Once no longer wanted, release after catching up with the target.
                if (!want && Quaternion.Angle(_smoothed, target) < ReleaseAngle)
                {
                    Deactivate();
                    return;
                }

                // The offset goes on the left because it is a world-space rotation.
                _pose = want && flashlight ? FlashlightInstability.GetOffset(player) * _smoothed : _smoothed;

                if (want)
                    KeepBeamInFrame(player, target);
            }

            // Written on both calls in a frame, not only the one that advanced the smoothing.
            metarig.rotation = _pose;

            if (_holder != null)
            {
                // Reset to the captured local rotation, then given the same world rotation change
                // as the arms: pose relative to target.
                _holder.localRotation = _holderLocalRotation;
                _holder.rotation = _pose * Quaternion.Inverse(target) * _holder.rotation;
            }
        }

        // Scales the offset down when the beam would leave the frame, and folds
        // the scaled result into the smoothed state.
        private static void KeepBeamInFrame(GameNetcodeStuff.PlayerControllerB player, Quaternion target)
        {
            var camera = player.gameplayCamera;
            if (camera == null || !(player.currentlyHeldObjectServer is FlashlightItem fl))
                return;

            // wanted is the full rotation away from the target; a scale of 0.5 keeps half of it,
            // and _smoothed moves the same share toward target so the next follow starts from the
            // limited pose.
            Quaternion wanted = _pose * Quaternion.Inverse(target);
            float scale = BeamFrameLimiter.FindSafeScale(camera, wanted, camera.transform.forward, BeamFrameLimiter.SpotAngleOf(fl.flashlightBulb));
            if (scale >= 1f)
                return;

            _pose = Quaternion.Slerp(Quaternion.identity, wanted, scale) * target;
            _smoothed = Quaternion.Slerp(target, _smoothed, scale);
        }

        /// <summary>
        /// Starts at -1 so the first call always advances.
        /// </summary>
        private static int _lastStepFrame = -1;

        private static bool IsHoldingItem(GameNetcodeStuff.PlayerControllerB player)
        {
            var held = player.currentlyHeldObjectServer;
            return held != null && held.isHeld && !held.isPocketed;
        }

        private static bool IsHoldingFlashlight(GameNetcodeStuff.PlayerControllerB player)
        {
            var held = player.currentlyHeldObjectServer;
            return held is FlashlightItem && held.isHeld && !held.isPocketed;
        }

        private static void Activate(GameNetcodeStuff.PlayerControllerB player, Transform arms)
        {
            _active = true;
            // Starting from the current rotation avoids a jump on activation.
            _smoothed = arms.rotation;

            var holder = player.localItemHolder;
            // A holder under the rig is carried by it; otherwise its local rotation is saved so it
            // can be rotated directly and later restored.
            bool folds = holder != null && holder.IsChildOf(arms);

            if (!folds && holder != null)
            {
                _holder = holder;
                _holderLocalRotation = holder.localRotation;
            }

            BiasedFeatures.Logger.LogDebug(folds
                ? "Held item lag: item holder is under the arms rig, rotating the arms."
                : "Held item lag: item holder is NOT under the arms rig, rotating the holder directly.");
        }

        private static void Deactivate()
        {
            if (_holder != null)
                _holder.localRotation = _holderLocalRotation;
            _holder = null;
            _active = false;
        }
    }
}
