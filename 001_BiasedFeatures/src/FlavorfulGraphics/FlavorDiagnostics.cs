using UnityEngine;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// Hooks for timing the Flavorful Graphics passes. In this build every hook does nothing and
    /// diagnostics report as off.
    /// </summary>
    internal static class FlavorDiagnostics
    {
        /// <summary>
        /// Every member returns a fixed off value or does nothing, so callers can keep their timing
        /// calls in place.
        /// </summary>
        public static FlavorDiagnosticsMode Mode => FlavorDiagnosticsMode.Off;

        public static int ComparePhase => 0;

        public static float StillSeconds => 0f;

        public static long Begin() => 0L;

        public static void End(FlavorPhase phase, long start, UnityEngine.Object subject = null)
        {
        }

        public static void TickBegin()
        {
        }

        public static void TickEnd()
        {
        }

        public static void Frame(float unscaledDelta, Transform viewer, bool inside, FlavorSurfaces surfaces, FlavorQuality quality)
        {
        }
    }
}
