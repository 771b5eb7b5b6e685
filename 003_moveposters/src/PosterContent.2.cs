/*
 * Keeps poster content in step between a host and its clients. The host records the files the
 * gather step found, hashes each file it assigned to a poster on a worker task, and publishes a
 * manifest keyed by a hash of the poster name. A client compares each manifest entry with its own
 * files and its download cache, and downloads what it lacks. Harmony prefix and postfix hooks
 * (BeforeAssign, AfterAssign, AfterGather) fill shared static tables, and Tick must run every
 * frame to finish background jobs, publish the host manifest and drive the client's one-at-a-time
 * download queue. Initialize must run first so the renderer type and its Initialize method are
 * known.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace moveposters
{
    /// <summary>
    /// Automatic poster-content transfer.  CustomPosters draws every poster from a local
    /// image or video file, which it picks by poster NAME.  Players with different files
    /// therefore see different posters.
    ///
    /// This class makes the host the source of truth:
    ///
    ///   * The host records the files CustomPosters gathers and assigns, hashes each
    ///     assigned file (cached), and publishes a manifest to every client, re-sent
    ///     whenever it changes.
    ///   * Each client checks that manifest against its own files.  A local file with the
    ///     host's exact bytes is used as it is; otherwise the host's file is downloaded
    ///     (verified, cached under BepInEx/cache/MovePosters).
    ///   * A poster without local content shows a neon PLACEHOLDER until the host's file
    ///     lands, then swaps.  Host content replaces local content.
    ///
    /// Everything falls back to CustomPosters' own behaviour when transfer can't work:
    /// config off, renderer not found, or no override possible.
    /// </summary>
    internal static class PosterContent
    {
        /// <summary>
        /// Looks up the renderer's Initialize method and the static CreatedPosters field by
        /// reflection. Either type may be null, and then the matching lookup stays null, which
        /// turns off CanSwapContent or the created-list append.
        /// </summary>
        internal static void Initialize(Type posterManagerType, Type rendererType)
        {
            _rendererType = rendererType;
            _rendererInit = rendererType != null ? AccessTools.Method(rendererType, "Initialize") : null;
            _createdPostersField = posterManagerType != null ? AccessTools.Field(posterManagerType, "CreatedPosters") : null;
            Plugin.LogInfo("PosterContent ready: renderer=" + (_rendererType != null)
                + ", initialize=" + (_rendererInit != null)
                + ", createdPosters=" + (_createdPostersField != null));
        }

        /// <summary>
        /// Cached reflection results, set once by Initialize and read on every swap path.
        /// </summary>
        private static Type _rendererType;
        private static MethodInfo _rendererInit;
        private static FieldInfo _createdPostersField;
        /// <summary>
        /// Both are needed to add and initialise a renderer component. When this is false,
        /// BeforeAssign leaves every poster to the original code and ApplyRoutine stops before
        /// touching the poster.
        /// </summary>
        private static bool CanSwapContent { get { return _rendererType != null && _rendererInit != null; } }

        // One cache directory shared by every poster; entries named by content hash only
        // (same content -> one file no matter how many posters use it).
        internal static string CacheDir
        {
            // Derived on each read rather than stored. Files here are named by hash hex plus the
            // mapped extension, as CachePathFor and ResolveLocal build them.
            get { return Path.Combine(BepInEx.Paths.CachePath, "MovePosters"); }
        }

        // ------------------------------------------------------------ name table

        /// <summary>FNV-1a over the lower-cased poster name.</summary>
        internal static ulong NameKey(string name)
        {
            // Standard 64-bit FNV-1a offset basis. The line below the XOR multiplies by the 64-bit
            // FNV prime and wraps modulo 2^64 in the default unchecked context.
            ulong h = 14695981039346656037UL;
            string n = name.ToLowerInvariant(); // a client could render in the other case
            // Each UTF-16 code unit is XORed in before the multiply, so hashing runs per char, not
            // per byte. An empty name returns the offset basis unchanged, and a null name throws.
            for (int i = 0; i < n.Length; i++)
            {
                h ^= n[i];
                h *= 1099511628211UL;
            }
            return h;
        }

        /// <summary>
        /// Maps an extension, with its leading dot and in any case, to the one-byte code carried in
        /// manifest entries. Code 0 marks a file that can't be transferred; HostRegister,
        /// IsSizeAllowed and CanDownload all reject it. The codes must stay in step with ByteToExt.
        /// </summary>
        internal static byte ExtToByte(string ext)
        {
            switch (ext.ToLowerInvariant())
            {
                case ".png":  return 1;
                case ".jpg":  return 2;
                case ".jpeg": return 3;
                case ".bmp":  return 4;
                case ".mp4":  return 5;
                default:      return 0; // unsupported / none
            }
        }

        /// <summary>
        /// Inverse of ExtToByte, used to name cache files. An unknown code yields .bin so a cache
        /// path can still be built; code 2, for example, gives a name ending in .jpg.
        /// </summary>
        internal static string ByteToExt(byte b)
        {
            switch (b)
            {
                case 1: return ".png";
                case 2: return ".jpg";
                case 3: return ".jpeg";
                case 4: return ".bmp";
                case 5: return ".mp4";
                default: return ".bin";
            }
        }

        /// <summary>
        /// Only code 5 counts as video. It selects the video size limit, and it makes the renderer
        /// receive a file path instead of a texture.
        /// </summary>
        private static bool IsVideoExt(byte b) { return b == (byte)5; }

        /// <summary>
        /// Rejects code 0, empty files and anything above HardCapBytes, then checks the configured
        /// per-kind limit in MB. For example, a 3 MB image against an ImageMaxSizeMB of 2 is
        /// refused, because 3,145,728 is greater than 2,097,152.
        /// </summary>
        internal static bool IsSizeAllowed(byte ext, long size)
        {
            if (ext == 0 || size <= 0 || size > HardCapBytes) return false;
            long mb = IsVideoExt(ext) ? PosterConfig.VideoMaxSizeMB.Value : PosterConfig.ImageMaxSizeMB.Value;
            return size <= mb * 1024L * 1024L;
        }

        // ------------------------------------------------------------ fingerprints

        sealed class CachedHash
        {
            /// <summary>
            /// Length and last-write ticks serve as a cheap staleness check: if either changes,
            /// HashFile reads the file again.
            /// </summary>
            public long Length;
            public long Ticks;
            public byte[] Hash = Array.Empty<byte>();
        }

        // path -> (length, writeTicks, sha256).  Only consulted by file-producing paths that
        // are about to serve or compare those bytes, never the per-poster render path.
        private static readonly ConcurrentDictionary<string, CachedHash> HashCache = new ConcurrentDictionary<string, CachedHash>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the SHA-256 of a file and reuses the cached digest while the file's size and UTC
        /// write time are unchanged. It is called from worker tasks, hence the concurrent cache;
        /// two threads hashing one unchanged file both store equal digests. It throws if the file
        /// is missing or unreadable, and callers see that as a faulted task.
        /// </summary>
        private static byte[] HashFile(string path)
        {
            var fi = new FileInfo(path);
            // The stats are taken before reading. If the file is written during hashing, its new
            // ticks won't match the stored ones, so the digest is recomputed next time.
            long len = fi.Length, ticks = fi.LastWriteTimeUtc.Ticks;
            CachedHash c;
            if (HashCache.TryGetValue(path, out c) && c.Length == len && c.Ticks == ticks)
                return c.Hash;
            // FileShare.ReadWrite lets the file be hashed while another handle has it open for
            // writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] h = sha.ComputeHash(fs);
                HashCache[path] = new CachedHash { Length = len, Ticks = ticks, Hash = h };
                return h;
            }
        }

        /// <summary>
        /// Looks the poster up in the picked-content map, first under its lower-cased name and then
        /// by a linear case-insensitive scan of all keys. On a miss, value is the default tuple.
        /// </summary>
        private static bool TryGetContent(Dictionary<string, (Texture2D Texture, string Path, bool IsVideo)> content, string posterName, out (Texture2D Texture, string Path, bool IsVideo) value)
        {
            if (content.TryGetValue(posterName.ToLower(), out value)) return true;
            // Fall back to a case-insensitive search over the keys.
            foreach (var kv in content)
            {
                if (string.Equals(kv.Key, posterName, StringComparison.OrdinalIgnoreCase)) { value = kv.Value; return true; }
            }
            value = default;
            return false;
        }

        // ------------------------------------------------------------ background jobs

        sealed class Job
        {
            public Task Task;
            public Action OnDone;
        }

        /// <summary>
        /// Touched only by Enqueue and Tick. Callbacks run inside Tick, never on the worker thread,
        /// so they can use Unity objects and the plain dictionaries.
        /// </summary>
        private static readonly List<Job> Jobs = new List<Job>();

        /// <summary>
        /// The stored Action closes over the typed task, so Tick can run any job's callback without
        /// generics or casts.
        /// </summary>
        private static void Enqueue<T>(Task<T> task, Action<Task<T>> done)
        {
            Jobs.Add(new Job { Task = task, OnDone = () => done(task) });
        }

        // ------------------------------------------------------------ host side

        static readonly HashSet<string> LocalFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Wrapped around CustomPosters' gather step: remember every file it found.
        internal static void AfterGather(List<string> __result)
        {
            // Runs after the gather step; a null result is ignored. Entries fold together
            // case-insensitively and outlive ResetSession, and a client later uses them as
            // candidates when it looks locally for the host's bytes.
            if (__result == null) return;
            foreach (string line in __result) LocalFiles.Add(line);
        }

        /// <summary>
        /// Drops the client's manifest and download state for a new session. Targets, HostItems,
        /// HostFiles and LocalFiles survive; if the host still has items, it marks the manifest
        /// dirty so TickHost republishes it.
        /// </summary>
        internal static void ResetSession()
        {
            Manifest.Clear();
            DownloadQueue.Clear();
            FailedUntil.Clear();
            LoggedRefusals.Clear();
            _manifestReceived = false;
            _manifestComplete = false;
            _downloading = false;
            _activeHex = "";
            if (HostItems.Count > 0) _hostDirty = true;
        }

        /// <summary>
        /// Resolves a requested hash hex to the host's file, using the table TickHost rebuilds at
        /// each publish. It refuses if the file has since vanished from disk, and blanks every
        /// output on failure.
        /// </summary>
        internal static bool HostTryGetFile(string hex, out string path, out long size, out byte ext)
        {
            (string, long, byte) e;
            if (HostFiles.TryGetValue(hex, out e) && File.Exists(e.Item1))
            {
                path = e.Item1; size = e.Item2; ext = e.Item3; return true;
            }
            path = ""; size = 0; ext = 0; return false;
        }

        sealed class HostItem
        {
            /// <summary>
            /// One item per poster-name key on the host. Hash stays null until the hash job
            /// finishes, and Failed marks a file that couldn't be hashed so it stops holding up the
            /// publish.
            /// </summary>
            public ulong Key;
            public string Name = "";
            public GameObject Poster;
            public string Path = "";
            public long Size;
            public byte Ext;
            public int Width, Height;
            public byte[] Hash = null; // filled by the background job
            public bool Failed;
        }

        /// <summary>
        /// Keyed by NameKey, so a later poster with the same name, in any case, replaces the
        /// earlier one.
        /// </summary>
        private static readonly Dictionary<ulong, HostItem> HostItems = new Dictionary<ulong, HostItem>();
        /// <summary>
        /// Maps hash hex to file info and is rebuilt wholesale on every publish, so only files in
        /// the current manifest can be looked up.
        /// </summary>
        private static readonly Dictionary<string, (string path, long size, byte ext)> HostFiles = new Dictionary<string, (string, long, byte)>();
        /// <summary>
        /// Set by any change to HostItems or by a finished hash; TickHost publishes only while it
        /// is set.
        /// </summary>
        private static bool _hostDirty;

        /// <summary>
        /// Records the file a poster was given on the host and hashes it on a worker task; the
        /// callback stores the digest or marks failure, then sets the dirty flag. An unsupported
        /// extension or a missing file removes the name from the manifest instead.
        /// </summary>
        private static void HostRegister(string posterName, GameObject poster, string path, Texture2D texture)
        {
            byte ext = ExtToByte(Path.GetExtension(path));
            if (ext == 0 || !File.Exists(path))
            {
                HostItems.Remove(NameKey(posterName));
                _hostDirty = true;
                return;
            }
            // Width and Height come from the texture and are 0 when none was given. Clients use
            // them only to size placeholders.
            var item = new HostItem
            {
                Key = NameKey(posterName),
                Name = posterName,
                Poster = poster,
                Path = path,
                Size = new FileInfo(path).Length,
                Ext = ext,
                Width = texture != null ? texture.width : 0,
                Height = texture != null ? texture.height : 0
            };
            HostItems[item.Key] = item;
            _hostDirty = true;
            // The callback captures this item. A hash that finishes after the same name was
            // registered again therefore updates the replaced item, but it still sets the dirty
            // flag.
            Enqueue(Task.Run(() => HashFile(path)), (Task<byte[]> task) =>
            {
                if (task.IsFaulted)
                {
                    item.Failed = true;
                    Plugin.LogWarning("Could not hash " + posterName + "'s file: " + task.Exception?.GetBaseException().Message);
                }
                else item.Hash = task.Result;
                _hostDirty = true;
            });
        }

        /// <summary>
        /// Publishes only when dirty and only once no item is still hashing, so one pending hash
        /// defers the whole publish. Items whose poster was destroyed are dropped first, failed
        /// items are left out, and HostFiles is rebuilt to match exactly what is sent.
        /// </summary>
        private static void TickHost()
        {
            if (!_hostDirty) return;
            // A destroyed poster drops out of the manifest.
            List<ulong> dead = null;
            foreach (var kv in HostItems)
            {
                // Unity's overloaded equality reports a destroyed GameObject as null, which is how
                // dead posters are found.
                if (kv.Value.Poster == null)
                {
                    if (dead == null) dead = new List<ulong>();
                    dead.Add(kv.Key);
                }
            }
            if (dead != null) foreach (ulong k in dead) HostItems.Remove(k);

            // Returns without clearing _hostDirty, so this check repeats every frame until the
            // last hash lands.
            foreach (var it in HostItems.Values) if (it.Hash == null && !it.Failed) return; // still hashing

            var entries = new List<PosterContentEntry>();
            HostFiles.Clear();
            foreach (var it in HostItems.Values)
            {
                if (it.Hash == null) continue;
                entries.Add(new PosterContentEntry
                {
                    NameKey = it.Key, Hash = it.Hash, Size = it.Size, Ext = it.Ext, Width = it.Width, Height = it.Height
                });
                // Posters that use identical bytes share one hex key, and the last path written is
                // kept.
                HostFiles[PosterNet.ToHex(it.Hash)] = (it.Path, it.Size, it.Ext);
            }
            _hostDirty = false;
            Plugin.LogInfo("Publishing poster content manifest (" + entries.Count + " entries).");
            // complete: true tells clients the list covers every poster, so they may remove
            // placeholders for names that are absent from it.
            PosterNet.HostSetManifest(entries, complete: true);
        }

        // ------------------------------------------------------------ client side

        private static readonly Dictionary<ulong, PosterContentEntry> Manifest = new Dictionary<ulong, PosterContentEntry>();

        /// <summary>
        /// The client's record of one poster: what it shows now and whether a swap is running. Busy
        /// stops overlapping checks, and Dirty asks for one more Reconcile once the running swap
        /// ends.
        /// </summary>
        sealed class Target
        {
            public string Name = "";
            public ulong Key;
            public GameObject Poster;
            public string Path;            // local file currently shown
            public bool IsVideo;
            public byte[] Hash;            // fingerprint of the local file, if known
            public bool IsPlaceholder;
            public float PlaceholderSince;
            public bool Busy;
            public bool Dirty;             // manifest changed while swapping
        }

        /// <summary>
        /// Keyed by NameKey, so only the latest poster object for each name is tracked.
        /// </summary>
        private static readonly Dictionary<ulong, Target> Targets = new Dictionary<ulong, Target>();

        // Neon placeholder, generated once.
        private static Texture2D _placeholder;
        // Bright magenta.
        private static readonly Color32 PlaceholderColor = new Color32(255, 0, 144, 255);

        /// <summary>
        /// Builds one 64x64 solid texture lazily and shares it among all placeholders. Point
        /// filtering keeps its edges hard when it is stretched.
        /// </summary>
        private static Texture2D GetPlaceholder()
        {
            if (_placeholder != null) return _placeholder;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            for (int i = 0; i < px.Length; i++) px[i] = PlaceholderColor;
            t.SetPixels32(px);
            t.Apply();
            t.filterMode = FilterMode.Point;
            _placeholder = t;
            return _placeholder;
        }

        /// <summary>
        /// The path depends on content alone, so every poster that wants the same bytes maps to one
        /// cache file.
        /// </summary>
        private static string CachePathFor(PosterContentEntry e)
        {
            return Path.Combine(CacheDir, e.HashHex + ByteToExt(e.Ext));
        }

        /// <summary>
        /// A cache hit is judged by existence and exact length only, without rehashing; any IO
        /// error counts as a miss.
        /// </summary>
        private static bool CachedFileValid(PosterContentEntry e, out string path)
        {
            path = CachePathFor(e);
            try { return File.Exists(path) && new FileInfo(path).Length == e.Size; } catch { return false; }
        }

        /// <summary>
        /// Harmony prefix on the assign step: returning false skips the original and makes __result
        /// its result. On a remote client with transfer on, a poster the manifest names gets the
        /// host's cached file at once, or a placeholder if the client has nothing local. Before any
        /// manifest arrives, a poster with no local pick gets a placeholder. Every other case, and
        /// any exception, lets the original run.
        /// </summary>
        internal static bool BeforeAssign(GameObject poster, string posterName,
            Dictionary<string, (Texture2D Texture, string Path, bool IsVideo)> prioritizedContent, ref bool __result)
        {
            try
            {
                if (!PosterNet.IsRemoteClient || !PosterConfig.EnableContentTransfer.Value
                    || !CanSwapContent || poster == null)
                    return true; // CustomPosters behaves exactly as vanilla CustomPosters

                ulong key = NameKey(posterName);
                (Texture2D Texture, string Path, bool IsVideo) local;
                bool hasLocal = TryGetContent(prioritizedContent, posterName, out local);
                PosterContentEntry want;
                if (Manifest.TryGetValue(key, out want))
                {
                    // The host decides for everyone.  Load its cached file right now so the
                    // poster never flashes its CustomPosters content for a frame; without a
                    // cached file and without local content, show the placeholder meanwhile.
                    string cachedPath;
                    // The cache check and any image decode happen synchronously in this call, so a
                    // cached image is loaded on the spot; a video passes only its path.
                    if (CachedFileValid(want, out cachedPath) && TryOverrideAssign(poster, posterName, key, cachedPath, want, placeholder: false))
                    { __result = true; return false; }
                    // With local content present and no cached host file, the original assigns the
                    // local content and AfterAssign's Reconcile fetches the host file later.
                    if (!hasLocal && TryOverrideAssign(poster, posterName, key, null, want, placeholder: true))
                    { __result = true; return false; }
                    return true; // no override possible: CustomPosters behaviour
                }
                // Nothing known about this poster yet (no manifest seen): an initially
                // contentless one gets the placeholder now, replaced when the manifest lands.
                // Posters with local pick results wait for the manifest: their fate is
                // decided by whether the host has that name at all.
                if (!hasLocal && !_manifestReceived
                    && TryOverrideAssign(poster, posterName, key, null, null, placeholder: true))
                { __result = true; return false; }
            }
            catch (Exception e)
            {
                Plugin.LogWarning("PosterContent.BeforeAssign failed for '" + posterName + "': " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Does the assign step's work itself. It attaches a renderer component, calls its
        /// Initialize with texture, video path and the prop's material, appends the poster to the
        /// created list and records a Target. It returns false if the image can't be decoded or
        /// Initialize throws, so the caller can fall back to the original. Placeholder targets keep
        /// a null Hash, so Reconcile still acts on them.
        /// </summary>
        private static bool TryOverrideAssign(GameObject poster, string posterName, ulong key,
            string path, PosterContentEntry entry, bool placeholder)
        {
            Texture2D tex = null; string videoPath = null; bool isVideo = false;
            if (placeholder) tex = GetPlaceholder();
            else
            {
                isVideo = IsVideoExt(ExtToByte(Path.GetExtension(path)));
                if (isVideo) videoPath = path;              // VideoPlayer reads the file itself
                else { tex = LoadTextureBlocking(path); if (tex == null) return false; }
            }

            var renderer = poster.GetComponent<MeshRenderer>();
            // In Unity, reading .material gives this renderer its own material instance, which
            // becomes Initialize's third argument.
            Material extra = renderer != null ? renderer.material : null; // the prop's own material
            Component initialized = null;
            try
            {
                initialized = (Component)poster.AddComponent(_rendererType);
                _rendererInit.Invoke(initialized, new object[] { tex, videoPath, extra });
            }
            catch (Exception e)
            {
                Plugin.LogWarning("'" + posterName + "': could not apply override content (" + e.GetBaseException().Message + "); falling back to CustomPosters' own behaviour.");
                // DestroyImmediate rather than Destroy, so the half-built components are gone
                // before the original assign runs on the same object during this call.
                if (initialized != null) UnityEngine.Object.DestroyImmediate(initialized);
                foreach (var vp in poster.GetComponents<VideoPlayer>()) UnityEngine.Object.DestroyImmediate(vp);
                foreach (var a in poster.GetComponents<AudioSource>()) UnityEngine.Object.DestroyImmediate(a);
                return false;
            }
            // Add the poster to CustomPosters' own list of created posters.
            var created = _createdPostersField?.GetValue(null) as List<GameObject>;
            // The field is read as a static List<GameObject>; a missing field or a different type
            // skips this step.
            if (created != null) created.Add(poster);
            // Replaces any earlier Target under this name, even one that belongs to another poster
            // object.
            Targets[key] = new Target
            {
                Name = posterName, Key = key, Poster = poster,
                Path = placeholder ? null : path, IsVideo = isVideo,
                Hash = placeholder ? null : entry != null ? entry.Hash : null,
                IsPlaceholder = placeholder, PlaceholderSince = Time.unscaledTime
            };
            if (placeholder)
            {
                // Placeholder is a generated texture: give the shell the host's dimensions
                // when known, else a square.
                int width = entry != null && entry.Width > 0 ? entry.Width : 512;
                int height = entry != null && entry.Height > 0 ? entry.Height : 512;
                PosterFeature.SetSourceDimensions(poster, width, height);
            }
            RefreshShellVisual(poster);
            Plugin.LogInfo(placeholder
                ? "'" + posterName + "': no local content; showing a placeholder until the host's file arrives."
                : "'" + posterName + "': showing the host's content from the download cache.");
            return true;
        }

        /// <summary>
        /// Asks the poster feature to rebuild this poster's visual. A negative index means the
        /// object isn't one it tracks, and nothing happens.
        /// </summary>
        private static void RefreshShellVisual(GameObject poster)
        {
            int index = PosterFeature.GetPosterIndex(poster);
            if (index >= 0) PosterFeature.RefreshShellVisualMaterial(index);
        }

        /// <summary>Texture.LoadImage runs on the main thread; acceptable for cached reads.</summary>
        private static Texture2D LoadTextureBlocking(string path)
        {
            // Starting from a 2x2 texture works because LoadImage resizes it to the decoded image.
            // A failed decode destroys the texture and returns null, and so does any read error.
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                var t = new Texture2D(2, 2);
                if (!UnityEngine.ImageConversion.LoadImage(t, bytes)) { UnityEngine.Object.Destroy(t); return null; }
                t.filterMode = FilterMode.Point;
                return t;
            }
            catch (Exception e)
            {
                Plugin.LogWarning("Could not load cached image " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Harmony postfix on the assign step; it runs even when the prefix replaced the original.
        /// A false result forgets the name on both host and client. On the host, the local pick is
        /// registered for hashing and publishing. On a client, fresh local content becomes a Target
        /// and is checked against any manifest already held.
        /// </summary>
        internal static void AfterAssign(GameObject poster, string posterName,
            Dictionary<string, (Texture2D Texture, string Path, bool IsVideo)> prioritizedContent, bool __result)
        {
            try
            {
                ulong key = NameKey(posterName);
                if (!__result)
                {
                    // CustomPosters assigned no content; drop any bookkeeping left for it.
                    Targets.Remove(key);
                    HostItems.Remove(key);
                    _hostDirty = true;
                    return;
                }
                (Texture2D Texture, string Path, bool IsVideo) local;
                // With no local pick there is nothing new to track; any placeholder target the
                // prefix created already exists.
                if (!TryGetContent(prioritizedContent, posterName, out local)) return;
                if (PosterNet.IsHost)
                {
                    HostRegister(posterName, poster, local.Path, local.Texture);
                    RefreshShellVisual(poster);
                }
                else
                {
                    // Already tracked for this very poster: leave it.  Otherwise track the
                    // fresh local content and check it against the manifest.
                    Target existing;
                    // Keeps the prefix's Target (a cached host file or a placeholder) from being
                    // overwritten by the local content the original would have used.
                    if (Targets.TryGetValue(key, out existing) && ReferenceEquals(existing.Poster, poster))
                        return;
                    Targets[key] = new Target
                    {
                        Name = posterName, Key = key, Poster = poster,
                        Path = local.Path, IsVideo = local.IsVideo
                    };
                    RefreshShellVisual(poster);
                    if (Manifest.ContainsKey(key)) Reconcile(key);
                }
            }
            catch (Exception e)
            {
                Plugin.LogWarning("PosterContent.AfterAssign failed for '" + posterName + "': " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the whole manifest with the host's list, then revisits every tracked poster.
        /// Listed posters go through Reconcile, and placeholders the host doesn't list are
        /// destroyed only when the list is complete. Local content the host doesn't list stays.
        /// </summary>
        internal static void ClientOnManifest(List<PosterContentEntry> entries, bool complete)
        {
            Manifest.Clear();
            foreach (var e in entries) Manifest[e.NameKey] = e;
            _manifestReceived = true;
            _manifestComplete = complete;
            Plugin.LogInfo("Received host content manifest (" + entries.Count + " entries, complete=" + complete + ").");

            // Keys are copied first because DestroyPlaceholder removes entries during the loop.
            var keys = new List<ulong>(Targets.Keys);
            foreach (ulong key in keys)
            {
                Target t;
                if (!Targets.TryGetValue(key, out t)) continue;
                if (Manifest.ContainsKey(key)) Reconcile(key);
                else if (t.IsPlaceholder && complete)
                    DestroyPlaceholder(t, "the host has no content for this poster");
            }
        }

        /// <summary>
        /// Destroys the whole poster GameObject, not just its renderer, and forgets the target.
        /// Unity defers Destroy to the end of the frame.
        /// </summary>
        private static void DestroyPlaceholder(Target t, string why)
        {
            Plugin.LogInfo("'" + t.Name + "': removing placeholder (" + why + ").");
            if (t.Poster != null) UnityEngine.Object.Destroy(t.Poster);
            Targets.Remove(t.Key);
        }

        // ------------------------------------------------------------ reconcile (client)

        private static bool _manifestReceived;
        private static bool _manifestComplete;

        /// <summary>
        /// Brings one poster in line with its manifest entry. It does nothing when the known hash
        /// already matches, and sets Dirty instead when a swap is running. Otherwise a worker task
        /// looks for the host's bytes in the cache and local files, and its callback in Tick passes
        /// the result to OnResolved.
        /// </summary>
        private static void Reconcile(ulong key)
        {
            PosterContentEntry want;
            Target t;
            if (!Manifest.TryGetValue(key, out want) || !Targets.TryGetValue(key, out t) || t.Poster == null) return;
            if (!PosterConfig.EnableContentTransfer.Value) return;
            // Hash is known only after a swap or a confirmed match, so freshly tracked local
            // content always goes through one check.
            if (t.Hash != null && PosterNet.BytesEqual(t.Hash, want.Hash)) return; // already right
            if (t.Busy) { t.Dirty = true; return; }
            // Set here and cleared in the callback, so only one check per poster runs at a time.
            t.Busy = true;

            // Match by CONTENT first: another local file with the host's exact bytes is fine.
            var candidates = new List<string>(LocalFiles);
            // The current path is added even if the gather step never reported it. The list is a
            // snapshot, so the worker reads its own copy rather than the shared set.
            if (t.Path != null) candidates.Add(t.Path);
            // Captured on this side so the worker gets a plain string.
            string cacheDir = CacheDir;
            Enqueue(Task.Run(() => ResolveLocal(want, candidates, cacheDir)), task =>
            {
                t.Busy = false;
                string found = task.IsFaulted ? null : task.Result;
                // The manifest may have moved on while this ran (a newer hash wins).
                if (task.IsFaulted) Plugin.LogWarning("'" + t.Name + "': checking local files failed: " + task.Exception?.GetBaseException().Message);
                OnResolved(t, want, found);
            });
        }

        /// <summary>
        /// Runs on a worker task. It prefers the download cache, judged by existence and length,
        /// then hashes only those distinct candidates whose length equals the wanted size. It
        /// returns the first path whose SHA-256 equals the host's, or null. With a 2 MB entry, a 5
        /// MB local file is never hashed.
        /// </summary>
        private static string ResolveLocal(PosterContentEntry want, List<string> candidates, string cacheDir)
        {
            string cached = Path.Combine(cacheDir, want.HashHex + ByteToExt(want.Ext));
            if (File.Exists(cached) && new FileInfo(cached).Length == want.Size) return cached;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in candidates)
            {
                if (!seen.Add(p)) continue;
                if (!File.Exists(p)) continue;
                if (new FileInfo(p).Length != want.Size) continue;
                if (PosterNet.BytesEqual(HashFile(p), want.Hash)) return p;
            }
            return null;
        }

        /// <summary>
        /// Back on the main thread, it first confirms the manifest still wants the same hash, and
        /// starts over if not. A match already on display only records its hash, another matching
        /// file is applied by ApplyRoutine, and no match queues a download when limits and the
        /// retry wait allow.
        /// </summary>
        private static void OnResolved(Target t, PosterContentEntry wanted, string found)
        {
            if (t.Poster == null) return;
            PosterContentEntry now;
            if (!Manifest.TryGetValue(t.Key, out now) || !PosterNet.BytesEqual(now.Hash, wanted.Hash))
            {
                Reconcile(t.Key); // manifest moved on while this resolved
                return;
            }
            if (found != null)
            {
                if (!t.IsPlaceholder && string.Equals(found, t.Path, StringComparison.OrdinalIgnoreCase))
                {
                    t.Hash = wanted.Hash; // already showing exactly these bytes
                    return;
                }
                PosterNet.Run(ApplyRoutine(t, found, wanted));
                return;
            }
            // A refused download leaves the local content or placeholder in place. Hash stays
            // null, so a later Reconcile checks again.
            if (!CanDownload(wanted)) return;
            EnqueueDownload(wanted);
        }

        /// <summary>
        /// Hex values already warned about, so each oversized file is logged once per session.
        /// </summary>
        private static readonly HashSet<string> LoggedRefusals = new HashSet<string>();

        /// <summary>
        /// Allows a download only with transfer on, a known extension, a size within limits and no
        /// retry wait running for this hash.
        /// </summary>
        private static bool CanDownload(PosterContentEntry e)
        {
            string hex = e.HashHex;
            if (!PosterConfig.EnableContentTransfer.Value || e.Ext == 0) return false;
            if (!IsSizeAllowed(e.Ext, e.Size))
            {
                if (LoggedRefusals.Add(hex))
                    Plugin.LogWarning("Host poster file " + hex.Substring(0, 8) +
                        " (" + (e.Size / 1024f / 1024f).ToString("0.#") + " MB) is over your " +
                        "size limit (see ImageMaxSizeMB / VideoMaxSizeMB); keeping your local content.");
                return false;
            }
            float until;
            // Time.unscaledTime keeps pausing or time scaling from stretching the wait.
            if (FailedUntil.TryGetValue(hex, out until) && Time.unscaledTime < until) return false;
            return true;
        }

        // ------------------------------------------------------------ download queue (client)

        private static readonly List<PosterContentEntry> DownloadQueue = new List<PosterContentEntry>();
        /// <summary>
        /// Maps hash hex to the unscaled time before which that file isn't retried; Tick sends
        /// expired entries back through Reconcile.
        /// </summary>
        private static readonly Dictionary<string, float> FailedUntil = new Dictionary<string, float>();
        /// <summary>
        /// Only one transfer runs at a time, and _activeHex names it so it isn't queued twice.
        /// </summary>
        private static bool _downloading;
        private static string _activeHex = "";

        /// <summary>
        /// Queues by content, so several posters that want one file cause one download;
        /// OnDownloadDone then reconciles every poster that wants it.
        /// </summary>
        private static void EnqueueDownload(PosterContentEntry e)
        {
            string hex = e.HashHex;
            if (_downloading && _activeHex == hex) return;
            foreach (var q in DownloadQueue) if (q.HashHex == hex) return;
            DownloadQueue.Add(e);
        }

        /// <summary>
        /// Starts the next queued download when none is running. The entry is dequeued before the
        /// attempt, so if ClientBeginDownload returns false the entry is dropped and returns only
        /// through a later Reconcile.
        /// </summary>
        private static void TickDownloads()
        {
            if (_downloading || DownloadQueue.Count == 0 || !PosterNet.IsRemoteClient) return;
            var e = DownloadQueue[0];
            DownloadQueue.RemoveAt(0);
            _activeHex = e.HashHex;
            if (PosterNet.ClientBeginDownload(e, (PosterContentEntry entry, bool ok, string info) => OnDownloadDone(entry, ok, info)))
            {
                _downloading = true;
                Plugin.LogInfo("Downloading host poster " + e.HashHex.Substring(0, 8) +
                    " (" + (e.Size / 1024f / 1024f).ToString("0.##") + " MB)...");
            }
        }

        /// <summary>
        /// A failure starts a retry wait for that hash. A success reruns Reconcile for every poster
        /// whose entry has the downloaded hash, and that Reconcile now finds the file in the cache.
        /// </summary>
        private static void OnDownloadDone(PosterContentEntry entry, bool ok, string info)
        {
            _downloading = false;
            string hex = entry.HashHex;
            if (!ok)
            {
                FailedUntil[hex] = Time.unscaledTime + FailedRetrySeconds;
                Plugin.LogWarning("Download of host poster " + hex.Substring(0, 8) + " failed: " + info +
                    ". Will not retry for " + FailedRetrySeconds.ToString("0") + "s.");
                return;
            }
            Plugin.LogInfo("Downloaded and verified host poster " + hex.Substring(0, 8) + ".");
            var keys = new List<ulong>(Targets.Keys);
            foreach (ulong key in keys)
            {
                PosterContentEntry e;
                if (Manifest.TryGetValue(key, out e) && PosterNet.BytesEqual(e.Hash, entry.Hash))
                    Reconcile(key);
            }
        }

        // ------------------------------------------------------------ apply (own poster renderer)

        /// <summary>Off-thread read of the file, then an in-place rebuild of the poster's
        /// CustomPosters renderer on the main thread.  The old content stays put if the new
        /// image can't be decoded; if the rebuild fails the previous file (or placeholder) is
        /// restored.</summary>
        private static IEnumerator ApplyRoutine(Target t, string path, PosterContentEntry entry)
        {
            // Busy holds for the whole routine, so any Reconcile in the meantime only sets Dirty.
            t.Busy = true;
            var poster = t.Poster;
            bool isVideo = IsVideoExt(ExtToByte(Path.GetExtension(path)));
            Texture2D tex = null;
            if (!isVideo)
            {
                // The read runs on a worker task that the coroutine polls each frame, while
                // LoadImage decoding stays on the main thread.
                var read = Task.Run(() => File.ReadAllBytes(path));
                while (!read.IsCompleted) yield return null;
                if (!read.IsFaulted)
                {
                    var nt = new Texture2D(2, 2);
                    if (UnityEngine.ImageConversion.LoadImage(nt, read.Result)) { nt.filterMode = FilterMode.Point; tex = nt; }
                    else UnityEngine.Object.Destroy(nt);
                }
                // A decode failure keeps the current content and leaves Hash unchanged, so a later
                // Reconcile may try again.
                if (tex == null) { Plugin.LogWarning("'" + t.Name + "': could not decode " + Path.GetFileName(path) + "; keeping current content."); t.Busy = false; yield break; }
            }
            if (poster == null || !CanSwapContent) { t.Busy = false; yield break; }

            // Tear down the old renderer and anything it created; the poster object itself
            // lives on.
            Component old = poster.GetComponent(_rendererType);
            // Destroy takes effect at the end of the frame, hence the yield before the new
            // component is added.
            if (old != null) UnityEngine.Object.Destroy(old);
            foreach (var vp in poster.GetComponents<VideoPlayer>()) UnityEngine.Object.Destroy(vp);
            foreach (var a in poster.GetComponents<AudioSource>()) UnityEngine.Object.Destroy(a);
            yield return null; // let the dying renderer release its VideoPlayer/AudioSource fully
            if (poster == null) { t.Busy = false; yield break; }

            // A video passes its path and a null texture; an image passes the decoded texture and
            // no path.
            bool ok = InvokeInitialize(poster, tex, isVideo ? path : null);
            if (ok)
            {
                // Recording the host hash makes later Reconcile calls for this poster return
                // early.
                t.Path = path; t.IsVideo = isVideo; t.Hash = entry.Hash; t.IsPlaceholder = false;
                RefreshShellVisual(poster);
                Plugin.LogInfo("'" + t.Name + "': now showing the host's content (" + entry.HashHex.Substring(0, 8) + ", " + Path.GetFileName(path) + ").");
            }
            else
            {
                Plugin.LogWarning("'" + t.Name + "': failed to apply host content; restoring previous content.");
                yield return null;
                RestorePrevious(t);
            }
            t.Busy = false;
            // A manifest change that arrived during the swap is handled now, once, however many
            // changes came in.
            if (t.Dirty) { t.Dirty = false; Reconcile(t.Key); }
        }

        /// <summary>
        /// Adds a fresh renderer component and calls its Initialize by reflection. Any exception is
        /// logged, unwrapped through GetBaseException, and turned into false.
        /// </summary>
        private static bool InvokeInitialize(GameObject poster, Texture2D tex, string videoPath)
        {
            try
            {
                var renderer = poster.GetComponent<MeshRenderer>();
                Material extra = renderer != null ? renderer.material : null;
                var init = (Component)poster.AddComponent(_rendererType);
                _rendererInit.Invoke(init, new object[] { tex, videoPath, extra });
                return poster != null;
            }
            catch (Exception e)
            {
                Plugin.LogError("PosterRenderer.Initialize failed: " + (e.GetBaseException() ?? e).Message);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds from the Target's recorded state, which ApplyRoutine leaves untouched on
        /// failure: its local file if it is still on disk, otherwise the shared placeholder.
        /// DestroyImmediate first removes the renderer on the poster, so the new one is added
        /// without it.
        /// </summary>
        private static void RestorePrevious(Target t)
        {
            var poster = t.Poster;
            if (poster == null) return;
            Component renderer = poster.GetComponent(_rendererType);
            if (renderer != null) UnityEngine.Object.DestroyImmediate(renderer);
            // What was on display before this replacement: a local file, else the placeholder.
            Texture2D tex = null; string videoPath = null;
            if (t.Path != null && File.Exists(t.Path))
            {
                if (t.IsVideo) videoPath = t.Path; else tex = LoadTextureBlocking(t.Path);
            }
            // Only an existing video keeps tex null here; a missing file or an undecodable image
            // falls back to the placeholder.
            if (tex == null)
                tex = videoPath == null ? GetPlaceholder() : null;
            if (!InvokeInitialize(poster, tex, videoPath))
            {
                Plugin.LogError("'" + t.Name + "': could not restore previous content either.");
                return;
            }
            RefreshShellVisual(poster);
        }

        // ------------------------------------------------------------ per-frame

        internal static void Tick(float dt)
        {
            // Walks backwards so RemoveAt skips no job. Jobs a callback enqueues are appended
            // beyond the current index and run on a later frame, and an exception in one callback
            // doesn't stop the others.
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                var job = Jobs[i];
                if (!job.Task.IsCompleted) continue;
                Jobs.RemoveAt(i);
                try { job.OnDone(); }
                catch (Exception e) { Plugin.LogWarning("PosterContent background job failed: " + e.Message); }
            }
            // The host only publishes; everything below is client work, and a peer that is neither
            // does nothing.
            if (PosterNet.IsHost) { TickHost(); return; }
            if (!PosterNet.IsRemoteClient) return;
            TickDownloads();

            // A failed download whose wait is over goes back through reconcile.
            foreach (var hex in new List<string>(FailedUntil.Keys))
            {
                // Keys are copied because entries are removed in the loop. For a 60 s wait that
                // began at time 100, the hash re-enters Reconcile on the first frame at or after
                // time 160.
                if (Time.unscaledTime < FailedUntil[hex]) continue;
                FailedUntil.Remove(hex);
                foreach (ulong key in new List<ulong>(Targets.Keys))
                {
                    PosterContentEntry e;
                    if (Manifest.TryGetValue(key, out e) && e.HashHex == hex) Reconcile(key);
                }
            }

            List<Target> expired = null;
            foreach (var t in Targets.Values)
            {
                // The timeout applies only while no manifest has arrived at all. Once one arrives,
                // ClientOnManifest decides instead, or a download replaces the placeholder.
                if (t.IsPlaceholder && !_manifestReceived && Time.unscaledTime - t.PlaceholderSince > PlaceholderTimeoutSeconds)
                {
                    if (expired == null) expired = new List<Target>();
                    expired.Add(t);
                }
            }
            if (expired != null)
                foreach (var t in expired) DestroyPlaceholder(t, "the host never sent a content manifest");
        }

        // ------------------------------------------------------------ timeout

        // Largest file accepted at all, whatever the configured limits say.
        private const long HardCapBytes = 536870912L;
        // How long a placeholder may stay on screen before it is removed because the host
        // never sent a content manifest.
        private const float PlaceholderTimeoutSeconds = 20f;
        private const float FailedRetrySeconds = 60f; // after a transfer failure, try again later
    }
}
