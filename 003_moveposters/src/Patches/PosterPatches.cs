using HarmonyLib;
using System;
using UnityEngine;
using System.Reflection;
using Unity.Netcode;
using UnityEngine.Video;
using System.IO;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class PosterPatches
    {
        private static bool _customPostersPatched;
        private static Type _customPosterRendererType;
        private static FieldInfo _videoPlayerField;

        [HarmonyPrefix]
        [HarmonyPatch("LoadUnlockables")]
        private static void BeforeLoadUnlockables(StartOfRound __instance)
        {
            // Every peer indexes the posters, but only the server applies saved placements and
            // storage.
            InitializePosterUnlockables(__instance);

            // Only the host reads the saved placements.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                LoadSavedPosterTransforms(__instance);
            }
        }

        /// <summary>
        /// Store the runtime ScriptableObject references discovered for every
        /// poster. Unlockables are indexed before CreateClonedUnlockable is
        /// invoked, so one patched clone instance cannot incorrectly claim
        /// all four posters.
        /// </summary>
        private static void InitializePosterUnlockables(StartOfRound round)
        {
            if (round == null)
            {
                Plugin.LogError("Cannot initialize poster unlockables: StartOfRound is null.");
                return;
            }

            if (round.unlockablesList == null)
            {
                return;
            }

            // Unlockables are re-registered after every save load, while the
            // GameObjects kept in a static are from the scene that went away.
            PosterFeature.ClearPosters();

            // The 4 must match PosterCount in PosterStorage and PosterTerminal.
            PosterUnlockables.Initialize(round, 4);
        }

        /// <summary>
        /// Read the saved transforms for every poster and apply them to its
        /// unlockable once, when LoadUnlockables runs.
        /// </summary>
        private static void LoadSavedPosterTransforms(StartOfRound round)
        {
            if (round == null || round.unlockablesList == null)
            {
                return;
            }

            for (int index = 0; index < 4; index++)
            {
                int unlockableId = PosterUnlockables.GetId(index);
                // Skips posters with no id and ids past the end of the list.
                if (unlockableId < 0 || unlockableId >= round.unlockablesList.unlockables.Count)
                {
                    continue;
                }

                UnlockableItem unlockable = round.unlockablesList.unlockables[unlockableId];
                // Placement changes only when the save has an entry; otherwise the unlockable
                // keeps the game's values.
                if (PosterSaveData.LoadPoster(index, out Vector3 position, out Vector3 rotation))
                {
                    unlockable.hasBeenMoved = true;
                    unlockable.placedPosition = position;
                    unlockable.placedRotation = rotation;
                }

                // Storage is read here too, before any terminal or preview has
                // had a chance to change what is believed.
                if (PosterSaveData.LoadStored(index))
                {
                    // The save can only set storage, never clear it.
                    unlockable.inStorage = true;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void OnRoundStart(StartOfRound __instance)
        {
            TryPatchCustomPosters();
        }

        /// <summary>
        /// Patch the two CustomPosters methods that place and repaint posters.
        /// Called from StartOfRound.Start rather than from plugin initialization,
        /// whose order is undefined, so CustomPosters is already loaded.
        /// Safe to call repeatedly; guarded by _customPostersPatched.
        /// </summary>
        private static void TryPatchCustomPosters()
        {
            // The flag is set only once at least one patch has gone on, so a Start that patched
            // nothing tries again on the next Start.
            if (_customPostersPatched) return;

            Type posterManager = AccessTools.TypeByName("CustomPosters.PosterManager");
            Type posterRenderer = AccessTools.TypeByName("CustomPosters.PosterRenderer");
            // Neither type is present: nothing is patched and the flag stays false.
            if (posterManager == null && posterRenderer == null)
            {
                Plugin.LogDebug("CustomPosters not detected. Skipping CustomPosters integration.");
                return;
            }

            bool patched = false;
            if (posterManager != null)
            {
                var method = AccessTools.Method(posterManager, "ApplyPosterTransform");
                if (method != null)
                {
                    var postfix = new HarmonyMethod(
                        typeof(PosterPatches).GetMethod(nameof(AfterApplyPosterTransform), BindingFlags.NonPublic | BindingFlags.Static)
                    );
                    Plugin.Harmony.Patch(method, postfix: postfix);
                    patched = true;
                }
                else
                {
                    // Without this method MovePosters cannot find the posters, and
                    // the result looks like "the mod does nothing" rather than an
                    // error - so say so here instead of patching nothing in silence.
                    Plugin.LogError(
                        "CustomPosters is installed, but its ApplyPosterTransform method " +
                        "was not found, so MovePosters cannot find the posters and nothing " +
                        "can be moved. This CustomPosters is probably a newer version than " +
                        "the one MovePosters was made for: update MovePosters.");
                }
            }

            if (posterRenderer != null)
            {
                var rendererInit = AccessTools.Method(posterRenderer, "Initialize");
                if (rendererInit != null)
                {
                    // The prefix may swap in a scaled preview frame; the postfix
                    // reads the texture CustomPosters applied to learn each
                    // poster's source dimensions.
                    var postfix = new HarmonyMethod(
                        typeof(PosterPatches).GetMethod(nameof(AfterPosterRendererInitialize), BindingFlags.NonPublic | BindingFlags.Static)
                    );
                    var prefix = new HarmonyMethod(
                        typeof(PosterPatches).GetMethod(nameof(BeforePosterRendererInitialize), BindingFlags.NonPublic | BindingFlags.Static)
                    );
                    Plugin.Harmony.Patch(rendererInit, prefix: prefix, postfix: postfix);
                    _customPosterRendererType = posterRenderer;
                    // A missing field turns off only the video dimensions; the prefix and postfix
                    // are already in place.
                    _videoPlayerField = AccessTools.Field(posterRenderer, "_videoPlayer");
                    if (_videoPlayerField == null)
                    {
                        Plugin.LogWarning("CustomPosters PosterRenderer was found, but its _videoPlayer field could not be located. MP4 dimensions will not be available.");
                    }
                    patched = true;
                }
                else
                {
                    Plugin.LogWarning("CustomPosters detected, but PosterRenderer.Initialize was not found.");
                }
            }

            // Poster content sync between host and clients.
            if (posterManager != null)
            {
                PatchContentSync(posterManager, posterRenderer);
            }

            // Set last, from whether anything was patched, not from whether content sync
            // succeeded.
            _customPostersPatched = patched;
        }

        /// <summary>
        /// Attach the content synchroniser to CustomPosters. A failure here is
        /// logged - the poster move/save feature keeps working without content sync.
        /// </summary>
        private static void PatchContentSync(Type posterManagerType, Type posterRendererType)
        {
            // Runs before any lookup, so content sync is set up even when the assign method is
            // missing.
            PosterContent.Initialize(posterManagerType, posterRendererType);

            try
            {
                var assign = AccessTools.Method(posterManagerType, "TryAssignPosterContent");
                if (assign == null)
                {
                    Plugin.LogWarning("CustomPosters.PosterManager.TryAssignPosterContent was not found. Host poster content transfer is disabled.");
                    return;
                }

                // If the prefix fails to apply, the catch below logs it and gather is not
                // attempted.
                Plugin.Harmony.Patch(assign,
                    prefix: new HarmonyMethod(typeof(PosterContent), nameof(PosterContent.BeforeAssign)),
                    postfix: new HarmonyMethod(typeof(PosterContent), nameof(PosterContent.AfterAssign)));

                var gather = AccessTools.Method(posterManagerType, "GatherValidFilesForPack");
                if (gather != null)
                {
                    Plugin.Harmony.Patch(gather,
                        postfix: new HarmonyMethod(typeof(PosterContent), nameof(PosterContent.AfterGather)));
                }
                else
                {
                    Plugin.LogWarning("CustomPosters.PosterManager.GatherValidFilesForPack was not found; your own pack files will not be reused for host content.");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogError($"Could not install poster content-sync patches: {ex.Message}. The rest of MovePosters is unaffected.");
            }
        }
        
        /// <summary>
        /// Register each poster the moment CustomPosters has put it in place;
        /// once all four are known, build their shells.
        /// </summary>
        private static void AfterApplyPosterTransform(GameObject poster)
        {
            if (poster == null)
            {
                return;
            }

            PosterFeature.RegisterPoster(poster);
            // Shells are built only when the live count is exactly four.
            if (PosterFeature.LivePosterCount == 4)
            {
                PosterFeature.CreateShells();
            }
        }

        /// <summary>
        /// Runs BEFORE the original Initialize. When a local video is blocked and a
        /// scaled preview frame is available, that frame is used as the texture and
        /// the video path is cleared, so there is never a full-size frame to see.
        /// Everything here is best-effort: on any failure the texture and path are
        /// left untouched.
        /// </summary>
        private static void BeforePosterRendererInitialize(object __instance, ref Texture2D texture, ref string videoPath)
        {
            // Anything that is not a Component is left to the original method unchanged.
            if (!(__instance is Component component))
            {
                return;
            }

            // Null and empty paths both count as no video.
            if (string.IsNullOrEmpty(videoPath))
            {
                // Back to a still or a URL: whatever the answer was before is stale.
                PosterContent.SetLocalVideoOff(component.gameObject, false);
                return;
            }

            try
            {
                // Counts as local only when the video is blocked and a preview frame exists. A
                // block with no frame leaves the texture and path as they are.
                bool localVideo = PosterContent.TryBlockVideo(component.gameObject, videoPath, out Texture2D previewFrame) && previewFrame != null;
                PosterContent.SetLocalVideoOff(component.gameObject, localVideo);
                if (localVideo)
                {
                    // These are ref parameters, so the original Initialize receives the frame and
                    // the null path.
                    texture = previewFrame;

                    // CustomPosters will not attempt to play a missing local file.
                    videoPath = null;
                }
            }
            catch (Exception ex)
            {
                Plugin.LogWarning($"Could not check a video against Max Video Poster Resolution: {ex.Message}");
            }
        }

        private static void AfterPosterRendererInitialize(object __instance, Texture2D texture, string videoPath, Material materialTemplate)
        {
            if (__instance == null)
            {
                return;
            }

            Component componentInstance = __instance as Component;
            if (componentInstance == null)
            {
                return;
            }

            GameObject poster = componentInstance.gameObject;
            if (poster == null)
            {
                return;
            }

            // Only posters already registered by AfterApplyPosterTransform are handled; an index
            // of -1 is ignored.
            int index = PosterFeature.GetPosterIndex(poster);
            if (index < 0 || index >= 4)
            {
                return;
            }

            PosterEffects.ApplyToPoster(poster);

            PosterBody.Ensure(poster);

            // MP4 playback is only reached when CustomPosters received a videoPath.
            // CustomPosters does not expose the source aspect directly, but
            // PosterRenderer stores the VideoPlayer instance and that player will
            // know the file's dimensions once it is ready.
            if (string.IsNullOrEmpty(videoPath) || !string.Equals(Path.GetExtension(videoPath), ".mp4", StringComparison.OrdinalIgnoreCase))
            {
                if (texture == null)
                {
                    Plugin.LogWarning($"CustomPosters initialized Poster {index + 1} without a texture. Cannot determine source dimensions.");
                    return;
                }

                // The placeholder goes up before the real content and reports its
                // own size: letting it through would cache that square and the
                // poster would come out square.
                if (texture.name == "MovePosters.ProgressPlaceholder")
                {
                    return;
                }

                PosterFeature.SetSourceDimensions(poster, texture.width, texture.height);
                return;
            }

            // The stare audio and the dimension hook are attached only to .mp4 posters.
            PosterStareAudio.Attach(poster, index);
            AttachVideoDimensionHook(poster, __instance);
        }

        /// <summary>
        /// Subscribe to the poster's VideoPlayer so the aspect-preserving scale
        /// factor can be recomputed once the MP4's real dimensions are known.
        /// </summary>
        private static void AttachVideoDimensionHook(GameObject poster, object posterRenderer)
        {
            if (_customPosterRendererType == null || _videoPlayerField == null)
            {
                return;
            }

            if (!(_videoPlayerField.GetValue(posterRenderer) is VideoPlayer videoPlayer))
            {
                return;
            }

            VideoPlayer.EventHandler onPrepared = player =>
            {
                if (player == null)
                {
                    return;
                }

                uint sourceWidth = player.width;
                uint sourceHeight = player.height;
                // A player that has not been prepared reports zero; the real size arrives with a
                // later prepareCompleted.
                if (sourceWidth == 0 || sourceHeight == 0)
                {
                    return;
                }

                // uint values above int.MaxValue would turn negative when cast, so they are
                // capped. For example, 3000000000 becomes 2147483647.
                PosterFeature.SetSourceDimensions(
                    poster,
                    sourceWidth > int.MaxValue ? int.MaxValue : (int)sourceWidth,
                    sourceHeight > int.MaxValue ? int.MaxValue : (int)sourceHeight
                );
            };

            // prepareCompleted is the earliest event guaranteed to carry true
            // dimensions.
            videoPlayer.prepareCompleted += onPrepared;

            // A player that is already prepared will not raise the event again.
            if (videoPlayer.isPrepared)
            {
                onPrepared(videoPlayer);
            }
        }
    }
}
