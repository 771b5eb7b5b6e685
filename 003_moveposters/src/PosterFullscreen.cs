/*
 * Shows one poster's picture full-screen and closes it again when the player does anything but
 * look. Enter checks the poster, picks its picture through TryGetPicture, records the time,
 * position and health at opening and then builds the canvas, whose presence is what Active
 * reports. Each later call to Tick runs ExitReason against those recorded values and calls Exit on
 * the first reason found. If opening enlarged a video's render target, Exit asks PosterEffects to
 * size that target back down for the wall.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Video;

namespace moveposters
{
    /// <summary>
    /// Shows a poster's picture over the whole screen on a black background.
    /// Anything other than looking at it (moving, looking around, a menu, damage and so on) closes it again.
    /// </summary>
    internal static class PosterFullscreen
    {
        private static GameObject _root;
        /// <summary>
        /// Index of the poster being shown, or -1 while closed.
        /// </summary>
        private static int _index = -1;

        // Looking and walking only count once it has been open this long.
        private const float GraceSeconds = 0.30f;
        /// <summary>
        /// Both limits are compared with the squared length of the input vector, so 0.30 is checked
        /// as 0.09 and 0.10 as 0.01.
        /// </summary>
        private const float LookExit = 0.30f;
        private const float MoveExit = 0.10f;
        // How far the player may drift from where it was opened.
        private const float PositionExit = 0.15f;

        /// <summary>
        /// Unscaled time keeps the grace period running even while the game's time scale is slowed
        /// or zero.
        /// </summary>
        private static float _enteredAt;
        private static Vector3 _entryPosition;
        /// <summary>
        /// Any health below this value closes the view, so healing while it is open never closes
        /// it.
        /// </summary>
        private static int _entryHealth;
        /// <summary>
        /// Set only when TryGetPicture resized a video target. Exit uses it to have PosterEffects
        /// recompute the wall-sized resolution.
        /// </summary>
        private static VideoPlayer _enlargedVideo;

        internal static bool Active => _root != null;

        internal static void Enter(int index, PlayerControllerB player)
        {
            // Only one view can be open at a time, so a second Enter is ignored until Exit runs.
            if (Active || player == null) return;

            var poster = PosterFeature.GetPoster(index);
            if (poster == null || PosterStorage.IsStoredPoster(poster)) return;

            Texture texture;
            float aspect;
            if (!TryGetPicture(index, poster, out texture, out aspect) || texture == null) return;

            // State is recorded only after a picture was found, so a failed Enter leaves nothing
            // half set.
            _index = index;
            _enteredAt = Time.unscaledTime;
            _entryPosition = player.transform.position;
            _entryHealth = player.health;
            Build(texture, aspect);
        }

        internal static void Exit(string reason)
        {
            if (_root == null) return;
            // Destroy removes the canvas and its children only at the end of the frame. Clearing
            // _root straight away makes Active false at once.
            UnityEngine.Object.Destroy(_root);
            _root = null;

            // This needs the old _index, so the reset comes after it.
            if (_enlargedVideo != null && _index >= 0)
                PosterEffects.UpdateVideoResolution(_index);
            _enlargedVideo = null;
            _index = -1;
        }

        /// <summary>
        /// The picture drawn on the poster and its aspect ratio: the stand-in texture if there is one, else the video's target, else the material's base colour map.
        /// </summary>
        private static bool TryGetPicture(int index, GameObject poster, out Texture texture, out float aspect)
        {
            texture = null;
            aspect = 1f;

            Texture standin;
            if (PosterStandinOverlay.TryGetTexture(poster, out standin) && standin != null && standin.height > 0)
            {
                texture = standin;
                aspect = (float)standin.width / standin.height;
                return true;
            }

            var video = poster.GetComponent<VideoPlayer>();
            if (video != null && video.targetTexture != null)
            {
                var target = video.targetTexture;

                // The target may have been sized down for the wall. Enlarge it to the
                // video's own size, within the cap, while it fills the screen.

                GameObject source;
                int naturalW, naturalH;
                if (PosterFeature.TryGetPosterForPreview(index, out source, out naturalW, out naturalH))
                {
                    // Passing the natural size divided by 1000 as the physical size makes the
                    // wanted size equal the natural size, so only the cap can shrink it. For
                    // example, a 3840x2160 video with a 1080 cap gives fit 1080/2160 = 0.5, which
                    // is 1920x1080.
                    var (width, height) = PosterEffects.TargetVideoSize(naturalW, naturalH, naturalW / 1000f, naturalH / 1000f, PosterEffects.MaxVideoResolution);

                    if (width > 0 && height > 0 && (target.width != width || target.height != height))
                    {
                        // The texture is released before its size changes and then created again.
                        // The target is assigned again so the player writes into the recreated
                        // texture.
                        target.Release();
                        target.width = width;
                        target.height = height;
                        target.Create();

                        video.targetTexture = target;
                        _enlargedVideo = video;
                    }
                }

                texture = target;
                // The aspect is read after any resize, and 1 is used if the height is zero.
                aspect = target.height > 0 ? (float)target.width / target.height : 1f;
                return true;
            }

            var renderer = poster.GetComponent<MeshRenderer>();
            var material = renderer != null ? renderer.sharedMaterial : null;
            texture = material != null ? material.GetTexture("_BaseColorMap") : null;
            // A missing texture or a zero height means there is no picture to show, so the view
            // does not open.
            if (texture == null || texture.height <= 0) return false;
            aspect = (float)texture.width / texture.height;
            return true;
        }

        private static void Build(Texture texture, float aspect)
        {
            _root = new GameObject("MovePosters_Fullscreen", typeof(RectTransform), typeof(Canvas));
            UnityEngine.Object.DontDestroyOnLoad(_root);
            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this canvas above the game's other screen-space
            // canvases.
            canvas.sortingOrder = 32000;

            // The black image fills the screen and covers the bars that the aspect fit leaves
            // around the picture.
            var background = new GameObject("Black", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image));
            Stretch((RectTransform)background.transform, _root.transform);
            var image = background.GetComponent<UnityEngine.UI.Image>();
            image.color = Color.black;
            // Neither image takes raycasts, so UI input behind them is not blocked.
            image.raycastTarget = false;

            var picture = new GameObject("Picture", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.RawImage), typeof(UnityEngine.UI.AspectRatioFitter));
            Stretch((RectTransform)picture.transform, _root.transform);

            var raw = picture.GetComponent<UnityEngine.UI.RawImage>();
            raw.texture = texture;
            raw.raycastTarget = false;

            var fit = picture.GetComponent<UnityEngine.UI.AspectRatioFitter>();
            // FitInParent makes the picture as large as it can be inside the screen while keeping
            // the given aspect.
            fit.aspectMode = UnityEngine.UI.AspectRatioFitter.AspectMode.FitInParent;
            fit.aspectRatio = aspect;
        }

        private static void Stretch(RectTransform rect, Transform parent)
        {
            // Anchoring to the corners with zero offsets makes the child fill its parent.
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>Closes it when something other than looking happens.</summary>
        internal static void Tick(PlayerControllerB player)
        {
            if (_root == null) return;

            // Any exception thrown while checking closes the view instead of being thrown again on
            // every call.
            try
            {
                var reason = player == null ? "no player" : ExitReason(player);
                if (reason != null) Exit(reason);
            }
            catch (Exception)
            {
                Exit("error");
            }
        }

        private static string ExitReason(PlayerControllerB player)
        {
            // These checks, the missing-poster check and the drift check apply even during the
            // grace period. Only the look, walk, jump and crouch inputs wait for it.
            if (player.isPlayerDead) return "died";
            if (player.health < _entryHealth) return "took damage";
            if (player.inSpecialMenu) return "menu or terminal";
            if (player.isTypingChat) return "typing in chat";
            if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return "game menu";
            if (ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode) return "build mode";

            var poster = PosterFeature.GetPoster(_index);
            if (poster == null || PosterStorage.IsStoredPoster(poster)) return "poster gone";

            // The drift is measured from the opening position as a squared distance, so 0.15
            // becomes 0.0225.
            if ((player.transform.position - _entryPosition).sqrMagnitude > PositionExit * PositionExit)
                return "moved";

            if (Time.unscaledTime - _enteredAt < GraceSeconds) return null;

            if (player.playerActions.Movement.Look.ReadValue<Vector2>().sqrMagnitude > LookExit * LookExit)
                return "looked around";

            // FindAction with false returns null for an unknown action name, and that case is
            // treated as no movement.
            var move = UnityEngine.InputSystem.InputSystem.actions != null ? UnityEngine.InputSystem.InputSystem.actions.FindAction("Move", false) : null;
            if (move != null && move.ReadValue<Vector2>().sqrMagnitude > MoveExit * MoveExit)
                return "walked";
            if (IsHeld("Jump") || IsHeld("Crouch")) return "jumped or crouched";

            return null;
        }

        private static bool IsHeld(string actionName)
        {
            var action = UnityEngine.InputSystem.InputSystem.actions != null ? UnityEngine.InputSystem.InputSystem.actions.FindAction(actionName, false) : null;
            return action != null && action.IsPressed();
        }
    }
}
