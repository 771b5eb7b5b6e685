using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace moveposters
{
    /// <summary>
    /// Poster settings. Four BepInEx config entries let operators tune scale and rotation from the config
    /// file or a Configuration Manager overlay. The host applies each change immediately; a remote client
    /// hands its change to the host. Managed posters obtain their base size from their source images rather
    /// than the shell's authored mesh bounds.
    /// </summary>
    internal static partial class PosterConfig
    {
        /// <summary>
        /// For example, a 1920 × 1080 image at scale 1 becomes 1.92 × 1.08 units.
        /// </summary>
        private const float PixelsPerUnityUnit = 1000.0f;
        /// <summary>
        /// Also the depth given to a shell that has none.
        /// </summary>
        private const float MinimumScale = 0.01f;
        /// <summary>
        /// This caps only scales that players send; configured text is checked only for being above
        /// zero.
        /// </summary>
        private const float MaximumRequestedScale = 100.0f;

        /// <summary>
        /// The per-poster "scale, x, y, z" config entries, with their parsed scale and rotation cached by
        /// slot index.
        /// </summary>
        private static ConfigEntry<string>[] _transform = null;
        private static float[] _scaleValue = null;
        private static Vector3[] _rotationValue = null;

        /// <summary>
        /// The client-side opt-out for receiving the host's poster files.
        /// </summary>
        internal static ConfigEntry<bool> ClientReceiveTransfer { get; private set; } = null;

        /// <summary>
        /// The transfer speed in KB/s at which the host sends poster files to every downloader.
        /// </summary>
        internal static ConfigEntry<int> TransferKBPerSecond { get; private set; } = null;

        /// <summary>
        /// The back-and-edge colour of poster shells, as a hex string. A config change re-applies the colour.
        /// </summary>
        internal static ConfigEntry<string> PosterBodyColor { get; private set; } = null;

        /// <summary>
        /// Host decision for whether clients may change a poster's scale and rotation. When this is off the
        /// host keeps its configured values; when on, a player's edit updates the host's config value.
        /// </summary>
        internal static ConfigEntry<bool> AllowPlayerChanges { get; private set; } = null;

        private static readonly Vector3[] _layoutRotation = new Vector3[4];
        private static readonly bool[] _hasLayoutRotation = new bool[4];
        private static readonly float[] DefaultScale = new float[] { 1.0f, 1.0f, 1.0f, 1.0f };
        private static readonly Vector3[] DefaultRotation = new Vector3[]
        {
            new Vector3(0.0f, 118.23f, 0.0f),
            new Vector3(0.0f, 0.0f, 0.0f),
            new Vector3(0.0f, 180.0f, -3.67f),
            new Vector3(0.0f, 62.03f, 2.68f),
        };
        /// <summary>
        /// True only while SetTransformSilently writes the config text.
        /// </summary>
        private static bool _suppressTransformEvents;

        /// <summary>
        /// A second Initialize returns early, so entries are not rebound and no change handlers are
        /// added twice.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Builds everything in the Poster Transform section plus the content transfer and body settings.
        /// Called by <see cref="Plugin"/> at Awake so the entries are bound before the first frame reads them.
        /// </summary>
        /// <param name="config">The plugin's config file.</param>
        public static void Initialize(ConfigFile config)
        {
            if (_initialized)
            {
                return;
            }

            BindLogging(config);

            _transform = new ConfigEntry<string>[4];
            _scaleValue = new float[4];
            _rotationValue = new Vector3[4];

            // A client's preference for its own download, which configures only it.
            ClientReceiveTransfer = config.Bind(
                "Content Transfer",
                "ClientReceiveTransfer",
                true,
                "Not the host: receive the host's poster images and videos so everyone sees the same posters. Rejoin after changing it.");

            // The range is 32..32768 KB/s; the default of 10 * 1024 is 10240 KB/s.
            TransferKBPerSecond = config.Bind(
                "Content Transfer",
                "TransferKBPerSecond",
                10 * 1024,
                new ConfigDescription(
                    "Host only: the speed in KB/s that poster files are sent at, shared by all downloaders (lower it if the game lags during a download).",
                    new AcceptableValueRange<int>(32, 32 * 1024)));

            // Re-applied whenever the setting changes, which is what makes it apply to what already exists.
            PosterBodyColor = config.Bind(
                "Poster Body",
                "Color",
                "#FF1494",
                "The colour (a hex code such as #FF1494) of the poster's back and edges.");
            PosterBodyColor.SettingChanged += (_, _) => PosterBody.ApplyColor();

            AllowPlayerChanges = config.Bind(
                "Poster Transform",
                "AllowPlayerChanges",
                false,
                "Host only: let other players change a poster's scale and rotation (a change is saved in your config). Off keeps the posters yours alone.");

            for (int index = 0; index < 4; index++)
            {
                int posterNumber = index + 1;
                // The for-loop variable is one shared variable, so each handler needs its own
                // copy; capturing index directly would leave every handler seeing 4 once the loop
                // ends.
                int capturedIndex = index;
                string section = "Poster Transform";
                string key = $"Poster{posterNumber} Transform";

                // A key already written in the file wins over the seed, so a hand-tuned config survives every
                // update untouched.
                string migrated = ReadSettingFromFile(config, section, key) != null
                    ? null
                    : MigrateOldTransform(config, posterNumber, index);

                _transform[index] = config.Bind(
                    section,
                    key,
                    FormatTransform(DefaultScale[index], DefaultRotation[index]),
                    $"Poster {posterNumber}'s scale and rotation as \"s, x, y, z\" (the scale, then the x, y and z rotation in degrees), applied immediately for everyone in the lobby.");

                // This write raises no transform change: the handler is attached only further
                // down, and _initialized is still false.
                if (migrated != null)
                {
                    // The value an older release kept in two separate sections, copied once into this entry.
                    _transform[index].Value = migrated;
                }

                // Unparsable text falls back to the defaults in the cache only; the config text is
                // left as it is.
                if (!TryParseTransform(_transform[index].Value, out _scaleValue[index], out _rotationValue[index]))
                {
                    Plugin.LogWarning(
                        $"Poster {posterNumber} transform \"{_transform[index].Value}\" is not \"s, x, y, z\"; " +
                        $"using {FormatTransform(DefaultScale[index], DefaultRotation[index])}.");
                    _scaleValue[index] = DefaultScale[index];
                    _rotationValue[index] = DefaultRotation[index];
                }

                // Attached after the migration write and the first parse, so neither restages a
                // shell.
                _transform[index].SettingChanged += (_, _) => OnTransformChanged(capturedIndex);
            }

            // Set last, so any change event raised during setup returns early in
            // OnTransformChanged.
            _initialized = true;
        }

        /// <summary>
        /// A configured value changed. Validates the text, then applies it — or, on a remote client, hands it to
        /// the host.
        /// </summary>
        private static void OnTransformChanged(int index)
        {
            if (!_initialized || _suppressTransformEvents)
            {
                return;
            }

            // Invalid text keeps the previous cached values while the config keeps the bad text,
            // so nothing moves until the text parses.
            if (!TryParseTransform(_transform[index].Value, out float scale, out Vector3 rotation))
            {
                Plugin.LogWarning(
                    $"Poster {index + 1} transform \"{_transform[index].Value}\" is not \"s, x, y, z\" " +
                    $"(four numbers: the scale, then the rotation in degrees); keeping " +
                    $"{FormatTransform(_scaleValue[index], _rotationValue[index])}.");
                return;
            }

            // Both changes are taken before the cache is overwritten below.
            bool scaleChanged = !Mathf.Approximately(scale, _scaleValue[index]);
            // A squared threshold of 0.000001 means changes under about 0.001 degrees overall are
            // ignored.
            bool rotationChanged = (rotation - _rotationValue[index]).sqrMagnitude > 0.000001f;
            _scaleValue[index] = scale;
            _rotationValue[index] = rotation;

            // The cache already holds the requested value. The shell is left alone here, and the
            // host's clamped and wrapped value comes back through SetTransformSilently.
            if (PosterNet.IsRemoteClient)
            {
                PosterNet.ClientSendTransform(index, scale, rotation);
                return;
            }

            // Each aspect has its own path, so an unchanged scale or rotation restages nothing.
            if (scaleChanged)
            {
                PosterFeature.ApplyConfigToShell(index);
            }

            if (rotationChanged)
            {
                PosterFeature.ApplyRotationToShell(index);
            }
        }

        /// <summary>
        /// Applies a config change a player sent.
        /// When the host's switch is off the request is ignored and the host's own values are republished,
        /// which reverts a client that applied the change locally.
        /// The scale is clamped and the rotation is wrapped into -180..180 before it is stored.
        /// </summary>
        internal static void ApplyTransformFromPlayer(int index, float scale, Vector3 rotation)
        {
            if (!_initialized || index < 0 || index >= 4)
            {
                return;
            }
            // Republishing the host's values reverts a client that already applied its edit
            // locally.
            if (!AllowPlayerChanges.Value)
            {
                PosterFeature.PublishSlotState(index);
                return;
            }
            // This runs before the clamp because Mathf.Clamp returns NaN unchanged. A rejected
            // request is dropped without republishing the host's values.
            if (float.IsNaN(scale) || float.IsInfinity(scale) ||
                float.IsNaN(rotation.x) || float.IsNaN(rotation.y) || float.IsNaN(rotation.z) ||
                float.IsInfinity(rotation.x) || float.IsInfinity(rotation.y) || float.IsInfinity(rotation.z))
            {
                return;
            }

            // For example, 250 becomes 100 and 0.001 becomes 0.01. The config text itself has no
            // upper cap; only player requests do.
            scale = Mathf.Clamp(scale, MinimumScale, MaximumRequestedScale);
            // Each axis is wrapped into -180..180; for example, 270 becomes -90 and 540 becomes
            // 180.
            Vector3 wrapped = new Vector3(
                Mathf.DeltaAngle(0.0f, rotation.x),
                Mathf.DeltaAngle(0.0f, rotation.y),
                Mathf.DeltaAngle(0.0f, rotation.z));
            // Both changes are measured before SetTransformSilently overwrites the cache;
            // afterwards they would always read as unchanged.
            bool scaleChanged = !Mathf.Approximately(scale, _scaleValue[index]);
            bool rotationChanged = (wrapped - _rotationValue[index]).sqrMagnitude > 0.000001f;
            // Stored silently so OnTransformChanged does not fire, then applied explicitly below.
            SetTransformSilently(index, scale, wrapped);

            if (scaleChanged)
            {
                PosterFeature.ApplyConfigToShell(index);
            }

            if (rotationChanged)
            {
                PosterFeature.ApplyRotationToShell(index);
            }
        }

        /// <summary>
        /// Records a slot's out-of-the-box layout rotation. It is used as that slot's rotation only while the
        /// config still holds the shipped default, so a user who has edited the Poster Transform value always
        /// keeps theirs.
        /// </summary>
        internal static void UseLayoutRotationIfDefault(int index, Vector3 layoutEuler)
        {
            if (!_initialized || index < 0 || index >= 4)
            {
                return;
            }
            _layoutRotation[index] = new Vector3(
                Mathf.DeltaAngle(0.0f, layoutEuler.x),
                Mathf.DeltaAngle(0.0f, layoutEuler.y),
                Mathf.DeltaAngle(0.0f, layoutEuler.z));
            _hasLayoutRotation[index] = true;

            // This is an exact text match against the formatted default, for example "1, 0,
            // 118.23, 0" for slot 1, so even a reformatted but equal value counts as user-edited.
            if (_transform[index].Value != FormatTransform(DefaultScale[index], DefaultRotation[index]))
            {
                return;
            }
            // A difference of at most 0.01 degrees overall (squared 0.0001) is treated as the same
            // rotation.
            if ((_layoutRotation[index] - _rotationValue[index]).sqrMagnitude <= 0.0001f)
            {
                return;
            }
            // Only the cache changes. The config text still holds the default, so no change event
            // fires and the shell is not restaged here.
            _rotationValue[index] = _layoutRotation[index];
        }

        /// <summary>
        /// Returns every slot's scale and rotation to its configured value and forgets any layout rotation,
        /// falling back to the defaults where the text does not parse.
        /// </summary>
        internal static void RestoreTransformsFromConfig()
        {
            if (!_initialized)
            {
                return;
            }
            for (int index = 0; index < 4; index++)
            {
                // The layout rotation is dropped, so the configured rotation applies again.
                _hasLayoutRotation[index] = false;
                if (!TryParseTransform(_transform[index].Value, out float scale, out Vector3 rotation))
                {
                    scale = DefaultScale[index];
                    rotation = DefaultRotation[index];
                }
                _scaleValue[index] = scale;
                _rotationValue[index] = rotation;
            }
        }

        /// <summary>
        /// Records a poster's rotation, keeping its current scale, without raising the change event.
        /// </summary>
        internal static void SetRotationSilently(int index, Vector3 eulerAngles)
        {
            if (!_initialized || index < 0 || index >= 4)
            {
                return;
            }
            // The scale comes from the cache, so it stays what the shell already carries.
            SetTransformSilently(index, _scaleValue[index], eulerAngles);
        }

        /// <summary>
        /// Records a poster's scale and rotation without the change event — the shell reflects a config
        /// change itself. <see cref="PosterNet"/> calls this as a client adopts the host's value, which must
        /// not bounce straight back to the host.
        /// </summary>
        internal static void SetTransformSilently(int index, float scale, Vector3 eulerAngles)
        {
            if (!_initialized || index < 0 || index >= 4)
            {
                return;
            }

            Vector3 wrapped = new Vector3(
                Mathf.DeltaAngle(0.0f, eulerAngles.x),
                Mathf.DeltaAngle(0.0f, eulerAngles.y),
                Mathf.DeltaAngle(0.0f, eulerAngles.z));

            // On a client only the cached values follow the host; the config text is left untouched.
            if (PosterNet.IsRemoteClient)
            {
                _scaleValue[index] = scale;
                _rotationValue[index] = wrapped;
                return;
            }

            // The text is rounded (scale to three decimals, angles to two), while the cache keeps
            // the unrounded values. For example, scale 1.23456 is written as "1.235".
            string text = FormatTransform(scale, wrapped);
            if (_transform[index].Value == text)
            {
                // Even when the text is already right, keep the cached values in step with it, so a later
                // scale change is measured against what the shell actually carries.
                _scaleValue[index] = scale;
                _rotationValue[index] = wrapped;
                return;
            }

            // Assigning Value raises SettingChanged synchronously. The flag makes
            // OnTransformChanged return early for this write, and finally clears it even if a
            // handler throws, so later user edits are still seen.
            _suppressTransformEvents = true;
            try
            {
                _transform[index].Value = text;
                // Cached values are written while suppression is still on, so they match the text
                // that was just set.
                _scaleValue[index] = scale;
                _rotationValue[index] = wrapped;
            }
            finally
            {
                _suppressTransformEvents = false;
            }
        }

        /// <summary>Formats a rotation as "x, y, z" with each axis wrapped into -180..180.</summary>
        internal static string FormatRotation(Vector3 rotation)
        {
            return $"{FormatAngle(rotation.x)}, {FormatAngle(rotation.y)}, {FormatAngle(rotation.z)}";
        }

        /// <summary>
        /// Formats one angle wrapped into -180..180 and rounded to two decimals; a negative zero is written
        /// as 0.
        /// </summary>
        private static string FormatAngle(float degrees)
        {
            // For example, 370.126 wraps to 10.126 and rounds to 10.13. A tiny negative such as
            // -0.001 rounds to negative zero.
            float value = Mathf.Round(Mathf.DeltaAngle(0.0f, degrees) * 100.0f) / 100.0f;

            // Negative zero equals zero, so it is replaced with positive zero; otherwise "-0"
            // would be written.
            return (value == 0.0f ? 0.0f : value).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>Formats a transform as "scale, x, y, z" — the shipped entry's exact shape.</summary>
        internal static string FormatTransform(float scale, Vector3 rotation)
        {
            // Invariant culture keeps "." as the decimal mark, which is what TryParseTransform
            // expects. A locale comma would be taken as a separator and give the wrong part count.
            return $"{scale.ToString("0.###", CultureInfo.InvariantCulture)}, {FormatRotation(rotation)}";
        }

        /// <summary>
        /// Reads a transform back out of its "scale, x, y, z" text.
        /// </summary>
        internal static bool TryParseTransform(string text, out float scale, out Vector3 rotation)
        {
            // On failure these outputs are 1 and zero, not the slot's defaults; callers substitute
            // their own.
            scale = 1.0f;
            rotation = Vector3.zero;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Surrounding brackets are dropped, and commas, semicolons, spaces and tabs all
            // separate, so "(1; 0 90 0)" parses. Runs of separators count as one.
            string[] parts = text.Trim().Trim('(', ')', '[', ']')
                .Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 4)
            {
                return false;
            }

            float[] values = new float[4];
            for (int i = 0; i < 4; i++)
            {
                // Invariant-culture parsing accepts texts such as "NaN" and "Infinity", so those
                // are rejected explicitly.
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) ||
                    float.IsNaN(values[i]) || float.IsInfinity(values[i]))
                {
                    return false;
                }
            }

            // Zero gives the shell zero local scale, so its renderer has no bounds; negative flips the shell
            // inside out.
            if (values[0] <= 0.0f)
            {
                return false;
            }

            scale = values[0];
            rotation = new Vector3(values[1], values[2], values[3]);
            return true;
        }

        /// <summary>
        /// Returns a setting's text from the file on disk, for entries Initialize has not bound yet.
        /// </summary>
        private static string ReadSettingFromFile(ConfigFile config, string section, string key)
        {
            try
            {
                string path = config.ConfigFilePath;
                if (!File.Exists(path))
                {
                    return null;
                }

                // Lines before any section header never match, because section names are
                // non-empty.
                string current = string.Empty;
                foreach (string raw in File.ReadLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    if (current != section)
                    {
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    // The key must be non-empty. The first matching line in the section wins.
                    if (equals > 0 && line.Substring(0, equals).Trim() == key)
                    {
                        return line.Substring(equals + 1).Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Migration: an update moved scale and rotation out of their own sections into the one Poster
        /// Transform value, so a user who tuned those two sections keeps their tuning. Returns null when there
        /// is nothing old to carry over.
        /// </summary>
        private static string MigrateOldTransform(ConfigFile config, int posterNumber, int index)
        {
            float scale = DefaultScale[index];
            Vector3 rotation = DefaultRotation[index];
            bool found = false;

            string scaleText = ReadSettingFromFile(config, "Poster Scaling", $"Poster{posterNumber} Scale");
            if (scaleText != null &&
                float.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedScale) &&
                parsedScale > 0.0f)
            {
                scale = parsedScale;
                found = true;
            }

            string rotationText = ReadSettingFromFile(config, "Poster Rotation", $"Poster{posterNumber} Rotation");
            if (rotationText != null)
            {
                // The old rotation was three numbers; anything else leaves the default rotation.
                string[] parts = rotationText.Trim().Trim('(', ')', '[', ']', ' ')
                    .Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 &&
                    float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                    float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    rotation = new Vector3(x, y, z);
                    found = true;
                }
            }

            // One old setting is enough to migrate; the other takes the slot default. For example,
            // an old scale of 2 alone on slot 2 gives "2, 0, 0, 0".
            return found ? FormatTransform(scale, rotation) : null;
        }

        /// <summary>
        /// Returns the current scale for a slot — the host's when known, otherwise the configured one —
        /// floored at the minimum.
        /// </summary>
        public static float GetScale(int index)
        {
            if (index < 0 || index >= 4)
            {
                return 1.0f;
            }

            // The host's scale takes precedence over the local cache.
            if (PosterFeature.TryGetHostScale(index, out float hostScale))
            {
                // This only floors the value; there is no upper cap here.
                return Mathf.Max(MinimumScale, hostScale);
            }
            return Mathf.Max(MinimumScale, _scaleValue[index]);
        }

        /// <summary>Converts source-image pixels into Unity units at a thousand pixels per unit.</summary>
        public static float PixelsToUnity(int pixels)
        {
            return pixels / PixelsPerUnityUnit;
        }

        /// <summary>Converts a source-image pixel rectangle into its unscaled Unity size.</summary>
        public static Vector2 PixelsToUnity(int widthPixels, int heightPixels)
        {
            return new Vector2(PixelsToUnity(widthPixels), PixelsToUnity(heightPixels));
        }

        /// <summary>
        /// Returns a poster's configured physical width and height from its source pixel dimensions.
        /// Falls back when a pixel dimension is unavailable, so a shell whose size cannot be read still
        /// keeps the size it shipped with.
        /// </summary>
        public static Vector2 GetPhysicalSize(
            int index,
            int sourceWidthPixels,
            int sourceHeightPixels,
            Vector2 fallback)
        {
            if (index < 0 || index >= 4)
            {
                return fallback;
            }
            if (sourceWidthPixels <= 0 || sourceHeightPixels <= 0)
            {
                return fallback;
            }
            // For example, 1000 × 1400 pixels at scale 2 gives 2.0 × 2.8 units.
            return PixelsToUnity(sourceWidthPixels, sourceHeightPixels) * GetScale(index);
        }

        /// <summary>
        /// Returns a poster shell's configured local base size for its width, height, and carried depth.
        /// Falls back to the given plane size when no pixel dimension is available, and carries the shell's
        /// depth (or the minimum when it has none) so a two-dimensional poster still has a thin plane.
        /// </summary>
        public static Vector3 GetShellSize(
            int index,
            int sourceWidthPixels,
            int sourceHeightPixels,
            Vector3 fallback)
        {
            Vector2 fallbackPlane = new Vector2(fallback.x, fallback.y);
            Vector2 plane = GetPhysicalSize(index, sourceWidthPixels, sourceHeightPixels, fallbackPlane);
            // A zero or negative depth is replaced by the minimum, so the plane stays thin instead
            // of flat.
            return new Vector3(plane.x, plane.y, fallback.z > 0.0f ? fallback.z : MinimumScale);
        }

        /// <summary>
        /// Returns the non-uniform visual scale that maps the poster shell's current mesh bounds onto the
        /// configured width and height.
        /// </summary>
        public static Vector3 GetShellVisualScale(
            int index,
            int sourceWidthPixels,
            int sourceHeightPixels,
            Vector3 meshBoundsSize)
        {
            if (index < 0 || index >= 4)
            {
                return Vector3.one;
            }

            Vector2 source = new Vector2(
                Mathf.Max(meshBoundsSize.x, 0.0001f),
                Mathf.Max(meshBoundsSize.y, 0.0001f));
            Vector2 configured = GetPhysicalSize(index, sourceWidthPixels, sourceHeightPixels, source);
            // For example, mesh bounds of 0.5 × 0.7 and a configured size of 1.0 × 1.4 give (2, 2,
            // 1). A degenerate axis keeps 1. Without pixel sizes, the fallback equals the bounds,
            // so the ratio is 1.
            float visualX = meshBoundsSize.x > 0.0001f ? configured.x / meshBoundsSize.x : 1.0f;
            float visualY = meshBoundsSize.y > 0.0001f ? configured.y / meshBoundsSize.y : 1.0f;
            return new Vector3(visualX, visualY, 1.0f);
        }

        /// <summary>
        /// Returns the X-axis rotation to apply to a poster — its up/down tilt.
        /// </summary>
        public static float GetTiltX(int index)
        {
            if (index < 0 || index >= 4)
            {
                return 0.0f;
            }
            // The host's tilt takes precedence over the local cache.
            if (PosterFeature.TryGetHostTilt(index, out float hostTiltX, out _))
            {
                return hostTiltX;
            }
            return _rotationValue[index].x;
        }

        /// <summary>
        /// Returns the Z-axis rotation to apply to a poster — its lean.
        /// </summary>
        public static float GetTiltZ(int index)
        {
            if (index < 0 || index >= 4)
            {
                return 0.0f;
            }
            if (PosterFeature.TryGetHostTilt(index, out _, out float hostTiltZ))
            {
                return hostTiltZ;
            }
            return _rotationValue[index].z;
        }

        /// <summary>
        /// Returns the Y-axis rotation to apply to a poster — its heading.
        /// </summary>
        public static float GetRotationY(int index)
        {
            if (index < 0 || index >= 4)
            {
                return 0.0f;
            }
            // Unlike tilt, the heading is always read from the local cache.
            return _rotationValue[index].y;
        }
    }
}
