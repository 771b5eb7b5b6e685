using BepInEx.Configuration;
using UnityEngine;

namespace moveposters;

internal static class PosterConfig
{
    private const float PixelsPerUnityUnit = 1000f;
    private const float MinimumScale = 0.01f;

    private static bool _initialized;

    private static ConfigEntry<float>[] _scale = null!;
    private static ConfigEntry<float>[] _tiltX = null!;
    private static ConfigEntry<float>[] _tiltZ = null!;
    internal static ConfigEntry<bool> LogErrors { get; private set; } = null!;
    internal static ConfigEntry<bool> LogWarnings { get; private set; } = null!;
    internal static ConfigEntry<bool> LogInfo { get; private set; } = null!;
    internal static ConfigEntry<bool> LogDebugs { get; private set; } = null!;

    internal static ConfigEntry<bool> EnableContentTransfer { get; private set; } = null!;
    internal static ConfigEntry<int> VideoMaxSizeMB { get; private set; } = null!;
    internal static ConfigEntry<int> ImageMaxSizeMB { get; private set; } = null!;
    internal static ConfigEntry<int> TransferKBPerSecond { get; private set; } = null!;

    private static readonly float[] DefaultScale = [1f, 1f, 1f, 1f];
    private static readonly float[] DefaultTiltX = [0f, 0f, 0f, 0f];
    /// <summary>
    /// The arrays are indexed by poster index 0 to 3 and must stay the same length as the entry
    /// arrays.
    /// </summary>
    private static readonly float[] DefaultTiltZ = [0f, 0f, -3.67f, 2.68f];

    public static void Initialize(ConfigFile config)
    {
        // Binding twice would attach duplicate SettingChanged handlers, so later calls are no-ops.
        if (_initialized)
            return;

        _scale = new ConfigEntry<float>[4];
        _tiltX = new ConfigEntry<float>[4];
        _tiltZ = new ConfigEntry<float>[4];

        LogErrors = config.Bind(
            section: "Logging",
            key: "LogErrors",
            defaultValue: true,
            description: "Enable error logging.");

        LogWarnings = config.Bind(
            section: "Logging",
            key: "LogWarnings",
            defaultValue: true,
            description: "Enable warning logging.");

        LogDebugs = config.Bind(
            section: "Logging",
            key: "LogDebugs",
            defaultValue: false,
            description: "Enable debug logging.");

        LogInfo = config.Bind(
            section: "Logging",
            key: "LogInfo",
            defaultValue: false,
            description: "Enable informational logging.");

        EnableContentTransfer = config.Bind(
            section: "Content Transfer",
            key: "EnableContentTransfer",
            defaultValue: true,
            description:
            "When you are a non-host player, automatically download the host's poster " +
            "images/videos that you do not already have, and show them in real time. " +
            "When you are the host, allow other players to download them from you. " +
            "Downloads are cached by content hash and never touch your own CustomPosters folder.");

        // The accepted range is enforced by BepInEx; 0 turns off video transfer entirely.
        VideoMaxSizeMB = config.Bind(
            section: "Content Transfer",
            key: "VideoMaxSizeMB",
            defaultValue: 25,
            new ConfigDescription(
                "Largest video (.mp4) in megabytes that will be transferred. As a client, larger " +
                "host videos are not requested. As the host, requests for larger videos are refused. " +
                "0 = never transfer videos.",
                new AcceptableValueRange<int>(0, 1024)));

        ImageMaxSizeMB = config.Bind(
            section: "Content Transfer",
            key: "ImageMaxSizeMB",
            defaultValue: 20,
            new ConfigDescription(
                "Largest image in megabytes that will be transferred. 0 = never transfer images.",
                new AcceptableValueRange<int>(0, 256)));

        // The minimum of 32 keeps the shared upload budget from being set to zero.
        TransferKBPerSecond = config.Bind(
            section: "Content Transfer",
            key: "TransferKBPerSecond",
            defaultValue: 256,
            new ConfigDescription(
                "Host only: total upload budget, in kilobytes per second, shared by all " +
                "downloading players. Lower it if gameplay lags while someone is downloading.",
                new AcceptableValueRange<int>(32, 4096)));

        for (var index = 0; index < 4; index++)
        {
            var posterNumber = index + 1;
            // The loop variable is copied so each SettingChanged handler reports its own poster
            // rather than sharing one variable.
            var capturedIndex = index;

            _scale[index] = config.Bind(
                section: "Poster Scaling",
                key: $"Poster{posterNumber} Scale",
                defaultValue: DefaultScale[index],
                description:
                    $"Poster {posterNumber} physical size multiplier. " + "1.0 uses the uploaded file's raw pixel dimensions at 1000 pixels per Unity unit. " + "Both width and height are scaled equally to preserve the file's aspect ratio.");

            _tiltX[index] = config.Bind(
                section: "Poster Original Tilt",
                key: $"Poster{posterNumber} Tilt X",
                defaultValue: DefaultTiltX[index],
                description:
                    $"Poster {posterNumber} original/default X tilt in degrees. " + "This is the starting tilt and does not control manual rotation.");

            _tiltZ[index] = config.Bind(
                section: "Poster Original Tilt",
                key: $"Poster{posterNumber} Tilt Z",
                defaultValue: DefaultTiltZ[index],
                description:
                    $"Poster {posterNumber} original/default Z tilt in degrees. " + "This is the starting tilt and does not control manual rotation.");

            // Handlers are attached only after all three entries for this poster are bound, so a
            // change can read both tilt values.
            _scale[index].SettingChanged += (_, _) =>
            {
                OnScaleChanged(capturedIndex);
            };

            _tiltX[index].SettingChanged += (_, _) =>
            {
                OnTiltChanged(capturedIndex);
            };

            _tiltZ[index].SettingChanged += (_, _) =>
            {
                OnTiltChanged(capturedIndex);
            };
        }

        // Set before the startup logging below, which reads every entry through the getters.
        _initialized = true;

        Plugin.LogInfo("Poster scaling configuration initialized. " + "Source dimensions use 1000 pixels = 1 Unity unit.");

        for (var index = 0; index < 4; index++)
        {
            Plugin.LogInfo(
                $"Poster {index + 1} scale: " + $"{GetScale(index):0.###}x");

            Plugin.LogInfo(
                $"Poster {index + 1} original tilt: " + $"X={GetTiltX(index):0.##}°, " + $"Z={GetTiltZ(index):0.##}°");
        }
    }

