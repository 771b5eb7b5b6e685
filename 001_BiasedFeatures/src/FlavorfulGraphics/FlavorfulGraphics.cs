/*
 * Runs the graphics feature from a persistent hidden object whose LateUpdate calls Tick once per
 * frame. Each tick reads the settings, decides whether the effect is wanted, and switches it on or
 * off to match. While it is on, it passes the viewer, the watched player's inside-factory flag and
 * a quality plan to the shared FlavorSurfaces instance. Switching off is the same surface Tick
 * called with false at Low quality. A frame-rate guard samples 10-second windows after a 20-second
 * grace period and logs one hint when the average falls below 30 fps. Any exception latches the
 * whole feature off.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// <b>Flavorful Graphics</b>: a hidden runner ticks this after every frame. While a round is
    /// loaded and the settings ask for it, the surface pass runs at the configured quality from the
    /// view of the local player (or the player being spectated); otherwise everything goes back to
    /// the game's own look. A failure switches the feature off until the game is restarted.
    /// </summary>
    internal static class FlavorfulGraphics
    {
        /// <summary>Seconds of frames averaged for one frame-rate reading.</summary>
        private const float GuardWindowSeconds = 10f;
        /// <summary>Below this average the player is told once that the quality may be too high.</summary>
        private const float GuardMinFps = 30f;
        /// <summary>Seconds after switching on before the frame rate is watched.</summary>
        private const float GuardGraceSeconds = 20f;
        /// <summary>Longer frames (hitches, loading) are not counted.</summary>
        private const float MaxFrameForGuard = 0.25f;

        /// <summary>
        /// The single host object; being non-null is what makes a repeated Enable a no-op.
        /// </summary>
        private static GameObject _runner;
        private static bool _active;
        /// <summary>
        /// Latched by Tick on any exception and never cleared here, so every later tick returns at
        /// once.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Quality steps subtracted from the configured level; this class only ever resets it to
        /// zero.
        /// </summary>
        private static int _guardSteps;
        private static float _guardTime;
        private static int _guardFrames;
        /// <summary>
        /// Unscaled time of the last Activate, used to measure the grace period before frames are
        /// counted.
        /// </summary>
        private static float _activeSince;
        private static bool _guardWarned;

        public static void Enable()
        {
            if (_runner != null)
            {
                return;
            }
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner out of the
            // hierarchy and alive across scene loads.
            _runner = new GameObject("BiasedFeatures.FlavorfulGraphics") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.AddComponent<FlavorfulGraphicsRunner>();
            BiasedFeatures.Logger.LogDebug("Flavorful Graphics: runner created.");
        }

        public static void Disable()
        {
            // Deactivate runs first, even when nothing is active, so the surfaces are handed back
            // before the runner goes.
            Deactivate();
            if (_runner != null)
            {
                UnityEngine.Object.Destroy(_runner);
            }
            _runner = null;
        }

        internal static void Tick()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                _failed = true;
                BiasedFeatures.Logger.LogError($"Flavorful Graphics failed and has been switched off until the game is restarted: {ex}");
                // Cleanup has its own try, so a second failure is logged rather than thrown out of
                // LateUpdate.
                try
                {
                    Deactivate();
                }
                catch (Exception cleanup)
                {
                    BiasedFeatures.Logger.LogError("Flavorful Graphics could not clean up completely: " + cleanup.Message);
                }
            }
        }

        private static void Run()
        {
            BiasedConfig settings = BiasedFeatures.Settings;
            if (settings != null)
            {
                FlavorFeatures.Refresh(settings.GraphicsMaterials.Value, settings.GraphicsDetails.Value, settings.GraphicsGeometry.Value);
            }
            // "Off" is matched trimmed and case-insensitively; an empty feature mask also counts
            // as not wanted.
            bool wanted = settings != null
                          && !string.Equals(settings.GraphicsQuality.Value?.Trim(), "Off", StringComparison.OrdinalIgnoreCase)
                          && FlavorFeatures.Mask != 0;

            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = round != null ? round.localPlayerController : null;
            // Without a round or a local player there is no viewpoint, so the effect is dropped
            // until both exist.
            if (!wanted || round == null || local == null)
            {
                if (_active)
                {
                    Deactivate();
                }
                return;
            }
            if (!_active)
            {
                Activate();
            }

            // A dead local player who is spectating someone sees that player's surroundings, so
            // that player's inside-factory flag is used.
            PlayerControllerB watched = local.isPlayerDead && local.spectatedPlayerScript != null ? local.spectatedPlayerScript : local;
            Camera camera = round.activeCamera;
            Transform viewer = camera != null ? camera.transform : null;

            FlavorQuality configured = ParseQuality(settings.GraphicsQuality.Value);
            // A new quality level restarts the measuring window, so no reading mixes frames from
            // two levels; _guardWarned is kept, so the hint still appears at most once per
            // activation.
            if (configured != _configured)
            {
                _configured = configured;
                _guardSteps = 0;
                _guardTime = 0f;
                _guardFrames = 0;
            }
            GuardFrameRate(Time.unscaledDeltaTime);

            // The effective level is the enum's integer value minus _guardSteps, floored at 0.
            FlavorQuality quality = (FlavorQuality)Mathf.Max(0, (int)_configured - _guardSteps);
            QualityPlan plan = QualityPlan.For(quality);
            FlavorDiagnostics.Frame(Time.unscaledDeltaTime, viewer, watched.isInsideFactory, Surfaces, quality);
            FlavorDiagnostics.TickBegin();
            Surfaces.Tick(true, watched.isInsideFactory, viewer, in plan, quality);
            FlavorDiagnostics.TickEnd();
        }

        private static void Activate()
        {
            _guardSteps = 0;
            _guardWarned = false;
            _guardTime = 0f;
            _guardFrames = 0;
            _activeSince = Time.unscaledTime;
            _active = true;
            BiasedFeatures.Logger.LogDebug("Flavorful Graphics: Nightmare is on.");
        }

        private static void Deactivate()
        {
            // The old state is captured so Deactivate can be called from any path but logs only on
            // a real switch-off.
            bool wasActive = _active;
            _active = false;
            QualityPlan plan = QualityPlan.For(FlavorQuality.Low);
            Surfaces.Tick(false, false, null, in plan, FlavorQuality.Low);
            if (wasActive)
            {
                BiasedFeatures.Logger.LogDebug("Flavorful Graphics: back to Vanilla.");
            }
        }

        private static void GuardFrameRate(float unscaledDelta)
        {
            // Paused frames, zero-length frames and frames over 0.25 s would skew the average, so
            // they are not counted.
            if (Time.timeScale <= 0f || unscaledDelta <= 0f || unscaledDelta > MaxFrameForGuard)
            {
                return;
            }
            if (Time.unscaledTime - _activeSince < GuardGraceSeconds)
            {
                return;
            }
            _guardTime += unscaledDelta;
            _guardFrames++;
            if (_guardTime < GuardWindowSeconds)
            {
                return;
            }
            // For example, 250 counted frames over 10.0 s gives 25 fps, which is below 30 and
            // leads to the hint if the level is above 0.
            float fps = _guardFrames / _guardTime;
            _guardTime = 0f;
            _guardFrames = 0;
            // No hint is logged when the effective level is already 0, since the quality cannot go
            // any lower.
            if (fps >= GuardMinFps || (int)_configured - _guardSteps <= 0)
            {
                return;
            }
            if (_guardWarned)
            {
                return;
            }
            _guardWarned = true;
            BiasedFeatures.Logger.LogInfo($"Flavorful Graphics: the frame rate stayed around {fps:0} fps at {_configured} quality. Lower the Quality setting if that is too low.");
        }

        private static FlavorQuality ParseQuality(string value)
        {
            if (string.Equals(value?.Trim(), "Low", StringComparison.OrdinalIgnoreCase))
            {
                return FlavorQuality.Low;
            }
            if (string.Equals(value?.Trim(), "High", StringComparison.OrdinalIgnoreCase))
            {
                return FlavorQuality.High;
            }
            // Anything other than Low or High, including a misspelling, is treated as Medium;
            // "Off" never reaches here because Run returns before this point.
            return FlavorQuality.Medium;
        }

        private static readonly FlavorSurfaces Surfaces = new FlavorSurfaces();
        private static FlavorQuality _configured = FlavorQuality.Medium;
    }
}
