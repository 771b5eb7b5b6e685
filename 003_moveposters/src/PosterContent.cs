/*
 * Lets guests in a multiplayer session show the same poster files as the host. On the host,
 * AfterAssign registers each poster's file and hashes it on the thread pool. Once every hash is
 * done, TickHost publishes a manifest with each poster's name key, hash, size, type code and
 * picture size. On a guest, BeforeAssign and AfterAssign compare each poster with that manifest:
 * Reconcile searches for a matching local or cached file in the background, then applies it
 * through IEnumerator routines started with PosterNet.Run, or queues a download and shows a
 * progress canvas meanwhile. Background results reach the game thread only through the Jobs list
 * that Tick drains each frame, so Targets, Manifest and the host dictionaries are only changed
 * there.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace moveposters
{
    // Makes the posters that only the host could see visible to everyone: guests fetch the
    // host's files and apply them locally (with a progress image on their posters while they
    // download), and the host publishes a manifest of which file every poster shows.
    internal static class PosterContent
    {
        /// <summary>
        /// A guest placeholder still waiting this many seconds with no manifest received is given
        /// up by Tick: the guest's own earlier file comes back if one was recorded, otherwise the
        /// poster is removed.
        /// </summary>
        private const float PlaceholderTimeoutSeconds = 20f;
        /// <summary>
        /// The material texture slot that HoldPlaceholderUntilVideoReady switches from the progress
        /// canvas to the video's render texture.
        /// </summary>
        private const string BaseColorMapProperty = "_BaseColorMap";
        /// <summary>
        /// Upper bound on waiting for a video's first frame; after it the material is switched to
        /// the video texture anyway.
        /// </summary>
        private const float VideoReadyTimeoutSeconds = 15f;

        // How long to wait before trying a file again that failed to download.
        private const float FailedRetrySeconds = 60f;

        /// <summary>
        /// Found by reflection in Initialize. Every swap adds a new component of this type and
        /// invokes its Initialize(texture, videoPath, material).
        /// </summary>
        private static Type _rendererType;
        private static MethodInfo _rendererInit;
        /// <summary>
        /// A static list on the poster manager, read with a null instance; TryOverrideAssign
        /// appends each poster it takes over.
        /// </summary>
        private static FieldInfo _createdPostersField;

        private static bool _loggedOptOut;

        // A download also needs the space for the file while it is being assembled: the temp
        // file and the finished file are both on disk at the same time.
        private const long FreeSpaceHeadroomBytes = 256L * 1024 * 1024;

        // The folder downloaded poster files are stored in, inside this plugin's own folder.
        internal static string CacheDir { get; } = ResolveCacheDir();

        // Downloads of earlier versions lived in a subfolder of BepInEx's cache; they are
        // brought across at start-up.
        private static string LegacyCacheDir => Path.Combine(Paths.CachePath, "MovePosters");

        /// <summary>
        /// Windows API fallback for TryGetFreeSpace; lpFreeBytesAvailable is the space available to
        /// the calling user, which may be less than the drive's total free space.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName,
            out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes,
            out ulong lpTotalNumberOfFreeBytes);

        // Downloads are only kept this many days after their last use.
        private const int CacheKeepDays = 30;

        /// <summary>
        /// Must run before any swap can happen: until the renderer type and its Initialize method
        /// are set, CanSwapContent is false and BeforeAssign, StandinRoutine and ApplyRoutine leave
        /// posters to CustomPosters. Cache maintenance then starts on the thread pool without being
        /// awaited, so it can overlap the first assignments.
        /// </summary>
        internal static void Initialize(Type posterManagerType, Type rendererType)
        {
            _rendererType = rendererType;
            _rendererInit = rendererType != null
                ? AccessTools.Method(rendererType, "Initialize")
                : null;
            _createdPostersField = posterManagerType != null
                ? AccessTools.Field(posterManagerType, "CreatedPosters")
                : null;

            // MaintainCache catches its own exceptions, so a failure there only produces a
            // warning.
            Task.Run(MaintainCache);
        }

        /// <summary>
        /// When either reflection lookup failed, every override declines and CustomPosters handles
        /// posters as usual.
        /// </summary>
        private static bool CanSwapContent => _rendererType != null && _rendererInit != null;

        /// <summary>
        /// Returns a 'transferred' subfolder; the folder itself is created later, by HasRoomFor or
        /// by the legacy migration in MaintainCache.
        /// </summary>
        private static string ResolveCacheDir()
        {
            // Prefer the folder this plugin's assembly lives in.
            string baseDir = null;
            try
            {
                // Assembly.Location can be empty, for example for an assembly loaded from bytes,
                // and in that case BepInEx's plugin folder is used.
                baseDir = Path.GetDirectoryName(typeof(PosterContent).Assembly.Location);
            }
            catch (Exception) { }

            if (string.IsNullOrEmpty(baseDir))
                baseDir = BepInEx.Paths.PluginPath;

            return Path.Combine(baseDir, "transferred");
        }

        // Deletes partial downloads left behind by an interrupted session, brings downloads of
        // previous versions of this mod across and removes files that have not been used for
        // CacheKeepDays days.
        private static void MaintainCache()
        {
            try
            {
                string dir = CacheDir;

                if (Directory.Exists(dir))
                {
                    // Only .part files last written more than 7 days ago are deleted; a file still
                    // being written keeps a recent write time and stays.
                    foreach (string part in Directory.GetFiles(dir, "*.part"))
                    {
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(part) > TimeSpan.FromDays(7))
                            TryDelete(part);
                    }

                    // Only the files we downloaded may expire.
                    foreach (string file in Directory.GetFiles(dir))
                    {
                        // Partial downloads are handled by the loop above and never count as
                        // expired downloads.
                        if (file.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                        // Only names of exactly 64 hex digits, the form CachePathFor gives
                        // downloads, may expire. A file such as 'poster.png' in this folder is
                        // always kept, whatever its age.
                        if (!IsDownloadName(Path.GetFileNameWithoutExtension(file))) continue;
                        // Age counts from the last write time, which TouchCachedFile refreshes
                        // when CachedFileValid accepts the file, so files in use keep being
                        // renewed.
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) <= TimeSpan.FromDays(CacheKeepDays)) continue;

                        TryDelete(file);
                    }
                }

                // Migration only runs while the old folder exists; the new folder is created first
                // so every move has a destination.
                string legacy = LegacyCacheDir;
                if (!Directory.Exists(legacy)) return;
                Directory.CreateDirectory(dir);

                foreach (string file in Directory.GetFiles(legacy))
                {
                    // A partial download from the old cache will never be completed.
                    if (file.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(file);
                        continue;
                    }

                    string dest = Path.Combine(dir, Path.GetFileName(file));
                    if (File.Exists(dest))
                    {
                        // Already downloaded into our own folder.
                        TryDelete(file);
                        continue;
                    }

                    try
                    {
                        // When File.Move throws an IOException, the file is copied and the old one
                        // deleted. An exception from the copy ends the whole maintenance run in
                        // the outer catch.
                        File.Move(file, dest);
                    }
                    catch (IOException)
                    {
                        File.Copy(file, dest);
                        TryDelete(file);
                    }
                }

                // The delete is not recursive, so it only succeeds once every file was moved or
                // deleted. Otherwise the folder stays and migration runs again on the next start.
                try { Directory.Delete(legacy, false); }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("Poster cache maintenance failed: " + ex.Message);
            }
        }

        private static void TryDelete(string path)
        {
            // Best-effort: a locked or already missing file is skipped without a message.
            try { File.Delete(path); }
            catch (Exception) { }
        }

        // Checks that downloading a file of the given size would not leave the cache drive
        // nearly full. False when there is not enough room or nothing can be read, with a
        // message naming the actual problem.
        internal static bool HasRoomFor(long size, out string message)
        {
            message = "";
            string dir = CacheDir;

            long free;
            try
            {
                // Created first so both free-space queries get a path that exists; a failure here
                // is reported as an unusable cache folder.
                Directory.CreateDirectory(dir);
                if (!TryGetFreeSpace(dir, out free))
                {
                    message = "cannot read the free disk space for " + dir;
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = "cannot use the cache folder " + dir + ": " + ex.Message;
                return false;
            }

            // Example: a 100 MB file with 300 MB free fails because 300 < 100 + 256, and the
            // message reads "... a 100 MB file (keeping 256 MB spare): 300 MB free for ...". MB
            // figures are rounded down by integer division.
            if (free < size + FreeSpaceHeadroomBytes)
            {
                message = "not enough free disk space for a " + (size / (1024 * 1024))
                          + " MB file (keeping " + FreeSpaceHeadroomBytes / (1024 * 1024)
                          + " MB spare): " + (free / (1024 * 1024)) + " MB free for " + dir;
                return false;
            }
            return true;
        }

        // Reads the free space of the drive the folder is on, without creating files.
        // The P/Invoke is only a fallback.
        private static bool TryGetFreeSpace(string folder, out long free)
        {
            free = 0;
            try
            {
                // DriveInfo needs a drive root, so the full path is reduced to it. A path with no
                // root, or an exception, falls through to the native call.
                string root = Path.GetPathRoot(Path.GetFullPath(folder));
                if (!string.IsNullOrEmpty(root))
                {
                    free = new DriveInfo(root).AvailableFreeSpace;
                    return true;
                }
            }
            catch (Exception) { }

            try
            {
                ulong freeBytes, totalBytes, totalFreeBytes;
                if (GetDiskFreeSpaceEx(folder, out freeBytes, out totalBytes, out totalFreeBytes))
                {
                    // The unsigned count is clamped so the cast to long cannot wrap to a negative
                    // value.
                    free = (long)Math.Min(freeBytes, long.MaxValue);
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        // ---------- identity helpers ----------

        // FNV-1a over the lower-cased poster name.
        internal static ulong NameKey(string name)
        {
            // 64-bit FNV offset basis and prime. Each char is XORed in as a whole 16-bit value,
            // then multiplied with wraparound. Lower-casing first makes 'Poster1' and 'poster1'
            // give the same key, the key shared by Manifest, HostItems and Targets.
            ulong hash = 14695981039346656037UL;
            string lower = name.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                hash ^= lower[i];
                hash *= 1099511628211UL;
            }
            return hash;
        }

        internal static byte ExtToByte(string ext)
        {
            // Type code sent with each manifest entry; ByteToExt reverses it. Case is ignored, so
            // '.JPG' gives 2, while any other extension, such as '.gif', gives 0, which
            // HostRegister and IsSizeAllowed treat as not transferable.
            switch (ext.ToLowerInvariant())
            {
                case ".png": return 1;
                case ".jpg": return 2;
                case ".jpeg": return 3;
                case ".bmp": return 4;
                case ".mp4": return 5;
                default: return 0;
            }
        }

        internal static string ByteToExt(byte b)
        {
            // Unknown codes map to '.bin', so CachePathFor still forms a file name for them.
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

        private static bool IsVideoExt(byte b)
        {
            // Code 5 is '.mp4', the only video type in the table.
            return b == 5;
        }

        internal static bool IsSizeAllowed(byte ext, long size)
        {
            // Only checks that the type code is known and the size positive. Example: (2, 0) is
            // false and (2, 1) is true.
            return ext != 0 && size > 0;
        }

        /// <summary>
        /// Called from thread-pool tasks in HostRegister and ResolveLocal, which is why HashCache
        /// is a ConcurrentDictionary. A cached hash is reused only while both the file length and
        /// the last write ticks still match.
        /// </summary>
        private static byte[] HashFile(string path)
        {
            var info = new FileInfo(path);
            long length = info.Length;
            long ticks = info.LastWriteTimeUtc.Ticks;
            CachedHash cached;
            if (HashCache.TryGetValue(path, out cached) && cached.Length == length && cached.Ticks == ticks)
                return cached.Hash;

            // FileShare.ReadWrite lets the file open even while another handle has it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                HashCache[path] = new CachedHash { Length = length, Ticks = ticks, Hash = hash };
                return hash;
            }
        }

        /// <summary>
        /// The tuple holds the texture, the file path and whether the file is a video, in that
        /// order, as AfterAssign and BeforeAssign read them.
        /// </summary>
        private static bool TryGetContent(Dictionary<string, ValueTuple<Texture2D, string, bool>> content,
            string posterName, out ValueTuple<Texture2D, string, bool> value)
        {
            // Fast path for a lower-case key. The scan below finds a key stored in any other
            // casing at the cost of walking the whole dictionary.
            if (content.TryGetValue(posterName.ToLower(), out value)) return true;
            foreach (var pair in content)
            {
                if (string.Equals(pair.Key, posterName, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value;
                    return true;
                }
            }
            value = default(ValueTuple<Texture2D, string, bool>);
            return false;
        }

        // Background work whose result is handled on the game thread by Tick.
        private sealed class Job
        {
            /// <summary>
            /// Tick checks the task each frame. OnDone then runs on the game thread, so it may use
            /// Targets, Manifest and Unity objects.
            /// </summary>
            public Task Task;
            public Action OnDone;
        }

        /// <summary>
        /// Filled by Enqueue and drained by Tick, both on the game thread.
        /// </summary>
        private static readonly List<Job> Jobs = new List<Job>();

        private static void Enqueue<T>(Task<T> task, Action<Task<T>> done)
        {
            // The closure keeps the typed Task<T>, so the callback reads task.Result without a
            // cast.
            Jobs.Add(new Job { Task = task, OnDone = () => done(task) });
        }

        // ---------- host side ----------

        private sealed class HostItem
        {
            public ulong Key;
            public string Name = "";
            public GameObject Poster;
            public string Path = "";
            public long Size;
            public byte Ext;
            /// <summary>
            /// Pixel size from the texture, replaced by the header size for .mp4 files; 0 when
            /// neither is known.
            /// </summary>
            public int Width;
            public int Height;
            /// <summary>
            /// Null until the background hash finishes. TickHost publishes nothing while any item
            /// has neither Hash nor Failed.
            /// </summary>
            public byte[] Hash;
            /// <summary>
            /// Set when hashing threw. Such an item is left out of the manifest but no longer holds
            /// the publish back.
            /// </summary>
            public bool Failed;
        }

        // Files the local gathering found; checked as local copies of the host's content.
        private static readonly HashSet<string> LocalFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Host posters by NameKey; turned into the manifest by TickHost whenever _hostDirty is
        /// set.
        /// </summary>
        private static readonly Dictionary<ulong, HostItem> HostItems = new Dictionary<ulong, HostItem>();
        /// <summary>
        /// Hex hash to (path, size, type code) for each published file; rebuilt on each publish and
        /// read by HostTryGetFile.
        /// </summary>
        private static readonly Dictionary<string, ValueTuple<string, long, byte>> HostFiles =
            new Dictionary<string, ValueTuple<string, long, byte>>();
        /// <summary>
        /// Set by every change to HostItems and by each finished hash; only TickHost clears it,
        /// after publishing.
        /// </summary>
        private static bool _hostDirty;

        /// <summary>
        /// __result is the list of paths the local gathering returned. Each one is remembered as a
        /// candidate local copy for ResolveLocal, and duplicates in any casing collapse in the set.
        /// A null result adds nothing.
        /// </summary>
        internal static void AfterGather(List<string> __result)
        {
            if (__result == null) return;
            foreach (string path in __result)
                LocalFiles.Add(path);
        }

        /// <summary>
        /// Looks a requested file up by the hex hash from the manifest. Fails, with an empty path,
        /// 0 and code 0, when the hash is not in the latest publish or the file has since left the
        /// disk.
        /// </summary>
        internal static bool HostTryGetFile(string hex, out string path, out long size, out byte ext)
        {
            ValueTuple<string, long, byte> info;
            if (HostFiles.TryGetValue(hex, out info) && File.Exists(info.Item1))
            {
                path = info.Item1;
                size = info.Item2;
                ext = info.Item3;
                return true;
            }
            path = "";
            size = 0;
            ext = 0;
            return false;
        }

        // The host registered this poster with its (already swapped) content.
        private static void HostRegister(string posterName, GameObject poster, string path, Texture2D texture)
        {
            // An unknown type or a missing file takes the poster out of HostItems, so the next
            // publish no longer lists it.
            byte ext = ExtToByte(System.IO.Path.GetExtension(path));
            if (ext == 0 || !File.Exists(path))
            {
                HostItems.Remove(NameKey(posterName));
                _hostDirty = true;
                return;
            }

            int width = texture != null ? texture.width : 0;
            int height = texture != null ? texture.height : 0;
            int videoWidth;
            int videoHeight;
            // For an .mp4, the size read from the file header replaces the texture's size whenever
            // the header can be read.
            if (IsVideoExt(ext) && PosterVideoHeader.TryReadSize(path, out videoWidth, out videoHeight))
            {
                width = videoWidth;
                height = videoHeight;
            }

            var item = new HostItem
            {
                Key = NameKey(posterName),
                Name = posterName,
                Poster = poster,
                Path = path,
                Size = new FileInfo(path).Length,
                Ext = ext,
                Width = width,
                Height = height
            };
            // A poster assigned again replaces its item. The new item starts without a hash, so
            // publishing waits for it, although an unchanged file is served from HashCache.
            HostItems[item.Key] = item;
            _hostDirty = true;

            // Hashing runs on the thread pool, and the callback runs later from Tick on the game
            // thread. The callback writes to this very item object, even if HostItems has replaced
            // it since; that older object is then simply not published.
            Enqueue(Task.Run(() => HashFile(path)), task =>
            {
                if (task.IsFaulted)
                {
                    item.Failed = true;
                    Plugin.LogWarning("Could not hash " + posterName + "'s file: "
                                      + task.Exception?.GetBaseException().Message);
                }
                else
                {
                    item.Hash = task.Result;
                }
                _hostDirty = true;
            });
        }

        // A file's hash, valid while its length and write time stay the same.
        private sealed class CachedHash
        {
            public long Length;
            public long Ticks;
            public byte[] Hash = Array.Empty<byte>();
        }

        // The host can notice the same unchanged files over and over; hashing them again is
        // what made it stutter.
        private static readonly ConcurrentDictionary<string, CachedHash> HashCache =
            new ConcurrentDictionary<string, CachedHash>(StringComparer.OrdinalIgnoreCase);

        // Publishes the manifest once every file is hashed (or failed to hash).
        private static void TickHost()
        {
            // Nothing changed since the last publish, so no work this frame.
            if (!_hostDirty) return;

            List<ulong> gone = null;
            foreach (var pair in HostItems)
            {
                // Unity's overloaded null check is also true for destroyed objects, so items of
                // destroyed posters are dropped here.
                if (pair.Value.Poster == null)
                    (gone ?? (gone = new List<ulong>())).Add(pair.Key);
            }
            // Removal waits for this second loop because a Dictionary cannot be changed while it
            // is enumerated.
            if (gone != null)
            {
                foreach (ulong key in gone)
                    HostItems.Remove(key);
            }

            foreach (var item in HostItems.Values)
            {
                // Returns with _hostDirty still set, so the publish is tried again on every Tick
                // until the pending hashes finish.
                if (item.Hash == null && !item.Failed) return;
            }

            var entries = new List<PosterContentEntry>();
            // HostFiles is rebuilt together with the manifest, so HostTryGetFile only serves files
            // in the latest list.
            HostFiles.Clear();
            foreach (var item in HostItems.Values)
            {
                // Only items whose hash failed reach this skip, since the loop above returned
                // while any hash was still pending.
                if (item.Hash == null) continue;
                entries.Add(new PosterContentEntry
                {
                    NameKey = item.Key,
                    Hash = item.Hash,
                    Size = item.Size,
                    Ext = item.Ext,
                    Width = item.Width,
                    Height = item.Height
                });
                HostFiles[PosterNet.ToHex(item.Hash)] = new ValueTuple<string, long, byte>(item.Path, item.Size, item.Ext);
            }
            _hostDirty = false;
            // The whole list is sent on every publish rather than only the changes since the last
            // one.
            PosterNet.HostSetManifest(entries, true);
        }

        // Posters (by instance id) whose own video is above this computer's limit.
        private static readonly HashSet<int> VideoOffPosters = new HashSet<int>();

        internal static void SetLocalVideoOff(GameObject poster, bool off)
        {
            // A null poster is ignored. Adding or removing the same poster twice has no further
            // effect.
            if (poster == null) return;
            if (off)
            {
                VideoOffPosters.Add(poster.GetInstanceID());
                return;
            }
            VideoOffPosters.Remove(poster.GetInstanceID());
        }

        /// <summary>
        /// Reports what the poster at this index shows instead of its content, checked in this
        /// order: a missing poster or no target gives Ready; a local or host video over the limit
        /// gives VideoOff; real content gives Ready; a placeholder without a canvas gives Waiting;
        /// otherwise the canvas's own kind. percent is only set while Downloading.
        /// </summary>
        internal static StandinKind GetLocalStandin(int index, out byte percent)
        {
            percent = 0;
            GameObject poster = PosterFeature.GetPoster(index);
            if (poster == null) return StandinKind.Ready;
            if (VideoOffPosters.Contains(poster.GetInstanceID())) return StandinKind.VideoOff;

            Target t;
            // Targets are keyed by name, so the index becomes a poster name first: index 0 looks
            // up NameKey("Poster1").
            if (!Targets.TryGetValue(NameKey("Poster" + (index + 1)), out t)) return StandinKind.Ready;
            if (t.VideoOff) return StandinKind.VideoOff;
            if (!t.IsPlaceholder) return StandinKind.Ready;

            PosterProgressCanvas canvas = t.Canvas;
            if (canvas == null) return StandinKind.Waiting;
            if (canvas.Kind == StandinKind.Downloading)
                percent = (byte)Mathf.Clamp(canvas.Percent, 0, 100);
            return canvas.Kind;
        }

        /// <summary>
        /// Clears the guest's manifest and download state between sessions but keeps Targets, only
        /// releasing their canvases. Host items stay, and a non-empty set is published again on the
        /// next Tick.
        /// </summary>
        internal static void ResetSession()
        {
            foreach (var t in Targets.Values)
            {
                t.Canvas?.Dispose();
                t.Canvas = null;
            }
            // -1 means no progress is known, so canvases made for a new session do not start from
            // an old percentage.
            _lastPercent = -1;
            PosterProgressCanvas.ClearCache();
            Manifest.Clear();
            DownloadQueue.Clear();
            FailedUntil.Clear();
            _manifestReceived = false;
            _manifestComplete = false;
            _downloading = false;
            _activeHex = "";
            if (HostItems.Count > 0)
                _hostDirty = true;
        }

        // ---------- local (placeholder) side ----------

        private sealed class Target
        {
            public ulong Key;
            public string Name = "";
            public GameObject Poster;
            public string Path;                    // what the poster shows now
            public bool IsVideo;
            public byte[] Hash;                    // of the shown file; null for the placeholder
            public bool IsPlaceholder;
            /// <summary>
            /// Set when the manifest's file is a video above this computer's limit; such a poster
            /// shows limit text and its file is not fetched.
            /// </summary>
            public bool VideoOff;
            /// <summary>
            /// Time.unscaledTime when the placeholder went up; Tick compares it with
            /// PlaceholderTimeoutSeconds.
            /// </summary>
            public float PlaceholderSince;
            public bool Busy;                      // a swap is running for this poster
            public bool Dirty;                     // a swap is wanted while busy
            public PosterProgressCanvas Canvas;
            // What was shown before the placeholder, to fall back to if the download fails.
            public string RestorePath;
            public bool RestoreIsVideo;
        }

        /// <summary>
        /// Guest record of each poster assigned so far, by NameKey; each Target says what is on
        /// screen, so Reconcile can compare it with the manifest.
        /// </summary>
        private static readonly Dictionary<ulong, Target> Targets = new Dictionary<ulong, Target>();

        // The host's manifest, by poster name key.
        private static readonly Dictionary<ulong, PosterContentEntry> Manifest = new Dictionary<ulong, PosterContentEntry>();
        /// <summary>
        /// Downloads wait here in order; TickDownloads starts them one at a time from the front,
        /// and EnqueueDownload keeps each hash in it at most once.
        /// </summary>
        private static readonly List<PosterContentEntry> DownloadQueue = new List<PosterContentEntry>();
        /// <summary>
        /// Hex hash to the unscaledTime before which CanDownload refuses that file again.
        /// </summary>
        private static readonly Dictionary<string, float> FailedUntil = new Dictionary<string, float>();
        /// <summary>
        /// _downloading and _activeHex describe the single transfer in flight; _lastPercent is its
        /// last reported progress.
        /// </summary>
        private static bool _downloading;
        private static string _activeHex = "";
        private static int _lastPercent = -1;
        /// <summary>
        /// Until the first manifest arrives, BeforeAssign may put up placeholders and Tick times
        /// them out; once it has arrived, neither happens.
        /// </summary>
        private static bool _manifestReceived;
        private static bool _manifestComplete;

        private static readonly Color32 PlaceholderColor = new Color32(0xFF, 0, 0x90, 0xFF);
        /// <summary>
        /// Created on first use and then shared by every poster that falls back to it.
        /// </summary>
        private static Texture2D _placeholder;

        private static Texture2D GetPlaceholder()
        {
            if (_placeholder != null) return _placeholder;
            // A 64x64 single-colour texture without mipmaps; point filtering keeps the colour
            // flat.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var pixels = new Color32[64 * 64];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = PlaceholderColor;
            tex.SetPixels32(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Point;
            tex.name = "MovePosters.ProgressPlaceholder";
            _placeholder = tex;
            return tex;
        }

        private static bool IsDownloadName(string name)
        {
            // Matches the 64-digit names that CachePathFor builds from a SHA-256 hash (32 bytes,
            // two hex digits each); either letter case is accepted.
            if (name.Length != 64) return false;
            foreach (char c in name)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        // ---------- apply / placeholder ----------

        // Which file an entry is cached under; the extension keeps it loadable.
        private static string CachePathFor(PosterContentEntry e)
        {
            // Example: an .mp4 entry is cached as its hex hash plus '.mp4' in CacheDir, so two
            // poster names showing the same file share one cache file.
            return Path.Combine(CacheDir, e.HashHex + ByteToExt(e.Ext));
        }

        private static bool CachedFileValid(PosterContentEntry e, out string path)
        {
            path = CachePathFor(e);
            try
            {
                // Only existence and exact size are checked here, not the content. Using the file
                // refreshes its age.
                if (!File.Exists(path) || new FileInfo(path).Length != e.Size) return false;
                TouchCachedFile(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Only write when the age actually matters; a day is small next to the 30 day keep period.
        private static void TouchCachedFile(string path)
        {
            try
            {
                // Example: a file last written 3 days ago gets a new write time, one written 6
                // hours ago does not, so each file is written at most about once a day.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromDays(1))
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            catch (Exception) { }
        }

        // Runs before CustomPosters assigns a poster on a guest: shows the host's cached file or
        // a progress image instead. False when the assignment was taken over.
        internal static bool BeforeAssign(GameObject poster, string posterName,
            Dictionary<string, ValueTuple<Texture2D, string, bool>> prioritizedContent, ref bool __result)
        {
            try
            {
                // Returning true leaves the assignment to CustomPosters. Each early return here
                // does so: no poster, no renderer type, not a remote guest, or transfers switched
                // off.
                if (poster == null || !CanSwapContent) return true;
                ulong key = NameKey(posterName);
                if (!PosterNet.IsRemoteClient) return true;
                if (!PosterConfig.ClientReceiveTransfer.Value) return true;

                ValueTuple<Texture2D, string, bool> local;
                // Whether CustomPosters has its own content for this name decides between a
                // placeholder and letting the original assignment run.
                bool hasLocal = TryGetContent(prioritizedContent, posterName, out local);

                PosterContentEntry entry;
                if (Manifest.TryGetValue(key, out entry))
                {
                    // A host video above this computer's limit gets a placeholder switched to
                    // limit text instead of a download.
                    if (IsVideoBlocked(entry))
                    {
                        if (TryOverrideAssign(poster, posterName, key, null, entry, true))
                        {
                            MarkVideoOff(key);
                            __result = true;
                            return false;
                        }
                        return true;
                    }

                    string cached;
                    // A cached copy with exactly the host's size is applied at once. If loading it
                    // fails, the cases below still run.
                    if (CachedFileValid(entry, out cached)
                        && TryOverrideAssign(poster, posterName, key, cached, entry, false))
                    {
                        __result = true;
                        return false;
                    }

                    // Nothing of our own to show, so a progress placeholder waits for the
                    // download.
                    if (!hasLocal)
                    {
                        if (TryOverrideAssign(poster, posterName, key, null, entry, true))
                        {
                            __result = true;
                            return false;
                        }
                        return true;
                    }

                    // Our own file differs from the host's: show progress until the host's arrives.
                    if (CanDownload(entry) && LocalDiffersFromHost(local.Item2, entry)
                        && TryOverrideAssign(poster, posterName, key, null, entry, true, local.Item2, local.Item3))
                    {
                        __result = true;
                        return false;
                    }
                    // Same size as the host's file, or not downloadable right now: CustomPosters
                    // shows our own file, and AfterAssign's Reconcile then checks it by hash.
                    return true;
                }

                // No manifest yet: wait with a placeholder rather than show nothing.
                if (!hasLocal && !_manifestReceived
                    && TryOverrideAssign(poster, posterName, key, null, null, true))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("PosterContent.BeforeAssign failed for '" + posterName + "': " + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// True when this computer should not play a video of that size. A cap of 0 or less blocks
        /// every video; otherwise the shorter side is compared. Example with cap 1080: 3840x2160 is
        /// blocked (2160 &gt; 1080), 1920x1080 is not, and an unknown size is only blocked when the
        /// cap is 0 or less.
        /// </summary>
        internal static bool IsVideoOverMyLimit(int width, int height, bool sizeKnown)
        {
            int cap = PosterEffects.MaxVideoResolution;
            if (cap <= 0) return true;
            return sizeKnown && width > 0 && height > 0 && Math.Min(width, height) > cap;
        }

        private static bool IsVideoBlocked(PosterContentEntry entry)
        {
            // Only .mp4 entries can be blocked, and their size counts as known only when the host
            // sent both dimensions.
            return IsVideoExt(entry.Ext)
                   && IsVideoOverMyLimit(entry.Width, entry.Height, entry.Width > 0 && entry.Height > 0);
        }

        private static readonly Dictionary<string, PosterProgressCanvas> VideoOffCanvases =
            new Dictionary<string, PosterProgressCanvas>();
        private static readonly HashSet<string> LoggedVideoOff = new HashSet<string>();

        /// <summary>
        /// For the guest's own videos: false means the video may play. Otherwise standIn is a
        /// canvas texture with the limit text. An unknown size is only over the limit when the cap
        /// is 0 or less, so the 1920x1080 fallback below applies only then.
        /// </summary>
        internal static bool TryBlockVideo(GameObject poster, string videoPath, out Texture2D standIn)
        {
            standIn = null;
            int width, height;
            bool known = PosterVideoHeader.TryReadSize(videoPath, out width, out height);
            if (!IsVideoOverMyLimit(width, height, known)) return false;
            // No header to read: fall back to the common full HD size, as for downloads.
            if (!known)
            {
                width = 1920;
                height = 1080;
            }

            int cap = PosterEffects.MaxVideoResolution;
            // Canvases are reused per path and size, for example 'a.mp4|1920x1080', so assigning
            // the same video again builds no new texture.
            string key = videoPath + "|" + width + "x" + height;
            PosterProgressCanvas canvas;
            if (!VideoOffCanvases.TryGetValue(key, out canvas) || canvas == null)
            {
                canvas = new PosterProgressCanvas(width, height);
                canvas.SetVideoOff();
                VideoOffCanvases[key] = canvas;
            }

            // The poster is sized like the blocked video.
            PosterFeature.SetSourceDimensions(poster, width, height);

            string logKey = key + "|" + cap;
            LoggedVideoOff.Add(logKey);
            standIn = canvas.Texture;
            return true;
        }

        // The host's file is a video above this computer's limit: the canvas says so instead
        // of the usual progress.
        private static void MarkVideoOff(ulong key)
        {
            Target t;
            // Only an existing target changes; BeforeAssign calls this right after
            // TryOverrideAssign stored one for the key.
            if (Targets.TryGetValue(key, out t))
            {
                t.VideoOff = true;
                if (t.Canvas != null) t.Canvas.SetVideoOff();
            }
        }

        // A placeholder whose host file is a video above this computer's limit shows the limit
        // text instead of progress.
        private static void ShowVideoOff(Target t, PosterContentEntry entry)
        {
            // Each guard makes this a no-op: no poster, limit text already shown, not a
            // placeholder, or no canvas to draw on.
            if (t == null || t.Poster == null || t.VideoOff || !t.IsPlaceholder || t.Canvas == null) return;
            t.VideoOff = true;
            // With RestorePath cleared, a later DestroyPlaceholder removes the poster instead of
            // bringing back the guest's own file.
            t.RestorePath = null;
            if (entry.Width > 0 && entry.Height > 0)
                t.Canvas.SetPosterSize(entry.Width, entry.Height);
            t.Canvas.SetVideoOff();
        }

        /// <summary>
        /// Takes over an assignment. It builds a progress canvas or loads the given file, attaches
        /// a renderer component and records a Target. Returns false when the image will not load,
        /// or when Initialize throws; in that case the renderer, video and audio components are
        /// removed again, so BeforeAssign can let CustomPosters run.
        /// </summary>
        private static bool TryOverrideAssign(GameObject poster, string posterName, ulong key, string path,
            PosterContentEntry entry, bool placeholder, string restorePath = null, bool restoreIsVideo = false)
        {
            Texture2D tex = null;
            string videoPath = null;
            bool isVideo = false;
            PosterProgressCanvas canvas = null;
            int width = 0;
            int height = 0;
            if (placeholder)
            {
                ResolvePlaceholderSize(poster, entry, out width, out height);
                canvas = new PosterProgressCanvas(width, height);
                tex = canvas.Texture;
                // When this entry is the file downloading right now, the new canvas starts at the
                // last known percent instead of 0.
                if (entry != null && _downloading && _activeHex == entry.HashHex && _lastPercent >= 0)
                    canvas.SetPercent(_lastPercent);
            }
            else
            {
                isVideo = IsVideoExt(ExtToByte(Path.GetExtension(path)));
                if (isVideo)
                {
                    videoPath = path;
                }
                else
                {
                    // Images load synchronously because the assignment must be complete when this
                    // call returns; videos are passed by path only.
                    tex = LoadTextureBlocking(path);
                    if (tex == null) return false;
                }
            }

            var meshRenderer = poster.GetComponent<MeshRenderer>();
            // Reading .material gives this renderer its own material instance, which Initialize
            // receives.
            Material material = meshRenderer != null ? meshRenderer.material : null;
            Component renderer = null;
            try
            {
                renderer = poster.AddComponent(_rendererType);
                _rendererInit.Invoke(renderer, new object[] { tex, videoPath, material });
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("'" + posterName + "': could not apply override content ("
                                  + ex.GetBaseException().Message + "); falling back to CustomPosters' own behaviour.");
                canvas?.Dispose();
                // DestroyImmediate rather than Destroy, so the components are gone before
                // CustomPosters' own assignment runs in the same frame.
                if (renderer != null) Object.DestroyImmediate(renderer);
                foreach (var video in poster.GetComponents<VideoPlayer>())
                    Object.DestroyImmediate(video);
                foreach (var audio in poster.GetComponents<AudioSource>())
                    Object.DestroyImmediate(audio);
                return false;
            }

            (_createdPostersField?.GetValue(null) as List<GameObject>)?.Add(poster);

            var target = new Target
            {
                Name = posterName,
                Key = key,
                Poster = poster,
                Path = placeholder ? null : path,
                IsVideo = isVideo,
                Hash = placeholder ? null : entry != null ? entry.Hash : null,
                IsPlaceholder = placeholder,
                PlaceholderSince = Time.unscaledTime,
                Canvas = canvas,
                RestorePath = placeholder ? restorePath : null,
                RestoreIsVideo = restoreIsVideo
            };
            Target previous;
            // A Target replaced under the same name gives up its canvas, so only the newest canvas
            // stays alive.
            if (Targets.TryGetValue(key, out previous) && previous.Canvas != null)
                previous.Canvas.Dispose();
            Targets[key] = target;

            // A placeholder without a known size is laid out as 512x512 until
            // ClientOnHostDimensions resizes its canvas.
            if (placeholder)
                PosterFeature.SetSourceDimensions(poster, width > 0 ? width : 512, height > 0 ? height : 512);
            RefreshShellVisual(poster);
            // A placeholder for a known entry starts Reconcile at once, which either finds a local
            // copy or queues the download.
            if (placeholder && entry != null)
                Reconcile(key);
            return true;
        }

        /// <summary>
        /// Compares sizes only. Example: a local 2 MB file against a 3 MB host file is true; a
        /// missing path or any exception gives false.
        /// </summary>
        private static bool LocalDiffersFromHost(string path, PosterContentEntry host)
        {
            try
            {
                return !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length != host.Size;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void RefreshShellVisual(GameObject poster)
        {
            int index = PosterFeature.GetPosterIndex(poster);
            // Posters without a known index (below 0) get no shell refresh.
            if (index >= 0)
                PosterFeature.RefreshShellVisualMaterial(index);
        }

        /// <summary>
        /// Reads and decodes on the calling thread. A file that does not decode gives null, and its
        /// texture is destroyed.
        /// </summary>
        private static Texture2D LoadTextureBlocking(string path)
        {
            try
            {
                var tex = new Texture2D(2, 2);
                if (!tex.LoadImage(File.ReadAllBytes(path)))
                {
                    Object.Destroy(tex);
                    return null;
                }
                tex.filterMode = FilterMode.Point;
                return tex;
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("Could not load cached image " + path + ": " + ex.Message);
                return null;
            }
        }

        // Runs after CustomPosters assigned a poster: the host registers its file, a guest
        // remembers what the poster shows and compares it with the manifest.
        internal static void AfterAssign(GameObject poster, string posterName,
            Dictionary<string, ValueTuple<Texture2D, string, bool>> prioritizedContent, bool __result)
        {
            try
            {
                ulong key = NameKey(posterName);
                // A false __result means CustomPosters did not set this poster up, so every record
                // under the name is dropped and the host publishes again.
                if (!__result)
                {
                    Target old;
                    if (Targets.TryGetValue(key, out old))
                        old.Canvas?.Dispose();
                    Targets.Remove(key);
                    HostItems.Remove(key);
                    _hostDirty = true;
                    return;
                }

                ValueTuple<Texture2D, string, bool> content;
                // No content under this name, so there is nothing to register or compare.
                if (!TryGetContent(prioritizedContent, posterName, out content)) return;

                if (PosterNet.IsHost)
                {
                    HostRegister(posterName, poster, content.Item2, content.Item1);
                    RefreshShellVisual(poster);
                    return;
                }

                Target existing;
                // When BeforeAssign took this poster over, TryOverrideAssign already stored a
                // Target for it, and returning here keeps that placeholder or cached state.
                if (Targets.TryGetValue(key, out existing) && existing.Poster == poster) return;

                // Hash stays null, so Reconcile treats the shown file as unchecked and compares it
                // with the manifest.
                Targets[key] = new Target
                {
                    Name = posterName,
                    Key = key,
                    Poster = poster,
                    Path = content.Item2,
                    IsVideo = content.Item3
                };
                RefreshShellVisual(poster);
                // Before any manifest arrives nothing is compared; ClientOnManifest reconciles
                // this target later.
                if (Manifest.ContainsKey(key))
                    Reconcile(key);
            }
            catch (Exception ex)
            {
                Plugin.LogWarning("PosterContent.AfterAssign failed for '" + posterName + "': " + ex.Message);
            }
        }

        internal static void ClientOnManifest(List<PosterContentEntry> entries, bool complete)
        {
            // Each manifest replaces the previous one completely; of two entries with the same
            // key, the later one wins.
            Manifest.Clear();
            foreach (var e in entries) Manifest[e.NameKey] = e;
            _manifestReceived = true;
            _manifestComplete = complete;

            // A guest with transferring off still receives the list, yet downloads nothing.
            if (!PosterConfig.ClientReceiveTransfer.Value && entries.Count > 0 && !_loggedOptOut)
            {
                _loggedOptOut = true;
            }

            // Anything already on screen must follow the host: placeholders waiting for their
            // file, files cached from another host or size limit, and our own copies that
            // CustomPosters put on the screen beside the host's file.
            var keys = new List<ulong>(Targets.Keys);
            // Iterates a copy of the keys because DestroyPlaceholder removes targets from the
            // dictionary.
            foreach (var key in keys)
            {
                Target t;
                if (!Targets.TryGetValue(key, out t)) continue;
                if (Manifest.ContainsKey(key))
                {
                    Reconcile(key);
                }
                // An authoritative (non-truncated) snapshot without the poster: whatever this
                // client showed is invalid now. A truncated snapshot only limits how many
                // entries it carries, so its absence proves nothing.
                else if (t.IsPlaceholder && complete)
                {
                    DestroyPlaceholder(t, "the host has no content for this poster");
                }
            }
        }

        private static void DestroyPlaceholder(Target t, string why)
        {
            // With a recorded earlier file still on disk, the guest's own content comes back and
            // the target becomes an ordinary one; otherwise the poster object is destroyed and
            // forgotten.
            if (t.RestorePath != null && t.Poster != null && File.Exists(t.RestorePath))
            {
                if (t.Canvas != null) t.Canvas.Dispose();
                t.Canvas = null;
                t.Path = t.RestorePath;
                t.IsVideo = t.RestoreIsVideo;
                t.RestorePath = null;
                t.Hash = null;
                t.IsPlaceholder = false;
                RestorePrevious(t);
                return;
            }
            if (t.Canvas != null) t.Canvas.Dispose();
            t.Canvas = null;
            if (t.Poster != null) UnityEngine.Object.Destroy(t.Poster);
            Targets.Remove(t.Key);
        }

        /// <summary>
        /// Brings one guest poster in line with its manifest entry. It only runs for a live poster
        /// with an entry while transfers are on, and a poster already showing a file with the
        /// wanted hash is left alone. The search for a local copy runs on the thread pool, and
        /// OnResolved handles the result on the game thread.
        /// </summary>
        private static void Reconcile(ulong key)
        {
            PosterContentEntry wanted;
            Target t;
            if (!Manifest.TryGetValue(key, out wanted) || !Targets.TryGetValue(key, out t) || t.Poster == null) return;
            if (!PosterConfig.ClientReceiveTransfer.Value) return;

            // A video above this computer's limit is never fetched; the screen shows the
            // limit text instead.
            if (IsVideoBlocked(wanted))
            {
                ShowVideoOff(t, wanted);
                return;
            }
            if (t.Hash != null && PosterNet.BytesEqual(t.Hash, wanted.Hash)) return;

            // One search or swap per poster at a time: a request arriving meanwhile only sets
            // Dirty, and the running routine calls Reconcile again when it ends.
            if (t.Busy) { t.Dirty = true; return; }
            t.Busy = true;
            // Copies are taken on the game thread, so the background task never reads LocalFiles
            // or the Target.
            var candidates = new List<string>(LocalFiles);
            if (t.Path != null) candidates.Add(t.Path);
            string cacheDir = CacheDir;
            Enqueue(Task.Run(() => ResolveLocal(wanted, candidates, cacheDir)), task =>
            {
                // Cleared here; ApplyRoutine and StandinRoutine set it again when they start.
                t.Busy = false;
                // A failed search is treated like finding nothing, which leads to a download.
                string found = task.IsFaulted ? null : task.Result;
                if (task.IsFaulted)
                    Plugin.LogWarning("'" + t.Name + "': checking local files failed: "
                                      + task.Exception?.GetBaseException().Message);
                OnResolved(t, wanted, found);
            });
        }

        /// <summary>
        /// Runs on the thread pool. The cache file is accepted on size alone. Other candidates must
        /// match the size before their hash is compared, and a path listed both in LocalFiles and
        /// as the current file is checked once. Returns null when nothing matches.
        /// </summary>
        private static string ResolveLocal(PosterContentEntry wanted, List<string> candidates, string cacheDir)
        {
            string cached = Path.Combine(cacheDir, wanted.HashHex + ByteToExt(wanted.Ext));
            if (File.Exists(cached) && new FileInfo(cached).Length == wanted.Size) return cached;

            var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in candidates)
            {
                if (!checkedPaths.Add(path)) continue;
                if (!File.Exists(path) || new FileInfo(path).Length != wanted.Size) continue;
                if (PosterNet.BytesEqual(HashFile(path), wanted.Hash)) return path;
            }
            return null;
        }

        private static void OnResolved(Target t, PosterContentEntry wanted, string found)
        {
            if (t.Poster == null) return;
            PosterContentEntry current;
            // The manifest may have changed while the search ran; the result is then stale and the
            // poster is reconciled against the new entry instead.
            if (!Manifest.TryGetValue(t.Key, out current) || !PosterNet.BytesEqual(current.Hash, wanted.Hash))
            {
                Reconcile(t.Key);
                return;
            }

            if (found != null)
            {
                // The poster already shows this very file; only remember its hash.
                if (!t.IsPlaceholder && string.Equals(found, t.Path, StringComparison.OrdinalIgnoreCase))
                {
                    t.Hash = wanted.Hash;
                    return;
                }
                // A different local or cached file has the host's content, and it is applied over
                // the next frames.
                PosterNet.Run(ApplyRoutine(t, found, wanted));
                return;
            }

            // Without a local copy the file is downloaded, with a progress image on the poster
            // meanwhile.
            if (!CanDownload(wanted)) return;
            // A poster still showing its own content switches to a progress image first; one
            // already showing a placeholder keeps it.
            if (!t.IsPlaceholder) PosterNet.Run(StandinRoutine(t, wanted));
            // Several posters wanting the same file share one queued download.
            EnqueueDownload(wanted);
        }

        /// <summary>
        /// False when transfers are off, the entry has no known type or a non-positive size, or the
        /// file failed and its retry time has not come yet.
        /// </summary>
        private static bool CanDownload(PosterContentEntry e)
        {
            string hex = e.HashHex;
            if (!PosterConfig.ClientReceiveTransfer.Value) return false;
            if (!IsSizeAllowed(e.Ext, e.Size)) return false;
            float until;
            if (FailedUntil.TryGetValue(hex, out until) && Time.unscaledTime < until) return false;
            return true;
        }

        private static void EnqueueDownload(PosterContentEntry e)
        {
            string hex = e.HashHex;
            // Example: two posters with the same hash queue it once, and a hash already
            // downloading is not queued again.
            if (_downloading && _activeHex == hex) return;
            foreach (var q in DownloadQueue)
                if (q.HashHex == hex) return;
            DownloadQueue.Add(e);
        }

        private static void TickDownloads()
        {
            // One download at a time, and only while connected as a remote guest.
            if (_downloading || DownloadQueue.Count == 0 || !PosterNet.IsRemoteClient) return;
            var entry = DownloadQueue[0];
            DownloadQueue.RemoveAt(0);
            _activeHex = entry.HashHex;
            // OnDownloadDone is registered as the completion callback. Only a successful start
            // marks the download active and sets the matching canvases to 0%.
            if (PosterNet.ClientBeginDownload(entry,
                (done, ok, info) => OnDownloadDone(done, ok, info)))
            {
                _downloading = true;
                _lastPercent = 0;
                SetCanvasesPercent(entry.Hash, 0);
            }
        }

        // A file whose download failed is tried again once its wait is over.
        private static void RetryFailed()
        {
            // Copies of the keys and of the manifest let entries be removed while looping.
            foreach (var hex in new List<string>(FailedUntil.Keys))
            {
                // Example: a failure at unscaledTime 100 s is skipped until 160 s. Then the entry
                // is removed, so CanDownload passes again, and each poster whose manifest entry
                // has that hash is reconciled.
                if (Time.unscaledTime < FailedUntil[hex]) continue;
                FailedUntil.Remove(hex);
                foreach (var pair in new List<KeyValuePair<ulong, PosterContentEntry>>(Manifest))
                    if (pair.Value.HashHex == hex) Reconcile(pair.Key);
            }
        }

        private static void OnDownloadDone(PosterContentEntry entry, bool ok, string info)
        {
            // Cleared first, so TickDownloads can start the next queued file on the next Tick.
            _downloading = false;
            string hex = entry.HashHex;
            if (!ok)
            {
                // Blocks the file for FailedRetrySeconds; RetryFailed reconciles its posters once
                // the wait ends.
                FailedUntil[hex] = Time.unscaledTime + FailedRetrySeconds;
                SetCanvasesFailed(entry.Hash);
                // A dropped connection still records the failure and marks the canvases, but logs
                // no warning.
                if (info == "disconnected") return;
                Plugin.LogWarning("Download of host poster " + hex.Substring(0, 8)
                                  + " failed: " + info + ". Will not retry for " + FailedRetrySeconds + "s.");
                return;
            }

            // Every poster that should show this file gets it.
            foreach (ulong key in new List<ulong>(Targets.Keys))
            {
                PosterContentEntry cur;
                if (Manifest.TryGetValue(key, out cur) && PosterNet.BytesEqual(cur.Hash, entry.Hash))
                    Reconcile(key);
            }
        }

        internal static void ClientOnProgress(PosterContentEntry entry, long received)
        {
            // A zero or negative size gives no percentage and avoids a division by zero.
            if (entry.Size <= 0) return;
            // Integer maths rounded down and capped at 100: 3,500,000 of 10,000,000 bytes gives
            // 35. Repeating the same percent does not redraw the canvases.
            int percent = (int)Math.Min(100, received * 100 / entry.Size);
            if (percent == _lastPercent) return;
            _lastPercent = percent;
            SetCanvasesPercent(entry.Hash, percent);
        }

        // The guess placeholders use 512x512 until the host's own sizes arrive.
        internal static void ClientOnHostDimensions(int index)
        {
            int w, h;
            // Without a host size nothing changes; only posters at this index that still have a
            // canvas are resized.
            if (!PosterFeature.TryGetHostSourceSize(index, out w, out h)) return;
            foreach (var t in Targets.Values)
            {
                if (t.Canvas == null || t.Poster == null) continue;
                if (PosterFeature.GetPosterIndex(t.Poster) != index) continue;
                t.Canvas.SetPosterSize(w, h);
            }
        }

        // ---------- showing the transfer ----------

        internal static void ClientOnSpeed(PosterContentEntry entry, float bytesPerSecond)
        {
            // The speed goes to every canvas whose manifest entry has this hash, since one
            // download can serve several posters.
            foreach (var t in Targets.Values)
            {
                if (t.Canvas == null || !WantsFile(t, entry.Hash)) continue;
                t.Canvas.SetSpeed(bytesPerSecond);
            }
        }

        private static void SetCanvasesPercent(byte[] hash, int percent)
        {
            foreach (var t in Targets.Values)
            {
                if (t.Canvas == null || !WantsFile(t, hash)) continue;
                t.Canvas.SetPercent(percent);
            }
        }

        private static void SetCanvasesFailed(byte[] hash)
        {
            foreach (var t in Targets.Values)
            {
                if (t.Canvas == null || !WantsFile(t, hash)) continue;
                t.Canvas.SetFailed();
            }
        }

        /// <summary>
        /// Matched through the manifest rather than the Target's own hash, which is null while a
        /// placeholder is shown.
        /// </summary>
        private static bool WantsFile(Target t, byte[] hash)
        {
            PosterContentEntry e;
            return Manifest.TryGetValue(t.Key, out e) && PosterNet.BytesEqual(e.Hash, hash);
        }

        // ---------- client: download and apply on the game thread ----------

        // The placeholder is sized like the host's own file (if the host knows it), otherwise
        // the entry's own header info, otherwise left unknown.
        private static void ResolvePlaceholderSize(GameObject poster, PosterContentEntry entry,
            out int width, out int height)
        {
            int index = PosterFeature.GetPosterIndex(poster);
            if (index >= 0 && PosterFeature.TryGetHostSourceSize(index, out width, out height))
                return;

            if (entry != null && entry.Width > 0 && entry.Height > 0)
            {
                width = entry.Width;
                height = entry.Height;
                return;
            }
            // 0x0 means unknown; callers then set 512x512 source dimensions.
            width = 0;
            height = 0;
        }

        // Hold the canvas (and the video's material keyword) until the video
        // has a frame, so the poster never shows black while it starts.
        private static IEnumerator HoldPlaceholderUntilVideoReady(GameObject poster,
            PosterProgressCanvas canvas)
        {
            // The material shows the canvas until the video's first frame is ready, then the
            // video's target texture.
            var video = poster != null ? poster.GetComponent<VideoPlayer>() : null;
            var renderer = poster != null ? poster.GetComponent<MeshRenderer>() : null;
            Material material = renderer != null ? renderer.sharedMaterial : null;
            RenderTexture videoTexture = video != null ? video.targetTexture : null;
            // Without a video player, material or render texture there is nothing to hold, so the
            // canvas is released straight away.
            if (video == null || material == null || videoTexture == null)
            {
                canvas.Dispose();
                yield break;
            }

            // The canvas goes back into the base map, so the poster keeps showing progress while
            // the video prepares.
            material.SetTexture(BaseColorMapProperty, canvas.Texture);
            bool gotFrame = false;

            // One small callback instead of polling IsPlaying and IsPrepared every frame.
            VideoPlayer.FrameReadyEventHandler onFrame = (player, frame) => gotFrame = true;
            // Frame events are switched on only for this wait and switched off again below.
            video.sendFrameReadyEvents = true;
            video.frameReady += onFrame;

            float started = Time.unscaledTime;
            // Ends on the first frame, when the video or material is destroyed, or after 15
            // seconds.
            while (!gotFrame && video != null && material != null
                   && Time.unscaledTime - started < VideoReadyTimeoutSeconds)
                yield return null;

            if (video != null)
            {
                video.frameReady -= onFrame;
                video.sendFrameReadyEvents = false;
            }

            // Let the first frame reach the video's texture before the handoff, so the
            // material never shows the target texture's own initial contents.
            yield return null;

            // The material switches to the video texture even after a timeout.
            if (material != null && videoTexture != null)
                material.SetTexture(BaseColorMapProperty, videoTexture);

            // The canvas is only released once the material no longer refers to it.
            canvas.Dispose();
        }

        // Replaces what the poster shows with a progress image while the host's file downloads.
        private static IEnumerator StandinRoutine(Target t, PosterContentEntry wanted)
        {
            // Busy makes Reconcile wait with any second swap for this poster until the routine
            // ends.
            t.Busy = true;
            GameObject poster = t.Poster;
            if (poster == null || !CanSwapContent)
            {
                t.Busy = false;
                yield break;
            }

            // The current content is remembered so that a failed download can bring it back
            // through DestroyPlaceholder.
            string localPath = t.Path;
            bool localIsVideo = t.IsVideo;
            int width;
            int height;
            ResolvePlaceholderSize(poster, wanted, out width, out height);
            var canvas = new PosterProgressCanvas(width, height);
            if (_downloading && _activeHex == wanted.HashHex && _lastPercent >= 0)
                canvas.SetPercent(_lastPercent);

            Component renderer = poster.GetComponent(_rendererType);
            // Object.Destroy takes effect at the end of the frame, hence the wait below before a
            // new renderer is added.
            if (renderer != null) Object.Destroy(renderer);
            foreach (var video in poster.GetComponents<VideoPlayer>())
                Object.Destroy(video);
            foreach (var audio in poster.GetComponents<AudioSource>())
                Object.Destroy(audio);

            // The destroyed components are gone after this frame.
            yield return null;
            if (poster == null)
            {
                canvas.Dispose();
                t.Busy = false;
                yield break;
            }

            // On success the target becomes a placeholder: the old file becomes RestorePath and
            // PlaceholderSince restarts.
            if (InvokeInitialize(poster, canvas.Texture, null))
            {
                t.RestorePath = localPath;
                t.RestoreIsVideo = localIsVideo;
                t.Path = null;
                t.IsVideo = false;
                t.Hash = null;
                t.IsPlaceholder = true;
                t.PlaceholderSince = Time.unscaledTime;
                // Any older canvas is released before the new one takes its place.
                t.Canvas?.Dispose();
                t.Canvas = canvas;
                PosterFeature.SetSourceDimensions(poster, width > 0 ? width : 512, height > 0 ? height : 512);
                RefreshShellVisual(poster);
            }
            else
            {
                canvas.Dispose();
                Plugin.LogWarning("'" + t.Name + "': could not show the progress image; restoring previous content.");
                yield return null;
                RestorePrevious(t);
            }

            t.Busy = false;
            // A Reconcile request that arrived during the swap runs now.
            if (t.Dirty)
            {
                t.Dirty = false;
                Reconcile(t.Key);
            }
        }

        // Shows the given local copy of the host's file on the poster.
        private static IEnumerator ApplyRoutine(Target t, string path, PosterContentEntry entry)
        {
            t.Busy = true;
            GameObject poster = t.Poster;
            // The type comes from the chosen file's extension, not from the entry.
            bool isVideo = IsVideoExt(ExtToByte(Path.GetExtension(path)));
            Texture2D tex = null;

            if (!isVideo)
            {
                // The file is read on the thread pool while the routine waits frame by frame.
                // Decoding happens back on the game thread, as Texture2D.LoadImage is a Unity
                // call.
                Task<byte[]> read = Task.Run(() => File.ReadAllBytes(path));
                while (!read.IsCompleted)
                    yield return null;

                if (!read.IsFaulted)
                {
                    var decoded = new Texture2D(2, 2);
                    if (decoded.LoadImage(read.Result))
                    {
                        decoded.filterMode = FilterMode.Point;
                        tex = decoded;
                    }
                    else
                    {
                        Object.Destroy(decoded);
                    }
                }

                // A read or decode failure keeps what is shown, leaves the target's hash unchanged
                // and marks the canvas failed.
                if (tex == null)
                {
                    Plugin.LogWarning("'" + t.Name + "': could not decode " + Path.GetFileName(path)
                                      + "; keeping current content.");
                    t.Canvas?.SetFailed();
                    t.Busy = false;
                    yield break;
                }
            }

            // The poster may have been destroyed while the file was being read.
            if (poster == null || !CanSwapContent)
            {
                t.Busy = false;
                yield break;
            }

            Component renderer = poster.GetComponent(_rendererType);
            if (renderer != null) Object.Destroy(renderer);
            foreach (var video in poster.GetComponents<VideoPlayer>())
                Object.Destroy(video);
            foreach (var audio in poster.GetComponents<AudioSource>())
                Object.Destroy(audio);

            // The destroyed components are gone after this frame.
            yield return null;
            if (poster == null)
            {
                t.Busy = false;
                yield break;
            }

            // Images pass the decoded texture, and videos pass only their path.
            if (InvokeInitialize(poster, tex, isVideo ? path : null))
            {
                t.Path = path;
                t.IsVideo = isVideo;
                t.Hash = entry.Hash;
                t.IsPlaceholder = false;
                t.RestorePath = null;
                RefreshShellVisual(poster);
                // The progress canvas leaves the target: for a video it stays on screen until the
                // first frame, for an image it is released at once.
                if (t.Canvas != null)
                {
                    PosterProgressCanvas canvas = t.Canvas;
                    t.Canvas = null;
                    if (isVideo)
                        PosterNet.Run(HoldPlaceholderUntilVideoReady(poster, canvas));
                    else
                        canvas.Dispose();
                }
            }
            else
            {
                Plugin.LogWarning("'" + t.Name + "': failed to apply host content; restoring previous content.");
                yield return null;
                RestorePrevious(t);
            }

            t.Busy = false;
            if (t.Dirty)
            {
                t.Dirty = false;
                Reconcile(t.Key);
            }
        }

        /// <summary>
        /// Adds a new renderer component and calls its Initialize with the texture, the video path
        /// and the renderer's own material instance; callers remove the previous renderer first.
        /// Returns false when Initialize throws.
        /// </summary>
        private static bool InvokeInitialize(GameObject poster, Texture2D tex, string videoPath)
        {
            try
            {
                var meshRenderer = poster.GetComponent<MeshRenderer>();
                Material material = meshRenderer != null ? meshRenderer.material : null;
                Component renderer = poster.AddComponent(_rendererType);
                _rendererInit.Invoke(renderer, new object[] { tex, videoPath, material });
                // Unity's null check: false when the poster no longer exists after Initialize.
                return poster != null;
            }
            catch (Exception ex)
            {
                Plugin.LogError("PosterRenderer.Initialize failed: " + ex.GetBaseException().Message);
                return false;
            }
        }

        // Shows the target's recorded file again, or the placeholder when there is none.
        private static void RestorePrevious(Target t)
        {
            GameObject poster = t.Poster;
            if (poster == null) return;

            Component renderer = poster.GetComponent(_rendererType);
            // Removed immediately because a new renderer is added in this same frame.
            if (renderer != null) Object.DestroyImmediate(renderer);

            Texture2D texture = null;
            string videoPath = null;
            if (t.Path != null && File.Exists(t.Path))
            {
                if (t.IsVideo)
                    videoPath = t.Path;
                else
                    texture = LoadTextureBlocking(t.Path);
            }

            // Fallback order: the recorded image, then the recorded video, then the target's
            // canvas, then the shared single-colour texture. Example: a recorded image that no
            // longer decodes ends up with the canvas or that texture.
            if (texture == null)
                texture = videoPath != null ? null : (t.Canvas?.Texture ?? GetPlaceholder());

            if (!InvokeInitialize(poster, texture, videoPath))
            {
                Plugin.LogError("'" + t.Name + "': could not restore previous content either.");
                return;
            }
            RefreshShellVisual(poster);
        }

        /// <summary>
        /// Game-thread pump. It finishes completed background jobs first, then runs host or guest
        /// work depending on the session role; in a session that is neither, only the jobs run.
        /// </summary>
        internal static void Tick(float dt)
        {
            // Walks backwards so RemoveAt leaves the unvisited entries in place. Jobs that a
            // callback adds land at the end and wait for the next Tick.
            for (int i = Jobs.Count - 1; i >= 0; i--)
            {
                Job job = Jobs[i];
                if (!job.Task.IsCompleted) continue;
                Jobs.RemoveAt(i);
                // The job is already removed, so a throwing callback is logged once and not run
                // again.
                try
                {
                    job.OnDone();
                }
                catch (Exception ex)
                {
                    Plugin.LogWarning("PosterContent background job failed: " + ex.Message);
                }
            }

            if (PosterNet.IsHost)
            {
                TickHost();
                return;
            }
            if (!PosterNet.IsRemoteClient) return;

            RetryFailed();
            TickDownloads();

            // Placeholders waiting for a manifest that never came are given up.
            List<Target> expired = null;
            foreach (var t in Targets.Values)
            {
                // Only while no manifest has arrived; once one has, ClientOnManifest decides about
                // each placeholder instead.
                if (t.IsPlaceholder && !_manifestReceived
                    && Time.unscaledTime - t.PlaceholderSince > PlaceholderTimeoutSeconds)
                    (expired ?? (expired = new List<Target>())).Add(t);
            }
            if (expired != null)
            {
                foreach (var t in expired)
                    DestroyPlaceholder(t, "the host never sent a content manifest");
            }
        }
    }
}
