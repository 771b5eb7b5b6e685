// Stand-in for the rest of the Unity engine: ScriptableObject, DefaultExecutionOrder, Screen,
// QualitySettings, AssetBundle, the low-level player loop description, native arrays and job
// handles. Plain: values are stored; jobs run at once when scheduled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Keeps engine settings as plain stored properties, reads an asset bundle as a list of names
    /// that each load as a fresh named object of the asked-for type, and holds the player loop,
    /// native arrays and job handles as managed values that do no native work.
    /// </summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true)!;
            instance.name = "";
            return instance;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }

    public static class Resources
    {
        /// <summary>The live objects of that type, inactive ones too (the stand-in keeps no loaded assets).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type, true);
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height can be set here and start at fixed values; in Unity they are read-only,
        /// follow the actual window, and change only through Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RGB", "#RRGGBB", "#RGBA", "#RRGGBBAA" or a few colour names, as the engine does.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["red"] = "#FF0000", ["cyan"] = "#00FFFF", ["blue"] = "#0000FF", ["darkblue"] = "#0000A0", ["lightblue"] = "#ADD8E6",
                ["purple"] = "#800080", ["yellow"] = "#FFFF00", ["lime"] = "#00FF00", ["fuchsia"] = "#FF00FF", ["magenta"] = "#FF00FF",
                ["white"] = "#FFFFFF", ["silver"] = "#C0C0C0", ["grey"] = "#808080", ["gray"] = "#808080", ["black"] = "#000000",
                ["orange"] = "#FFA500", ["brown"] = "#A52A2A", ["maroon"] = "#800000", ["green"] = "#008000", ["olive"] = "#808000",
                ["navy"] = "#000080", ["teal"] = "#008080", ["aqua"] = "#00FFFF",
            };
            if (named.TryGetValue(htmlString, out var hex)) htmlString = hex;
            if (htmlString[0] != '#') return false;
            string digits = htmlString.Substring(1);
            if (digits.Length == 3 || digits.Length == 4) digits = string.Concat(digits.Select(c => new string(c, 2)));
            if ((digits.Length != 6 && digits.Length != 8) || !uint.TryParse(digits, System.Globalization.NumberStyles.HexNumber, null, out uint value)) return false;
            if (digits.Length == 6) value = value << 8 | 0xFF;
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}";
        }
    }

    public enum ShadowQuality { Disable, HardOnly, All }

    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
        public static float lodBias { get; set; } = 1f;
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
    }

    /// <summary>
    /// A bundle of assets. The stand-in's bundle format is the asset names, one per line; each
    /// asset it hands back is a plain object of the type asked for, with that name.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly string[] assetNames;
        private readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        private AssetBundle(string[] names) => assetNames = names;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null) return null;
            var names = Encoding.UTF8.GetString(binary).Split('\n').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
            return new AssetBundle(names);
        }

        public static AssetBundle LoadFromFile(string path) => System.IO.File.Exists(path) ? LoadFromMemory(System.IO.File.ReadAllBytes(path)) : null;

        public string[] GetAllAssetNames() => (string[])assetNames.Clone();

        public bool Contains(string name) => assetNames.Contains(name);

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name, Type type)
        {
            if (!assetNames.Contains(name)) return null;
            if (!loaded.TryGetValue((name, type), out var asset) || !asset)
            {
                asset = type == typeof(Shader) ? new Shader(name) : (Object)Activator.CreateInstance(type, true)!;
                asset.name = name;
                loaded[(name, type)] = asset;
            }
            return asset;
        }

        public T[] LoadAllAssets<T>() where T : Object => assetNames.Select(LoadAsset<T>).ToArray();

        /// <summary>
        /// The argument is ignored and only the cache is cleared, so objects already handed out
        /// survive and the bundle still loads. In Unity, Unload(true) destroys those objects, and
        /// an unloaded bundle loads nothing.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => loaded.Clear();
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
    }

    /// <summary>The description of the engine's player loop; the stand-in's loop has no native systems.</summary>
    public static class PlayerLoop
    {
        private static PlayerLoopSystem current = new PlayerLoopSystem { subSystemList = Array.Empty<PlayerLoopSystem>() };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;

        /// <summary>
        /// Returns whatever loop was last set, not a fixed default; in Unity the default loop stays
        /// the same after SetPlayerLoop.
        /// </summary>
        public static PlayerLoopSystem GetDefaultPlayerLoop() => current;

        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;

        public NativeArray(int length, Allocator allocator) => items = new T[length];

        public NativeArray(T[] array, Allocator allocator) => items = (T[])array.Clone();

        public bool IsCreated => items != null;
        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public T[] ToArray() => (T[])items.Clone();

        public void Dispose() => items = null;
    }
}

namespace Unity.Jobs
{
    /// <summary>A scheduled job; the stand-in's jobs run when scheduled, so every handle is completed.</summary>
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete() { }
    }
}

namespace UnityEngine.AI
{
    // The AI navigation mesh. Plain: no mesh is baked, so sampling finds nothing and no path is found.
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = System.Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;

        public void ClearCorners() => corners = System.Array.Empty<Vector3>();
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
    }
}
