/*
 * Hides a dead body's renderers and blood decals while the local player, or the first-person
 * spectate target, carries it, and shows them again afterwards. Each frame the runner's LateUpdate
 * calls Tick, which walks every player's dead body: held ones are hidden, and ones that were
 * hidden but are no longer held are restored. Any hidden entry that Tick did not refresh this
 * frame is then restored as well. Per-body state remembers which renderers were on and which
 * decals were deactivated, so Restore only turns back on what hiding turned off. Disable restores
 * everything and also calls ReplacementHitbox.RestoreAll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BiasedFeatures.PlayerBodies
{
    /// <summary>
    /// Optional hiding of a held player's dead body.
    ///
    /// While the local player (or the player being spectated in first person) holds a dead body, its
    /// renderers and blood decals are switched off, together with those of a ModelReplacementAPI
    /// replacement body. They are switched back on once the body is no longer held.
    /// </summary>
    internal static class PlayerBodies
    {
        /// <summary>
        /// Minimum gap between renderer sweeps of one held body, so a renderer that appears
        /// mid-hold, such as one on a replacement body, is picked up within a quarter second.
        /// </summary>
        private const float SweepSeconds = 0.25f;
        /// <summary>
        /// Non-null while enabled; Enable returns early on it, so at most one runner exists.
        /// </summary>
        private static GameObject _runner;
        /// <summary>
        /// Set after the first replacement lookup, whether it succeeded or not, so reflection runs
        /// only once; the three cached members stay null if the type or any member was absent.
        /// </summary>
        private static bool _replacementLooked;
        private static FieldInfo _allBodies;
        private static PropertyInfo _controller;
        private static FieldInfo _replacementDeadBody;

        /// <summary>
        /// An entry lives from the body's first Hide until Restore removes it.
        /// </summary>
        private static readonly Dictionary<DeadBodyInfo, HiddenBody> Hidden = new Dictionary<DeadBodyInfo, HiddenBody>();
        /// <summary>
        /// Scratch list of keys to restore, so Restore can remove entries from Hidden without the
        /// dictionary being changed while it is enumerated.
        /// </summary>
        private static readonly List<DeadBodyInfo> Forget = new List<DeadBodyInfo>();
        /// <summary>
        /// Shared buffer that GetComponentsInChildren fills and AddAll drains.
        /// </summary>
        private static readonly List<Renderer> Found = new List<Renderer>();

        private sealed class Part
        {
            public Renderer Renderer;
            /// <summary>
            /// Whether Restore turns the renderer back on; it is set from its state when first
            /// found and set to true whenever Hide switches it off.
            /// </summary>
            public bool WasEnabled;
        }

        private sealed class HiddenBody
        {
            public float NextSweep;
            /// <summary>
            /// Frame of the last Hide; Tick compares it with the current frame to find bodies no
            /// longer reported by any player.
            /// </summary>
            public int LastSeenFrame;
            public readonly List<Part> Parts = new List<Part>();
            /// <summary>
            /// Stops repeated sweeps from adding the same renderer twice.
            /// </summary>
            public readonly HashSet<Renderer> Known = new HashSet<Renderer>();
            /// <summary>
            /// Only decals that Hide deactivated itself are reactivated.
            /// </summary>
            public readonly List<GameObject> HiddenDecals = new List<GameObject>();
        }

        public static void Enable()
        {
            if (_runner != null)
            {
                return;
            }
            _runner = new GameObject("BiasedFeatures.PlayerBodies") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            // Late in the frame, so it acts on the state the game has just finished assigning.
            _runner.AddComponent<PlayerBodiesRunner>();
            BiasedFeatures.Logger.LogDebug("Player bodies: runner created.");
        }

        public static void Disable()
        {
            if (_runner != null)
            {
                UnityEngine.Object.Destroy(_runner);
            }
            _runner = null;
            RestoreAll();
            ReplacementHitbox.RestoreAll();
        }

        internal static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            // Turning the setting off, or leaving the round, shows every hidden body again
            // straight away.
            if (!BiasedFeatures.Settings.HideDeadPlayerBodyWhenHeld.Value || round == null || round.allPlayerScripts == null)
            {
                if (Hidden.Count > 0)
                {
                    RestoreAll();
                }
                return;
            }

            int frame = Time.frameCount;
            foreach (GameNetcodeStuff.PlayerControllerB player in round.allPlayerScripts)
            {
                DeadBodyInfo body = player != null ? player.deadBody : null;
                if (body == null)
                {
                    continue;
                }

                // A body that was dropped or is held by someone else is restored only if it is
                // currently hidden.
                if (IsHeldByLocalPlayer(body))
                {
                    Hide(body, frame);
                }
                else if (Hidden.TryGetValue(body, out HiddenBody state))
                {
                    Restore(body, state);
                }
            }

            // Anything not refreshed this frame is from a round that has ended.
            Forget.Clear();
            foreach (KeyValuePair<DeadBodyInfo, HiddenBody> entry in Hidden)
            {
                // A destroyed body compares equal to null here, and a body that no player lists as
                // its dead body keeps an old frame, so both are restored.
                if (entry.Key == null || entry.Value.LastSeenFrame != frame)
                {
                    Forget.Add(entry.Key);
                }
            }
            foreach (DeadBodyInfo body in Forget)
            {
                if (Hidden.TryGetValue(body, out HiddenBody state))
                {
                    Restore(body, state);
                }
            }
        }

        // --- holding / not holding ------------------------------------------------------

        /// <summary>True while the body is held by the local player.</summary>
        private static bool IsHeldByLocalPlayer(DeadBodyInfo body)
        {
            GrabbableObject held = body.grabBodyObject;
            GameNetworkManager network = GameNetworkManager.Instance;
            // The first-person spectate target, when there is one, counts as the local player.
            GameNetcodeStuff.PlayerControllerB local = global::BiasedFeatures.Spectate.FirstPersonSpectate.Target;
            // The spectate target takes precedence; without one the network's local player is
            // used.
            if (local == null) local = network != null ? network.localPlayerController : null;
            // For example, when spectating player B in first person while B carries the body, it
            // is hidden on this client.
            return held != null && held.isHeld && local != null && held.playerHeldBy == local;
        }

        // --- hiding ---------------------------------------------------------------------

        private static void Hide(DeadBodyInfo body, int frame)
        {
            if (!Hidden.TryGetValue(body, out HiddenBody state))
            {
                state = new HiddenBody();
                Hidden[body] = state;
                BiasedFeatures.Logger.LogDebug($"Player bodies: hiding held body '{body.name}'.");
            }
            state.LastSeenFrame = frame;

            // Collecting the renderers is not a per-frame job.
            if (Time.unscaledTime >= state.NextSweep)
            {
                // Unscaled time keeps the sweep timer running while timeScale is 0.
                state.NextSweep = Time.unscaledTime + SweepSeconds;
                Sweep(body, state);
            }

            // This runs every frame, not only on sweeps, so a renderer the game switches back on
            // is turned off again and marked for restoring.
            foreach (Part part in state.Parts)
            {
                if (part.Renderer != null && part.Renderer.enabled)
                {
                    part.WasEnabled = true;
                    part.Renderer.enabled = false;
                }
            }

            GameObject[] decals = body.bodyBloodDecals;
            if (decals != null)
            {
                foreach (GameObject decal in decals)
                {
                    // Decals that are already inactive are not recorded, so Restore leaves them
                    // off.
                    if (decal != null && decal.activeSelf)
                    {
                        decal.SetActive(false);
                        state.HiddenDecals.Add(decal);
                    }
                }
            }
        }

        /// <summary>
        /// Records every renderer under the body and, when ModelReplacementAPI has replaced it, under
        /// its replacement.
        /// </summary>
        private static void Sweep(DeadBodyInfo body, HiddenBody state)
        {
            Found.Clear();
            // Inactive children are included, so their renderers are recorded too.
            body.GetComponentsInChildren<Renderer>(true, Found);
            AddAll(state);

            GameObject replacement = ReplacementOf(body);
            if (replacement != null)
            {
                replacement.GetComponentsInChildren<Renderer>(true, Found);
                AddAll(state);
            }
        }

        private static void AddAll(HiddenBody state)
        {
            foreach (Renderer renderer in Found)
            {
                if (renderer != null && state.Known.Add(renderer))
                {
                    // A renderer already off when first found keeps WasEnabled false and is left
                    // off on restore, unless something enables it while the body is hidden.
                    state.Parts.Add(new Part { Renderer = renderer, WasEnabled = renderer.enabled });
                }
            }
            Found.Clear();
        }

        /// <summary>
        /// The ModelReplacementAPI replacement of a dead body, if that mod is installed and has one.
        /// Its members are looked up by name once.
        /// </summary>
        internal static GameObject ReplacementOf(DeadBodyInfo body)
        {
            if (!_replacementLooked)
            {
                _replacementLooked = true;
                try
                {
                    // Returns null when ModelReplacementAPI is not loaded, and the cached members
                    // then stay null.
                    Type type = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
                    if (type != null)
                    {
                        _allBodies = type.GetField("allBodies", BindingFlags.Public | BindingFlags.Static);
                        _controller = type.GetProperty("controller", BindingFlags.Public | BindingFlags.Instance);
                        _replacementDeadBody = type.GetField("replacementDeadBody", BindingFlags.Public | BindingFlags.Instance);
                        BiasedFeatures.Logger.LogDebug("Player bodies: ModelReplacementAPI found (" + (_allBodies != null && _controller != null && _replacementDeadBody != null ? "compatible" : "unrecognised layout, ignored") + ").");
                    }
                }
                catch (Exception e)
                {
                    BiasedFeatures.Logger.LogDebug("Player bodies: ModelReplacementAPI lookup failed: " + e.Message);
                }
            }
            // While any member is missing, every call returns null here.
            if (_allBodies == null || _controller == null || _replacementDeadBody == null
                || !(_allBodies.GetValue(null) is System.Collections.IEnumerable all))
            {
                return null;
            }
            try
            {
                foreach (object entry in all)
                {
                    // Destroyed instances linger in the list until their controller is torn down.
                    if (!(entry is UnityEngine.Object alive) || alive == null)
                    {
                        continue;
                    }
                    // The entry belongs to this body when its controller's current dead body is
                    // the same object.
                    if (_controller.GetValue(entry) is PlayerControllerB controller && controller != null
                        && controller.deadBody == body)
                    {
                        return _replacementDeadBody.GetValue(entry) as GameObject;
                    }
                }
            }
            catch (Exception e)
            {
                BiasedFeatures.Logger.LogDebug("Player bodies: ModelReplacementAPI read failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Removes the body from Hidden, so callers iterate a copy such as Forget rather than
        /// Hidden itself.
        /// </summary>
        private static void Restore(DeadBodyInfo body, HiddenBody state)
        {
            foreach (Part part in state.Parts)
            {
                if (part.Renderer != null && part.WasEnabled)
                {
                    part.Renderer.enabled = true;
                }
            }
            foreach (GameObject decal in state.HiddenDecals)
            {
                if (decal != null)
                {
                    decal.SetActive(true);
                }
            }
            Hidden.Remove(body);
            if (body != null)
            {
                BiasedFeatures.Logger.LogDebug($"Player bodies: showing body '{body.name}' again.");
            }
        }

        private static void RestoreAll()
        {
            Forget.Clear();
            // Copying the keys first lets Restore remove entries during the loop.
            Forget.AddRange(Hidden.Keys);
            foreach (DeadBodyInfo body in Forget)
            {
                if (Hidden.TryGetValue(body, out HiddenBody state))
                {
                    Restore(body, state);
                }
            }
            Forget.Clear();
        }
    }

    /// <summary>Runs late in the frame.</summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class PlayerBodiesRunner : MonoBehaviour
    {
        /// <summary>
        /// Runs PlayerBodies before ReplacementHitbox each frame; the execution order of 10000
        /// places this after default-order LateUpdate calls.
        /// </summary>
        private void LateUpdate()
        {
            PlayerBodies.Tick();
            ReplacementHitbox.Tick();
        }
    }
}
