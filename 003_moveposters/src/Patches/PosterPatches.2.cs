/*
 * Hooks StartOfRound so that the four poster unlockables are set up before the game's
 * LoadUnlockables body runs. Only on the host, it also writes saved poster transforms into those
 * unlockables. On each Start it looks up CustomPosters types by name and installs runtime
 * postfixes. ApplyPosterTransform feeds posters into PosterFeature and creates the shells once
 * four are known. PosterRenderer.Initialize supplies each poster's source image or video size.
 * Content-sync patches are installed whenever the PosterManager type exists. A static flag stops
 * the runtime patching once any postfix has been installed.
 */
using System;
using System.IO;
using System.Reflection;

using HarmonyLib;

using Unity.Netcode;

using UnityEngine;
using UnityEngine.Video;

namespace moveposters.Patches
{
    [HarmonyPatch(typeof(StartOfRound))]
    internal static class PosterPatches
    {
        /// <summary>
        /// Set from patchedAny, so if neither postfix could be installed the whole lookup is tried
        /// again on the next Start.
        /// </summary>
        private static bool _customPostersPatched;

        /// <summary>
        /// Kept once the Initialize postfix is installed. AttachVideoDimensionHook does nothing
        /// unless both this and the field below are set.
        /// </summary>
        private static Type _customPosterRendererType;
        /// <summary>
        /// Reflection handle to PosterRenderer's private _videoPlayer field, read from each
        /// renderer instance. It is null when the field is not found, which turns off video sizes.
        /// </summary>
        private static FieldInfo _videoPlayerField;

        [HarmonyPrefix]
        [HarmonyPatch(
            "LoadUnlockables")]
        private static void BeforeLoadUnlockables(
            StartOfRound __instance)
        {
            // Runs as a prefix, so the poster entries exist in the unlockables list before the
            // original LoadUnlockables body executes.
            InitializePosterUnlockables(
                __instance);

            // A missing NetworkManager counts as not being the host, so no save data is read in
            // that case.
            bool isHost =
                NetworkManager.Singleton != null &&
                NetworkManager.Singleton.IsServer;

            if (isHost)
            {
                LoadSavedPosterTransforms(
                    __instance);
            }
            else
            {
                Plugin.LogInfo(
                    "Skipping poster save-data restoration: " +
                    "not the host. Authoritative transforms " +
                    "come from the network instead.");
            }
        }

        private static void InitializePosterUnlockables(
            StartOfRound round)
        {
            if (round == null)
            {
                Plugin.LogError(
                    "Cannot initialize poster unlockables: " +
                    "StartOfRound is null.");

                return;
            }

            if (round.unlockablesList == null)
            {
                Plugin.LogWarning(
                    "UnlockablesList is null. Cannot initialize " +
                    "poster unlockables.");

                return;
            }

            // Reached only after both null checks pass. If either check fails, the posters are not
            // cleared and no IDs are built.
            PosterFeature.ClearPosters();

            // Poster slots are indexes 0 to 3. This count must match LoadSavedPosterTransforms and
            // the literal 4 used in the CustomPosters postfixes.
            const int posterCount = 4;

            PosterUnlockables.Initialize(
                round,
                posterCount);
        }

