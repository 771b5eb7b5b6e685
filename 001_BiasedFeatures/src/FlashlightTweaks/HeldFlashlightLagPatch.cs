using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    // Applies the lagged arm pose from both Update and LateUpdate, stepping it at most once per
    // frame.
    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class HeldFlashlightLagPatch
    {
        // How close the lagged pose has to get to the held item before it stops being applied.
        private const float ReleaseAngle = 0.1f;

        private static bool _active;
        private static Quaternion _smoothed;
        private static Quaternion _pose;
        // The item holder's own rotation, restored every frame before the pose is applied on top.
        private static Transform _holder;
        private static Quaternion _holderLocalRotation;
        private static int _lastStepFrame = -1;

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void UpdatePostfix(PlayerControllerB __instance)
        {
            Step(__instance);
        }

        [HarmonyPatch("LateUpdate")]
        [HarmonyPostfix]
        private static void LateUpdatePostfix(PlayerControllerB __instance)
        {
            Step(__instance);
        }

        private static void Step(PlayerControllerB player)
        {
            if (!LagMath.IsLocalPlayer(player))
                return;

            var arms = player.playerModelArmsMetarig;
            var target = player.localArmsRotationTarget;
            if (arms == null || target == null)
                return;

            float strength = LagMath.Strength;
            bool holdingFlashlight = IsHoldingFlashlight(player);
            // Lag needs any held item. Instability alone keeps the patch on only while a
            // flashlight is held.
            bool active = (strength > 0f || FlashlightInstability.Enabled && holdingFlashlight) && !player.inSpecialInteractAnimation && IsHoldingItem(player);
            // Keeps running after the item is put away until the pose has caught up.
            if (!active && !_active)
                return;
            // Special animations cut the pose off at once, with no catch-up.
            if (player.inSpecialInteractAnimation)
            {
                Deactivate();
                return;
            }

            var desired = target.rotation;
            // Stepped at most once per frame, since both hooks call this.
            if (_lastStepFrame != Time.frameCount)
            {
                _lastStepFrame = Time.frameCount;
                if (!_active)
                    Activate(player, arms);
                // Uses the lag strength while active. Otherwise it catches up over a fixed 1/15 s.
                float timeConstant = active && strength > 0f ? strength * LagMath.MaxLagSeconds : 1f / LagMath.VanillaArmFollowRate;
                _smoothed = LagMath.Follow(_smoothed, desired, timeConstant);
                // Released only once within 0.1° of the target, so the arms do not snap when the
                // item is put away.
                if (!active && Quaternion.Angle(_smoothed, desired) < ReleaseAngle)
                {
                    Deactivate();
                    return;
                }
                // The instability is applied in world space on top of the lagged pose.
                _pose = active && holdingFlashlight
                    ? FlashlightInstability.GetOffset(player) * _smoothed
                    : _smoothed;
                if (active)
                    KeepBeamInFrame(player, desired);
            }
            // Applied from both hooks, since the animator rewrites the arms in between.
            arms.rotation = _pose;
            if (_holder != null)
            {
                // Restored first, so the deviation is applied to the holder's own rotation and not
                // compounded frame after frame.
                _holder.localRotation = _holderLocalRotation;
                _holder.rotation = _pose * Quaternion.Inverse(desired) * _holder.rotation;
            }
        }

        // Shortens the pose's deviation so the flashlight's beam stays mostly on screen, and pulls
        // the smoothed pose back by the same amount.
        private static void KeepBeamInFrame(PlayerControllerB player, Quaternion target)
        {
            var camera = player.gameplayCamera;
            if (camera == null || player.currentlyHeldObjectServer is not FlashlightItem flashlight)
                return;
            var deviation = _pose * Quaternion.Inverse(target);
            // Camera forward stands for the unrotated beam, so zero deviation means the beam
            // points along the view.
            float scale = BeamFrameLimiter.FindSafeScale(camera, deviation, camera.transform.forward, BeamFrameLimiter.SpotAngleOf(flashlight.flashlightBulb));
            if (scale >= 1f)
                return;
            _pose = Quaternion.Slerp(Quaternion.identity, deviation, scale) * target;
            // Pulled back by the same scale, so the lag does not push the beam out again next
            // frame. Scale 0 puts it on the target.
            _smoothed = Quaternion.Slerp(target, _smoothed, scale);
        }

        private static bool IsHoldingItem(PlayerControllerB player)
        {
            var held = player.currentlyHeldObjectServer;
            return held != null && held.isHeld && !held.isPocketed;
        }

        private static bool IsHoldingFlashlight(PlayerControllerB player)
        {
            return player.currentlyHeldObjectServer is FlashlightItem flashlight && flashlight.isHeld && !flashlight.isPocketed;
        }

        private static void Activate(PlayerControllerB player, Transform arms)
        {
            _active = true;
            // Starts from the arms' current rotation, so activating does not snap them.
            _smoothed = arms.rotation;
            // If the item holder sits under the arms rig, rotating the arms carries it along;
            // otherwise the holder is rotated directly.
            var holder = player.localItemHolder;
            bool singlePose = holder != null && holder.IsChildOf(arms);
            if (!singlePose && holder != null)
            {
                _holder = holder;
                _holderLocalRotation = holder.localRotation;
            }
            BiasedFeatures.Logger.LogDebug(singlePose
                ? "Held item lag: item holder is under the arms rig, rotating the arms."
                : "Held item lag: item holder is NOT under the arms rig, rotating the holder directly.");
        }

        private static void Deactivate()
        {
            // Gives the holder back the rotation it had when activation took it over.
            if (_holder != null)
                _holder.localRotation = _holderLocalRotation;
            _holder = null;
            _active = false;
        }
    }
}
