using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.Spectate;

/// <summary>
/// Replays the followed player's animation updates on the spectator's mirror.
/// Without this the mirror never starts a held-pose animation, leaving its arms floating.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UpdatePlayerAnimationClientRpc))]
internal static class AnimationReplayPatch
{
    /// <summary>
    /// Null when the field is absent; Prefix then always lets the original run.
    /// </summary>
    private static readonly FieldInfo? Stage =
        AccessTools.Field(typeof(Unity.Netcode.NetworkBehaviour), "__rpc_exec_stage");

    private static bool Prefix(PlayerControllerB __instance, int animationState, float animationSpeed)
    {
        // Only the followed player's copy is touched, never the one this client owns.
        if (Stage is null || __instance.IsOwner || FirstPersonSpectate.Target != __instance)
            return true;

        // Server->client sends run in the Execute stage, where the generated body skips the
        // animator : so the state lands but the animation does not, and a player mirrored while
        // already holding an item never starts its hold animation. Re-running the client pass in
        // the Send stage plays it - the same swap the generated RPC wrappers perform.
        if (Stage.GetValue(__instance)?.ToString() != "Execute") return true;

        // Parsed by name because the enum type is read from the field at runtime.
        Stage.SetValue(__instance, Enum.Parse(Stage.FieldType, "Send"));
        FirstPersonSpectate.ReplayAnimation(__instance, animationState, animationSpeed);
        // False skips the original body; the replay takes its place.
        return false;
    }
}
