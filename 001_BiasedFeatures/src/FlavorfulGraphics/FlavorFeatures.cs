using System;
using System.Collections.Generic;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// Which of the effects are on at all: three settings' worth of names, one list per group
    /// (<b>Materials</b>, <b>Details</b> and <b>Geometry</b>). <c>All</c> turns on the whole group,
    /// and a misspelled name, or one the group does not carry, is logged and simply not applied.
    ///
    /// The mask lives in a static so callers ask this class through <see cref="Has"/> rather than
    /// carry it around; the lists are re-read only when their text changes.
    /// </summary>
    internal static class FlavorFeatures
    {
        /// <summary>The names the Materials list may carry.</summary>
        public const FlavorFeature MaterialGroup = FlavorFeature.Surfaces | FlavorFeature.Creatures
                                                 | FlavorFeature.WallCrevices | FlavorFeature.SharpAngles
                                                 | FlavorFeature.Doorways | FlavorFeature.MurkyWater;

        /// <summary>The names the Details list may carry.</summary>
        public const FlavorFeature DetailGroup = FlavorFeature.Mould | FlavorFeature.CinderBlocks
                                               | FlavorFeature.Rust;

        /// <summary>The names the Geometry list may carry: every feature the other two lists do not.</summary>
        public const FlavorFeature GeometryGroup = FlavorFeature.All & ~(MaterialGroup | DetailGroup);

        /// <summary>Everything the build can give.</summary>
        public const FlavorFeature Available = FlavorFeature.All;

        /// <summary>
        /// Null at first, so the first Refresh always parses, even when all three lists are empty.
        /// </summary>
        private static string _text;

        /// <summary>A plain-language reading of <see cref="Mask"/> for the diagnostics log.</summary>
        public static string Describe()
        {
            if (Mask == FlavorFeature.All)
            {
                return "all features";
            }
            if (Mask == FlavorFeature.None)
            {
                return "no features";
            }
            var off = new List<string>();
            var seen = new HashSet<FlavorFeature>();
            // A name can share its value with another, so seen drops the repeats. The bit test
            // skips combined values such as All.
            foreach (FlavorFeature single in System.Enum.GetValues(typeof(FlavorFeature)))
            {
                if (!seen.Add(single) || (single & (single - 1)) != 0 || single == FlavorFeature.None
                    || (FlavorFeature.All & single) == 0 || (Mask & single) != 0)
                {
                    continue;
                }
                off.Add(single.ToString());
            }
            return "without " + string.Join(", ", off);
        }

        /// <summary>Whether one feature is on - most of the code's calls go through here.</summary>
        public static bool Has(FlavorFeature feature) => (Mask & feature) != 0;

        /// <summary>Re-read the groups' text - a no-op unless one of them changed since the last read.</summary>
        public static void Refresh(string materials, string details, string geometry)
        {
            // Called every frame, so the three texts are compared as one value and parsed only when it changes.
            string read = materials + "\u0001" + details + "\u0001" + geometry;
            if (string.Equals(read, _text, StringComparison.Ordinal))
            {
                return;
            }
            _text = read;

            // If all three lists are empty the mask is None, which Run treats the same as Quality
            // set to Off.
            Mask = Parse(materials, MaterialGroup, "Materials")
                 | Parse(details, DetailGroup, "Details")
                 | Parse(geometry, GeometryGroup, "Geometry");
        }

        /// <summary>One group's own names only - a name the group does not carry is refused and logged.</summary>
        private static FlavorFeature Parse(string text, FlavorFeature allowed, string list)
        {
            FlavorFeature mask = FlavorFeature.None;
            // A null list counts as empty. Commas, semicolons, bars and any whitespace all
            // separate names.
            foreach (string token in (text ?? string.Empty).Split(new[] { ',', ';', ' ', '|', '\t', '\n', '\r' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                // All expands only to this list's own group.
                if (token.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    mask |= allowed;
                }
                else if (Enum.TryParse(token, ignoreCase: true, out FlavorFeature feature)
                         && feature != FlavorFeature.All && feature != FlavorFeature.None
                         && (feature & allowed) == feature)
                {
                    mask |= feature;
                }
                else
                {
                    BiasedFeatures.Logger.LogWarning($"Flavorful Graphics: \"{token}\" is not a feature of the {list} list and was ignored.");
                }
            }
            return mask;
        }

        /// <summary>Starts as everything until the settings are first read.</summary>
        public static FlavorFeature Mask { get; private set; } = FlavorFeature.All;
    }
}