    private static void OnScaleChanged(int index)
    {
        // Changes raised before setup finishes are ignored, because the getters and shell updates
        // depend on every entry being bound.
        if (!_initialized)
            return;

        var currentScale = GetScale(index);

        Plugin.LogInfo(
            $"Poster {index + 1} scale changed: " + $"scale={currentScale:0.###}x");

        // The shell is resized immediately, so edits made while playing take effect without
        // reloading.
        PosterFeature.ApplyConfigToShell(index);
    }

    private static void OnTiltChanged(int index)
    {
        if (!_initialized)
            return;

        Plugin.LogInfo(
            $"Poster {index + 1} tilt changed: " + $"X={GetTiltX(index):0.###}, " + $"Z={GetTiltZ(index):0.###}");

        PosterFeature.ApplyTiltToShell(index);
    }

    public static float GetScale(int index)
    {
        // Out-of-range indices fall back to the neutral multiplier instead of throwing, since the
        // entry arrays hold exactly four items.
        if (index < 0 || index >= 4)
            return 1f;

        // A scale received from the host takes precedence over the local config entry, so every
        // player sizes the poster the same way; both paths are floored at MinimumScale so a zero
        // or negative value never collapses or mirrors the poster.
        if (PosterFeature.TryGetHostScale(index, out var hostScale))
            return Mathf.Max(MinimumScale, hostScale);

        return Mathf.Max(MinimumScale, _scale[index].Value);
    }

    public static float PixelsToUnity(int pixels)
    {
        // Float division keeps fractional units; 1920 pixels becomes 1.92 units.
        return pixels / PixelsPerUnityUnit;
    }

    public static Vector2 PixelsToUnity(int widthPixels, int heightPixels)
    {
        return new Vector2(
            PixelsToUnity(widthPixels),
            PixelsToUnity(heightPixels));
    }

    public static Vector2 GetPhysicalSize(
        int index,
        int sourceWidthPixels,
        int sourceHeightPixels,
        Vector2 fallback)
    {
        if (index < 0 || index >= 4)
            return fallback;

        // Zero or negative dimensions would produce a flat or inverted size, so the caller's
        // fallback is used instead.
        if (sourceWidthPixels <= 0 || sourceHeightPixels <= 0)
            return fallback;

        var unaggregatedSize = PixelsToUnity(
            sourceWidthPixels,
            sourceHeightPixels);

        // Width and height are multiplied by the same factor, keeping the source aspect ratio; for
        // example 2000x1000 pixels at scale 1.5 gives 3 x 1.5 units.
        return unaggregatedSize * GetScale(index);
    }

    public static Vector3 GetShellSize(
        int index,
        int sourceWidthPixels,
        int sourceHeightPixels,
        Vector3 fallback)
    {
        var fallbackXY = new Vector2(fallback.x, fallback.y);

        var size = GetPhysicalSize(
            index,
            sourceWidthPixels,
            sourceHeightPixels,
            fallbackXY);

        // Depth is not derived from pixels; a non-positive fallback depth is replaced with
        // MinimumScale so the shell never has zero thickness.
        return new Vector3(
            size.x,
            size.y,
            fallback.z > 0f ? fallback.z : MinimumScale);
    }

    public static Vector3 GetShellVisualScale(
        int index,
        int sourceWidthPixels,
        int sourceHeightPixels,
        Vector3 meshBoundsSize)
    {
        if (index < 0 || index >= 4)
            return Vector3.one;

        // Clamping keeps the fallback size positive, so an invalid index or pixel size returns a
        // fallback equal to the mesh itself.
        var meshSize = new Vector2(
            Mathf.Max(meshBoundsSize.x, 0.0001f),
            Mathf.Max(meshBoundsSize.y, 0.0001f));

        var desiredSize = GetPhysicalSize(
            index,
            sourceWidthPixels,
            sourceHeightPixels,
            meshSize);

        // A zero or near-zero mesh extent leaves that axis unscaled rather than dividing by it;
        // the clamped meshSize is only the fallback passed to GetPhysicalSize, so bad source
        // pixels yield scale 1.
        var scaleX = meshBoundsSize.x > 0.0001f
            ? desiredSize.x / meshBoundsSize.x
            : 1f;

        var scaleY = meshBoundsSize.y > 0.0001f
            ? desiredSize.y / meshBoundsSize.y
            : 1f;

        return new Vector3(
            scaleX,
            scaleY,
            1f);
    }

    public static float GetTiltX(int index)
    {
        if (index < 0 || index >= 4)
            return 0f;

        return _tiltX[index].Value;
    }

    public static float GetTiltZ(int index)
    {
        if (index < 0 || index >= 4)
            return 0f;

        return _tiltZ[index].Value;
    }

    public static Vector3 GetOriginalTilt(int index)
    {
        if (index < 0 || index >= 4)
            return Vector3.zero;

        // Only X and Z tilt are configurable; Y is left at zero so the starting tilt never turns
        // the poster around its vertical axis.
        return new Vector3(
            GetTiltX(index),
            0f,
            GetTiltZ(index));
    }
}