        /// <summary>
        /// Looks up each slot's unlockable ID and, when the save file marks that slot as moved,
        /// copies the saved position and rotation into the unlockable and flags it as moved. Slots
        /// without saved data keep whatever the unlockable already held.
        /// </summary>
        private static void LoadSavedPosterTransforms(
            StartOfRound round)
        {
            if (round == null ||
                round.unlockablesList == null)
            {
                return;
            }

            const int posterCount = 4;

            for (int i = 0; i < posterCount; i++)
            {
                int unlockableId =
                    PosterUnlockables.GetId(i);

                // GetId returns -1 when the IDs are not initialized or the slot is unknown, so
                // this check also skips that case.
                if (unlockableId < 0 ||
                    unlockableId >=
                    round.unlockablesList.unlockables.Count)
                {
                    continue;
                }

                UnlockableItem unlockable =
                    round.unlockablesList.unlockables[
                        unlockableId];

                // The save key uses the slot index, not the unlockable ID. For example, i = 0
                // reads the MovePosters_Poster1_* keys even if that slot's unlockable ID changes
                // between sessions.
                if (PosterSaveData.LoadPoster(
                        i,
                        out Vector3 position,
                        out Vector3 rotation))
                {
                    unlockable.hasBeenMoved =
                        true;

                    unlockable.placedPosition =
                        position;

                    unlockable.placedRotation =
                        rotation;

                    Plugin.LogInfo(
                        $"Injected saved transform into " +
                        $"Poster {i + 1}: " +
                        $"position={position}, " +
                        $"rotation={rotation}");
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("Start")]
        private static void OnRoundStart(
            StartOfRound __instance)
        {
            // Tried on every Start until one postfix has been installed.
            TryPatchCustomPosters();
        }

        private static void TryPatchCustomPosters()
        {
            if (_customPostersPatched)
            {
                return;
            }

            // Resolved by full name at run time. Either type may be missing independently, and
            // each patch below is installed only if its own type and method are found.
            Type posterManagerType =
                AccessTools.TypeByName(
                    "CustomPosters.PosterManager");

            Type customPosterRendererType =
                AccessTools.TypeByName(
                    "CustomPosters.PosterRenderer");

            if (posterManagerType == null &&
                customPosterRendererType == null)
            {
                Plugin.LogDebug(
                    "CustomPosters not detected. " +
                    "Skipping CustomPosters integration.");

                return;
            }

            bool patchedAny = false;

            // Each integration is independent: a missing ApplyPosterTransform only logs a warning
            // and does not stop the renderer patch below.
            if (posterManagerType != null)
            {
                MethodInfo applyMethod =
                    AccessTools.Method(
                        posterManagerType,
                        "ApplyPosterTransform");

                if (applyMethod != null)
                {
                    HarmonyMethod postfix =
                        new HarmonyMethod(
                            typeof(PosterPatches),
                            nameof(
                                AfterApplyPosterTransform));

                    Plugin.Harmony.Patch(
                        applyMethod,
                        postfix: postfix);

                    Plugin.LogInfo(
                        "CustomPosters ApplyPosterTransform " +
                        "integration enabled.");

                    patchedAny = true;
                }
                else
                {
                    Plugin.LogWarning(
                        "CustomPosters detected, but " +
                        "ApplyPosterTransform was not found.");
                }
            }

            if (customPosterRendererType != null)
            {
                MethodInfo initializeMethod =
                    AccessTools.Method(
                        customPosterRendererType,
                        "Initialize");

                if (initializeMethod != null)
                {
                    HarmonyMethod postfix =
                        new HarmonyMethod(
                            typeof(PosterPatches),
                            nameof(
                                AfterPosterRendererInitialize));

                    Plugin.Harmony.Patch(
                        initializeMethod,
                        postfix: postfix);

                    _customPosterRendererType =
                        customPosterRendererType;

                    _videoPlayerField =
                        AccessTools.Field(
                            customPosterRendererType,
                            "_videoPlayer");

                    if (_videoPlayerField == null)
                    {
                        Plugin.LogWarning(
                            "CustomPosters PosterRenderer was found, " +
                            "but its _videoPlayer field could not be " +
                            "located. MP4 dimensions will not be available.");
                    }

                    Plugin.LogInfo(
                        "CustomPosters PosterRenderer content " +
                        "integration enabled.");

                    patchedAny = true;
                }
                else
                {
                    Plugin.LogWarning(
                        "CustomPosters detected, but " +
                        "PosterRenderer.Initialize was not found.");
                }
            }

            // Depends only on the PosterManager type. The renderer type passed along may be null.
            if (posterManagerType != null)
            {
                PatchContentSync(
                    posterManagerType,
                    customPosterRendererType);
            }

            // If nothing was patched, the flag stays false and the next Start repeats the lookup.
            _customPostersPatched = patchedAny;

            if (patchedAny)
            {
                Plugin.LogInfo(
                    "CustomPosters detected. Poster dimension " +
                    "integration enabled.");
            }
        }

        /// <summary>
        /// Installs the content-sync patches for PosterContent.
        /// Failures while patching are caught and logged rather than thrown,
        /// so the rest of the mod keeps working if CustomPosters' methods
        /// differ from what is expected here.
        /// </summary>
        private static void PatchContentSync(
            Type posterManagerType,
            Type posterRendererType)
        {
            // Called outside the try block, so an exception from PosterContent.Initialize goes to
            // the caller instead of being logged here.
            PosterContent.Initialize(
                posterManagerType,
                posterRendererType);

            try
            {
                MethodInfo assignTarget =
                    AccessTools.Method(
                        posterManagerType,
                        "TryAssignPosterContent");

                if (assignTarget == null)
                {
                    Plugin.LogWarning(
                        "CustomPosters.PosterManager." +
                        "TryAssignPosterContent was not found. Host " +
                        "poster content transfer is disabled.");

                    return;
                }

                // The prefix and postfix wrap the same TryAssignPosterContent call. If this method
                // is missing, the gather patch below is not attempted either.
                Plugin.Harmony.Patch(
                    assignTarget,
                    prefix: new HarmonyMethod(
                        typeof(PosterContent),
                        nameof(PosterContent.BeforeAssign)),
                    postfix: new HarmonyMethod(
                        typeof(PosterContent),
                        nameof(PosterContent.AfterAssign)));

                MethodInfo gatherTarget =
                    AccessTools.Method(
                        posterManagerType,
                        "GatherValidFilesForPack");

                // Optional: without it, the assign patches stay installed and only the reuse of
                // local pack files is lost.
                if (gatherTarget != null)
                {
                    Plugin.Harmony.Patch(
                        gatherTarget,
                        postfix: new HarmonyMethod(
                            typeof(PosterContent),
                            nameof(PosterContent.AfterGather)));
                }
                else
                {
                    Plugin.LogWarning(
                        "CustomPosters.PosterManager." +
                        "GatherValidFilesForPack was not found; your " +
                        "own pack files will not be reused for host " +
                        "content.");
                }

                Plugin.LogInfo(
                    "CustomPosters content-sync integration enabled.");
            }
            catch (Exception e)
            {
                Plugin.LogError(
                    $"Could not install poster content-sync patches: " +
                    $"{e.Message}. The rest of MovePosters is unaffected.");
            }
        }

        /// <summary>
        /// Harmony binds this argument by matching the patched method's parameter named poster.
        /// </summary>
        private static void AfterApplyPosterTransform(
            GameObject poster)
        {
            if (poster == null)
            {
                return;
            }

            PosterFeature.RegisterPoster(poster);

            // Shells are created only at the moment the count is exactly 4, so later registrations
            // do not call CreateShells again.
            if (PosterFeature.AllPosters.Count == 4)
            {
                PosterFeature.CreateShells();
            }
        }

        /// <summary>
        /// __instance is typed as object because the renderer type is resolved only at run time.
        /// The other arguments are bound by the patched method's parameter names.
        /// </summary>
        private static void AfterPosterRendererInitialize(
            object __instance,
            Texture2D texture,
            string videoPath,
            Material materialTemplate)
        {
            if (__instance == null)
            {
                return;
            }

            Component component =
                __instance as Component;

            if (component == null)
            {
                return;
            }

            GameObject poster =
                component.gameObject;

            if (poster == null)
            {
                return;
            }

            int posterIndex =
                PosterFeature.GetPosterIndex(poster);

            // Only posters registered in one of the four slots get source dimensions. A negative
            // index means the poster is unknown.
            if (posterIndex < 0 || posterIndex >= 4)
            {
                return;
            }

            // Counts as video only for a non-empty path ending in .mp4 in any letter case.
            // "clip.MP4" goes to the video hook, while "clip.webm" or a null path uses the
            // texture.
            bool isVideo =
                !string.IsNullOrEmpty(videoPath) &&
                string.Equals(
                    Path.GetExtension(videoPath),
                    ".mp4",
                    StringComparison.OrdinalIgnoreCase);

            if (!isVideo)
            {
                if (texture == null)
                {
                    Plugin.LogWarning(
                        $"CustomPosters initialized Poster " +
                        $"{posterIndex + 1} without a texture. " +
                        $"Cannot determine source dimensions.");

                    return;
                }

                // For still images, the source size is the texture's pixel width and height.
                PosterFeature.SetSourceDimensions(
                    poster,
                    texture.width,
                    texture.height);

                return;
            }

            AttachVideoDimensionHook(
                poster,
                __instance);
        }

        /// <summary>
        /// A video's size is only known once its VideoPlayer has prepared. This method listens for
        /// prepareCompleted and also runs the handler at once if preparation has already finished,
        /// which covers both orders of events.
        /// </summary>
        private static void AttachVideoDimensionHook(
            GameObject poster,
            object posterRenderer)
        {
            if (_customPosterRendererType == null ||
                _videoPlayerField == null)
            {
                return;
            }

            object videoPlayerObject =
                _videoPlayerField.GetValue(posterRenderer);

            VideoPlayer videoPlayer =
                videoPlayerObject as VideoPlayer;

            if (videoPlayer == null)
            {
                Plugin.LogWarning(
                    $"CustomPosters initialized Poster " +
                    $"{poster.name} with a video, but its " +
                    $"VideoPlayer was not available.");

                return;
            }

            VideoPlayer.EventHandler onPrepared =
                (VideoPlayer player) =>
                {
                    if (player == null)
                    {
                        return;
                    }

                    uint width =
                        player.width;

                    uint height =
                        player.height;

                    // Zero width or height means no size is known yet. It is logged and the poster
                    // keeps its previous dimensions.
                    if (width == 0 || height == 0)
                    {
                        Plugin.LogWarning(
                            $"Video dimensions for " +
                            $"{poster.name} are not available " +
                            $"yet.");

                        return;
                    }

                    // The uint values are clamped before the cast to int. 1920 stays 1920, while
                    // anything above 2147483647 becomes int.MaxValue instead of wrapping negative.
                    PosterFeature.SetSourceDimensions(
                        poster,
                        (int)Math.Min(
                            width,
                            (uint)int.MaxValue),
                        (int)Math.Min(
                            height,
                            (uint)int.MaxValue));
                };

            // The handler is not removed here, so it runs again on every later prepareCompleted of
            // this player.
            videoPlayer.prepareCompleted +=
                onPrepared;

            if (videoPlayer.isPrepared)
            {
                onPrepared(videoPlayer);
            }
        }
    }
}
