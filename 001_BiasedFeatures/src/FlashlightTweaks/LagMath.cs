using UnityEngine;

namespace BiasedFeatures.FlashlightTweaks
{
    /// <summary>
    /// Shared helpers for the flashlight lag effects.
    /// </summary>
    internal static class LagMath
    {
        public const float MaxLagSeconds = 0.5f;

        public const float VanillaArmFollowRate = 15f;

        public static float Strength => Mathf.Clamp01(BiasedFeatures.Settings.FlashlightDelayStrength.Value);

        /// <summary>
        /// One frame of a first-order lag toward the target with the given time constant.
        /// </summary>
        public static Quaternion Follow(Quaternion current, Quaternion target, float timeConstant)
        {
            // Zero or negative time constants mean no lag at all.
            if (timeConstant <= 0f)
                return target;

            // e.g. 60 fps with a 0.25 s constant moves about 6.5% of the way.
            float portion = 1f - Mathf.Exp(-Time.deltaTime / timeConstant);
            return Quaternion.Slerp(current, target, portion);
        }

        /// <summary>
        /// Only the locally controlled, living player.
        /// </summary>
        public static bool IsLocalPlayer(GameNetcodeStuff.PlayerControllerB player)
        {
            var network = GameNetworkManager.Instance;
            return player != null
                && network != null
                && player == network.localPlayerController
                && !player.isPlayerDead;
        }
    }
}
