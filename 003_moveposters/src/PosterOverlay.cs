/*
 * Draws a sharpened copy of each of four posters over the HUD's player screen image while the
 * local player holds the screen centre on one and stands still. Every Tick runs
 * UpdatePlayerMovement first and then UpdateSlot for each slot. UpdateSlot calls TryBuild, which
 * checks the poster, clips its quad against the camera, tests it for occlusion, finds where the
 * crosshair falls and projects a grid of screen points. TryBuild hands its results back through
 * shared static fields, which UpdateSlot reads right away. The highest stare then drives the
 * audio, the HUD fade, the controls and the fullscreen view.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace moveposters
{
    /// <summary>
    /// Besides the per-slot state, the statics hold scratch results from the last TryBuild, TryClip
    /// and IsBlocked call, so the order of those calls matters.
    /// </summary>
    internal static class PosterOverlay
    {
        private const int PosterCount = 4;
        private const int GridSegments = 12;
        private const float FadeSeconds = 0.15f;
        /// <summary>
        /// Clipping plane distance in metres in front of the camera. Quad parts nearer than this
        /// are cut away, and probe points nearer than this are skipped.
        /// </summary>
        internal const float MinViewDepth = 0.12f;
        /// <summary>
        /// Probe targets sit this far off the paper on the facing side, so each ray stops just
        /// short of the poster surface.
        /// </summary>
        private const float SurfaceOffset = 0.03f;

        // Aiming at and holding still on a poster greatly sharpens it: two and a half seconds to
        // reach the full, sharpest detail, then a quicker drain when you look away.
        private const float StareTotalSeconds = 2.5f;
        /// <summary>
        /// Player movement beyond 3 cm from the last anchor counts as moving and resets the look
        /// timer.
        /// </summary>
        private const float MoveTolerance = 0.03f;
        /// <summary>
        /// Stare climbs at 1/0.8 per second and drains at 1/0.35 per second, so a full stare
        /// vanishes in 0.35 s.
        /// </summary>
        private const float StareFadeInSeconds = 0.8f;
        private const float StareFadeOutSeconds = 0.35f;

        // How long a poster must be watched, standing still, before it starts to sharpen.
        private const float StareSeconds = 1.7f;

        // Rays are cast from the camera toward each of these points across the poster; anything
        // other than the poster itself or the local player in between blocks the overlay.
        private static readonly float[] ProbeU = { 0.1f, 0.3f, 0.5f, 0.7f, 0.9f };
        /// <summary>
        /// Five columns by three rows gives 15 occlusion rays per quad on each frame.
        /// </summary>
        private static readonly float[] ProbeV = { 0.15f, 0.5f, 0.85f };

        /// <summary>
        /// One slot per poster index, created once and reused for the lifetime of the program.
        /// </summary>
        private static readonly Slot[] Slots = CreateSlots();

        private static GameObject _driver;
        /// <summary>
        /// Set by TryBuild and read by UpdateSlot straight after, for the same slot.
        /// </summary>
        private static bool _lookedAt;
        private static string _reason = "ok";

        private static bool _hasStrip;
        private static PosterStrip _strip;
        private static bool _hasPlayerAnchor;
        private static Vector3 _playerAnchor;
        /// <summary>
        /// Number of valid vertices in ClipOut from the latest TryClip. ClipOnScreen reads both.
        /// </summary>
        private static int _clipCount;
        private static string _blockedBy = "";
        /// <summary>
        /// Starts as true, so nothing counts as still until one frame has set an anchor.
        /// </summary>
        private static bool _playerMoved = true;

        /// <summary>
        /// RaycastNonAlloc fills at most these 16 entries per ray, so only that many hits are
        /// examined.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[16];
        /// <summary>
        /// Clipping a four-corner square against one plane yields at most five vertices, which fits
        /// in eight.
        /// </summary>
        private static readonly Vector2[] ClipIn = new Vector2[8];
        private static readonly Vector2[] ClipOut = new Vector2[8];

        private static bool _loggedFailure;

        private static Slot[] CreateSlots()
        {
            Slot[] slots = new Slot[PosterCount];
            for (int index = 0; index < PosterCount; index++)
            {
                slots[index] = new Slot();
            }

            return slots;
        }

        /// <summary>
        /// Switches the feature on or off. When on, the driver object is created; when off, all
        /// overlay state is torn down.
        /// </summary>
        internal static void Refresh()
        {
            if (PosterEffects.FullResolutionStare)
            {
                EnsureDriver();
                return;
            }

            Teardown();
        }

        /// <summary>
        /// Creates the hidden driver object only once. DontDestroyOnLoad keeps it through scene
        /// loads until Teardown destroys it.
        /// </summary>
        private static void EnsureDriver()
        {
            if (_driver != null)
            {
                return;
            }

            _driver = new GameObject("MovePosters_OverlayDriver");
            _driver.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_driver);
            _driver.AddComponent<PosterOverlayDriver>();
        }

        /// <summary>
        /// Teardown can be repeated safely, because everything it destroys is set to null. Tick
        /// calls it on every frame while the feature is off. It also turns off smooth sampling,
        /// clears the stare audio and restores the HUD fade.
        /// </summary>
        private static void Teardown()
        {
            if (_driver != null)
            {
                Object.Destroy(_driver);
            }

            _driver = null;
            foreach (Slot slot in Slots)
            {
                if (slot.Object != null)
                {
                    Object.Destroy(slot.Object);
                }

                slot.Object = null;
                slot.Graphic = null;
                slot.Fade = 0f;
                slot.Stare = 0f;
                slot.LookSeconds = 0f;
                slot.HasStrip = false;
                ReleaseSampling(slot);
            }

            PosterStareAudio.ClearStare();
            _hasPlayerAnchor = false;
            _playerMoved = true;
            PosterControls.Shutdown();
            PosterHudFade.Restore();
        }

        /// <summary>
        /// The whole frame is wrapped in a try block. An exception skips the rest of that frame,
        /// clears the stare audio and is logged only once.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (!PosterEffects.FullResolutionStare)
                {
                    Teardown();
                    return;
                }

                HUDManager hud = HUDManager.Instance;
                RawImage screen = hud != null ? hud.playerScreenTexture : null;
                StartOfRound round = StartOfRound.Instance;
                Camera camera = round != null ? round.activeCamera : null;
                bool active = screen != null && camera != null && camera.enabled
                    && (ShipBuildModeManager.Instance == null || !ShipBuildModeManager.Instance.InBuildMode);
                PlayerControllerB player = GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController : null;
                bool playerAlive = player != null && !player.isPlayerDead;
                // This must run before the slot loop, because UpdateSlot reads _playerMoved when
                // it adds look time.
                UpdatePlayerMovement(player, active && playerAlive);
                // The mask is only built when active, since the slots only raycast in that case.
                int mask = active ? OcclusionMask(round) : 0;
                for (int index = 0; index < PosterCount; index++)
                {
                    if (active && playerAlive)
                    {
                        UpdateSlot(index, screen, camera, mask);
                    }
                    else
                    {
                        Hide(Slots[index]);
                    }
                }

                // Every slot's stare is pushed to the audio, including the zeros set by Hide.
                for (int index = 0; index < PosterCount; index++)
                {
                    PosterStareAudio.SetStare(index, Slots[index].Stare);
                }

                // The HUD fade follows the strongest stare among all slots, and stays at 0 when
                // inactive or dead.
                float staring = 0f;
                if (active && playerAlive)
                {
                    for (int index = 0; index < PosterCount; index++)
                    {
                        staring = Mathf.Max(staring, Slots[index].Stare);
                    }
                }

                PosterHudFade.Apply(screen, player, staring);
                // When no overlay can be shown, the controls get a null screen.
                PosterControls.Tick(active && playerAlive ? screen : null, player);
                PosterFullscreen.Tick(player);
            }
            catch (System.Exception ex)
            {
                // The per-slot state is left as it was, and the next Tick starts again from it.
                PosterStareAudio.ClearStare();
                LogFailureOnce(ex);
            }
        }

        /// <summary>
        /// The anchor only moves when the player strays past the tolerance. For example, at 1 cm
        /// per frame, the frames at 1, 2 and 3 cm count as still, because the test is strictly
        /// greater than 3 cm. The fourth frame counts as moved and becomes the new anchor.
        /// </summary>
        private static void UpdatePlayerMovement(PlayerControllerB player, bool allowed)
        {
            if (player == null || !allowed)
            {
                _hasPlayerAnchor = false;
                _playerMoved = true;
                return;
            }

            Vector3 current = player.transform.position;
            if (!_hasPlayerAnchor || (current - _playerAnchor).sqrMagnitude > MoveTolerance * MoveTolerance)
            {
                _hasPlayerAnchor = true;
                _playerAnchor = current;
                _playerMoved = true;
                return;
            }

            _playerMoved = false;
        }

        /// <summary>
        /// Returns the slot with a rail strip and the highest stare above zero. The test is
        /// strictly greater, so on a tie the lower index wins. The index is -1 when none qualifies.
        /// </summary>
        internal static bool TryGetStaredPoster(out int index, out PosterStrip strip, out float stare)
        {
            index = -1;
            strip = default;
            stare = 0f;
            for (int candidate = 0; candidate < PosterCount; candidate++)
            {
                Slot slot = Slots[candidate];
                if (slot.HasStrip && slot.Stare > stare)
                {
                    index = candidate;
                    strip = slot.Strip;
                    stare = slot.Stare;
                }
            }

            return index >= 0;
        }

        /// <summary>
        /// Stare and look time drop to zero at once, while the visible object only counts down
        /// through FadeOut.
        /// </summary>
        private static void Hide(Slot slot)
        {
            slot.HasStrip = false;
            slot.Stare = 0f;
            slot.LookSeconds = 0f;
            ReleaseSampling(slot);
            FadeOut(slot);
        }

        /// <summary>
        /// Turns off smooth sampling on the texture this slot switched it on for, then forgets that
        /// texture.
        /// </summary>
        private static void ReleaseSampling(Slot slot)
        {
            if (slot.SmoothTexture != null)
            {
                PosterEffects.SetSmoothSampling(slot.SmoothTexture, false);
            }

            slot.SmoothTexture = null;
        }

        /// <summary>
        /// Adds the Player layer to the round's mask so other players can block. IsBlocked exempts
        /// the local player separately. If no layer is named "Player", the base mask is used
        /// unchanged.
        /// </summary>
        private static int OcclusionMask(StartOfRound round)
        {
            int mask = round.collidersAndRoomMaskAndDefault;
            int playerLayer = LayerMask.NameToLayer("Player");
            if (playerLayer >= 0)
            {
                mask |= 1 << playerLayer;
            }

            return mask;
        }

        /// <summary>
        /// Uses unscaled time, so the time scale does not change it. The object is deactivated once
        /// Fade falls to 0.001 or below, about 0.15 s after full.
        /// </summary>
        private static void FadeOut(Slot slot)
        {
            slot.Fade = Mathf.MoveTowards(slot.Fade, 0f, Time.unscaledDeltaTime / FadeSeconds);
            if (slot.Fade <= 0.001f && slot.Object != null && slot.Object.activeSelf)
            {
                slot.Object.SetActive(false);
            }
        }

        /// <summary>
        /// Accumulates look time while the poster is built, textured, aimed at and the player is
        /// still. After 1.7 s, Stare ramps toward 1; otherwise it drains toward 0. The overlay is
        /// drawn with alpha Stare times Fade.
        /// </summary>
        private static void UpdateSlot(int index, RawImage screen, Camera camera, int mask)
        {
            Slot slot = Slots[index];
            // The failure reason, _lookedAt, _hasStrip and _strip are all read from the statics
            // this call has just set.
            bool built = TryBuild(index, screen, camera, mask, out Vector2[] positions, out Vector2[] uvs,
                out int columns, out int rows, out Texture texture);
            slot.Reason = built ? "ok" : _reason;
            if (built)
            {
                slot.EndLogged = false;
            }
            else if (slot.Stare > 0.5f && !slot.EndLogged && _reason != "off screen")
            {
                // The log says once why a poster stopped collecting sharpness while watching it.
                slot.EndLogged = true;
                Plugin.Logger.LogInfo("[Poster controls] The stare on poster " + (index + 1) + " ended: "
                    + slot.Reason);
            }

            // Strip is only meaningful while HasStrip is true. When the build fails, it may hold
            // an earlier result.
            slot.HasStrip = built && _hasStrip;
            slot.Strip = _strip;
            if (built && texture != null && _lookedAt && !_playerMoved)
            {
                slot.LookSeconds += Time.unscaledDeltaTime;
            }
            else
            {
                slot.LookSeconds = 0f;
            }

            // For example, with look time at 1.7 s, Stare rises from 0 at 1/0.8 per second and
            // reaches 1 at 2.5 s of looking. Losing the aim restarts the 1.7 s wait.
            bool sharpening = slot.LookSeconds >= StareSeconds;
            slot.Stare = Mathf.MoveTowards(slot.Stare, sharpening ? 1f : 0f,
                Time.unscaledDeltaTime / (sharpening ? StareFadeInSeconds : StareFadeOutSeconds));

            // Below the threshold nothing is drawn, so sampling is released and the object fades
            // out.
            if (!built || texture == null || slot.Stare <= 0.001f)
            {
                ReleaseSampling(slot);
                FadeOut(slot);
                return;
            }

            // Only the texture currently drawn keeps smooth sampling. A texture change releases
            // the previous one first.
            if (slot.SmoothTexture != texture)
            {
                ReleaseSampling(slot);
                PosterEffects.SetSmoothSampling(texture, true);
                slot.SmoothTexture = texture;
            }

            EnsureSlotObject(slot, index, screen);
            slot.Fade = Mathf.MoveTowards(slot.Fade, 1f, Time.unscaledDeltaTime / FadeSeconds);
            if (!slot.Object.activeSelf)
            {
                slot.Object.SetActive(true);
            }

            // For example, Stare 0.5 with Fade 1 draws the poster at half opacity.
            slot.Graphic.SetData(positions, uvs, columns, rows, texture, slot.Stare * slot.Fade);
        }

        /// <summary>
        /// Builds the overlay lazily as a child of the screen image. It is stretched to fill the
        /// image, drawn last so it sits on top, and set to ignore UI raycasts. Fade restarts at 0
        /// so a new object fades in.
        /// </summary>
        private static void EnsureSlotObject(Slot slot, int index, RawImage screen)
        {
            if (slot.Object != null && slot.Graphic != null)
            {
                return;
            }

            GameObject obj = new GameObject("MovePosters_Overlay_" + (index + 1), typeof(RectTransform),
                typeof(CanvasRenderer), typeof(PosterOverlayGraphic));
            RectTransform rect = (RectTransform)obj.transform;
            rect.SetParent(screen.rectTransform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.SetAsLastSibling();

            PosterOverlayGraphic graphic = obj.GetComponent<PosterOverlayGraphic>();
            graphic.raycastTarget = false;
            slot.Object = obj;
            slot.Graphic = graphic;
            slot.Fade = 0f;
        }

        /// <summary>
        /// Runs the checks in order and stops at the first failure, storing its text in _reason.
        /// Each call resets _reason, _lookedAt and _hasStrip first. On success it leaves the grid
        /// positions, UVs and texture for UpdateSlot.
        /// </summary>
        private static bool TryBuild(int index, RawImage screen, Camera camera, int mask, out Vector2[] positions,
            out Vector2[] uvs, out int columns, out int rows, out Texture texture)
        {
            positions = new Vector2[0];
            uvs = new Vector2[0];
            columns = 0;
            rows = 0;
            texture = null;
            _reason = "ok";
            _lookedAt = false;
            _hasStrip = false;

            GameObject poster = PosterFeature.GetPoster(index);
            if (poster == null || PosterStorage.IsStoredPoster(poster))
            {
                _reason = "no poster / stored";
                return false;
            }

            MeshFilter filter = poster.GetComponent<MeshFilter>();
            MeshRenderer renderer = poster.GetComponent<MeshRenderer>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            Material material = renderer != null ? renderer.sharedMaterial : null;
            if (mesh == null || material == null || !renderer.enabled)
            {
                _reason = "no mesh/material, or renderer disabled";
                return false;
            }

            // Full detail comes from the original graphic when one is held.
            texture = PosterStandinOverlay.TryGetTexture(poster, out Texture held)
                ? held : material.GetTexture("_BaseColorMap");
            if (texture == null)
            {
                _reason = "no texture";
                return false;
            }

            Vector3 toCamera = camera.transform.position - poster.transform.position;
            if (Vector3.Dot(toCamera, PosterBody.FrontDirection(poster)) <= 0f)
            {
                _reason = "camera is behind the poster";
                return false;
            }

            // One quad is drawn, covering the paper rectangle.
            if (!TryGetQuad(poster.transform, mesh.bounds, camera.transform.position,
                out Vector3 origin, out Vector3 uEdge, out Vector3 vEdge, out Vector3 facing))
            {
                _reason = "edge-on or degenerate quad";
                return false;
            }

            // TryClip fills ClipOut, and the rest of the build uses the result.
            if (!TryClip(camera, origin, uEdge, vEdge, out Clip clip))
            {
                _reason = "behind the camera";
                return false;
            }

            // This must directly follow TryClip on the paper quad. TryBuildStrip calls TryClip
            // again and overwrites ClipOut and _clipCount.
            if (!ClipOnScreen(camera, origin, uEdge, vEdge))
            {
                _reason = "off screen";
                return false;
            }

            if (IsBlocked(camera, origin, uEdge, vEdge, facing, poster, PosterFeature.GetShell(index), mask))
            {
                _reason = "blocked by " + _blockedBy;
                return false;
            }

            // The strip is optional, and missing it does not fail the build.
            _hasStrip = TryBuildStrip(poster, camera, mask, PosterFeature.GetShell(index), out _strip);

            // The crosshair counts as on the poster if it hits the paper quad or the rail strip.
            _lookedAt = AimInside(camera, origin, uEdge, vEdge)
                || (_hasStrip && AimInside(camera, _strip.Origin, _strip.U, _strip.V));

            BuildGrid(screen, camera, origin, uEdge, vEdge, clip, out positions, out uvs, out columns, out rows);
            return true;
        }

        /// <summary>
        /// Builds a camera-facing quad from the poster's rail quad. It is kept only if part of it
        /// is in front of the near limit and none of its probes is blocked. Near-zero edges are
        /// rejected.
        /// </summary>
        private static bool TryBuildStrip(GameObject poster, Camera camera, int mask, GameObject shell,
            out PosterStrip strip)
        {
            strip = default;
            if (!PosterBody.TryGetRailQuad(poster, out Vector3 origin, out Vector3 first, out Vector3 second))
            {
                return false;
            }

            if (first.sqrMagnitude < 1e-8f || second.sqrMagnitude < 1e-8f)
            {
                return false;
            }

            PosterOverlayMath.BuildQuad(origin, first, second, camera.transform.position, Vector3.up,
                out Vector3 quadOrigin, out Vector3 uEdge, out Vector3 vEdge, out Vector3 facing);
            if (!TryClip(camera, quadOrigin, uEdge, vEdge, out Clip _)
                || IsBlocked(camera, quadOrigin, uEdge, vEdge, facing, poster, shell, mask))
            {
                return false;
            }

            strip = new PosterStrip
            {
                Origin = quadOrigin,
                U = uEdge,
                V = vEdge,
                Camera = camera,
            };
            return true;
        }

        /// <summary>
        /// Casts the ray through the viewport centre onto the quad's plane, then solves for the hit
        /// point's position in the quad's own u and v coordinates.
        /// </summary>
        private static bool AimInside(Camera camera, Vector3 origin, Vector3 uEdge, Vector3 vEdge)
        {
            Vector3 normal = Vector3.Cross(uEdge, vEdge);
            if (normal.sqrMagnitude < 1e-12f)
            {
                return false;
            }

            Plane plane = new Plane(normal.normalized, origin);
            Ray ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (!plane.Raycast(ray, out float distance) || distance <= 0f)
            {
                return false;
            }

            Vector3 delta = ray.GetPoint(distance) - origin;
            float uu = Vector3.Dot(uEdge, uEdge);
            float vv = Vector3.Dot(vEdge, vEdge);
            float uv = Vector3.Dot(uEdge, vEdge);
            float du = Vector3.Dot(delta, uEdge);
            float dv = Vector3.Dot(delta, vEdge);
            float det = uu * vv - uv * uv;
            if (Mathf.Abs(det) < 1e-12f)
            {
                return false;
            }

            // Cramer's rule on the 2x2 Gram system, which also works for non-perpendicular edges.
            // For example, with uEdge (2,0,0), vEdge (0,1,0) and a hit at origin + (1,0.5,0): uu
            // 4, vv 1, uv 0, du 2, dv 0.5 and det 4, which gives u 0.5 and v 0.5, inside the quad.
            float u = (du * vv - dv * uv) / det;
            float v = (dv * uu - du * uv) / det;
            return u >= 0f && u <= 1f && v >= 0f && v <= 1f;
        }

        // A poster is a flat, so the two larger axes of its mesh bounds span the paper.
        private static bool TryGetQuad(Transform poster, Bounds bounds, Vector3 cameraPosition,
            out Vector3 origin, out Vector3 uEdge, out Vector3 vEdge, out Vector3 facing)
        {
            origin = Vector3.zero;
            uEdge = Vector3.zero;
            vEdge = Vector3.zero;
            facing = Vector3.zero;

            Vector3 size = bounds.size;
            // The two axes other than the thin one: thin 0 gives 1 and 2, thin 1 gives 0 and 2,
            // and thin 2 gives 0 and 1.
            int thin = PosterOverlayMath.ThinAxis(size);
            int flatA = thin == 0 ? 1 : 0;
            int flatB = thin == 2 ? 1 : 2;

            Vector3 point = poster.TransformPoint(bounds.center);
            // TransformVector applies the poster's rotation and scale, so the edges are full
            // world-space sizes.
            Vector3 du = poster.TransformVector(Axis(flatA) * size[flatA]);
            Vector3 dv = poster.TransformVector(Axis(flatB) * size[flatB]);
            if (du.sqrMagnitude < 1e-8f || dv.sqrMagnitude < 1e-8f)
            {
                return false;
            }

            Vector3 normal = Vector3.Cross(du, dv);
            if (normal.sqrMagnitude < 1e-12f)
            {
                return false;
            }

            // A poster seen edge-on covers almost nothing, and its mapping stops being
            // trustworthy as the projection goes near zero.
            Vector3 toCamera = (cameraPosition - point).normalized;
            // A cosine under 0.05 means the camera is more than about 87 degrees from the paper's
            // normal.
            if (Mathf.Abs(Vector3.Dot(toCamera, normal.normalized)) < 0.05f)
            {
                return false;
            }

            PosterOverlayMath.BuildQuad(point, du, dv, cameraPosition, Vector3.up,
                out origin, out uEdge, out vEdge, out facing);
            return true;
        }

        /// <summary>
        /// Maps 0, 1 and any other index to right, up and forward, matching the x, y and z order of
        /// Vector3 indexing.
        /// </summary>
        private static Vector3 Axis(int index)
        {
            if (index == 1)
            {
                return Vector3.up;
            }

            return index == 0 ? Vector3.right : Vector3.forward;
        }

        /// <summary>
        /// Depth above the near limit as a linear function of quad coordinates: D0 at (0,0), plus
        /// Du per unit of u, plus Dv per unit of v. VMin and VMax bound the clipped polygon in v.
        /// </summary>
        private struct Clip
        {
            public float D0;
            public float Du;
            public float Dv;
            public float VMin;
            public float VMax;
        }

        /// <summary>
        /// Depth is a dot product with the camera's forward vector, so it is linear in u and v.
        /// </summary>
        private static float DepthAt(Clip clip, Vector2 uv)
        {
            return clip.D0 + clip.Du * uv.x + clip.Dv * uv.y;
        }

        // Nothing visible lies behind the camera, so the part of the quad that does is cut away
        // before anything is drawn. Depth is even along a straight edge, so clipping once per row
        // gives the visible outline directly.
        private static bool TryClip(Camera camera, Vector3 origin, Vector3 uEdge, Vector3 vEdge, out Clip clip)
        {
            Vector3 forward = camera.transform.forward;
            clip = new Clip
            {
                D0 = Vector3.Dot(forward, origin - camera.transform.position) - MinViewDepth,
                Du = Vector3.Dot(forward, uEdge),
                Dv = Vector3.Dot(forward, vEdge),
                VMin = float.MaxValue,
                VMax = float.MinValue,
            };

            ClipIn[0] = new Vector2(0f, 0f);
            ClipIn[1] = new Vector2(1f, 0f);
            ClipIn[2] = new Vector2(1f, 1f);
            ClipIn[3] = new Vector2(0f, 1f);
            int count = 0;
            // Sutherland-Hodgman clipping of the unit square against depth 0. For example, with D0
            // -0.5, Du 1 and Dv 0, the corners have depths -0.5, 0.5, 0.5 and -0.5. The output is
            // (0.5,0), (1,0), (1,1) and (0.5,1), with VMin 0 and VMax 1.
            for (int index = 0; index < 4; index++)
            {
                Vector2 current = ClipIn[index];
                Vector2 next = ClipIn[(index + 1) % 4];
                float dCurrent = DepthAt(clip, current);
                float dNext = DepthAt(clip, next);
                if (dCurrent >= 0f)
                {
                    ClipOut[count++] = current;
                }

                if ((dCurrent >= 0f) != (dNext >= 0f))
                {
                    // dCurrent/(dCurrent-dNext) is the fraction along the edge where depth is
                    // zero. For depths -0.5 and 0.5 that fraction is 0.5.
                    ClipOut[count++] = Vector2.Lerp(current, next, dCurrent / (dCurrent - dNext));
                }
            }

            _clipCount = count;
            for (int index = 0; index < count; index++)
            {
                clip.VMin = Mathf.Min(clip.VMin, ClipOut[index].y);
                clip.VMax = Mathf.Max(clip.VMax, ClipOut[index].y);
            }

            // Fewer than three vertices, or a sliver under 0.0001 in v, means nothing usable is
            // visible.
            return count >= 3 && clip.VMax - clip.VMin > 0.0001f;
        }

        /// <summary>
        /// Projects only the clipped vertices, which all lie in front of the near limit, so the
        /// viewport points are valid. It then tests whether their bounding box overlaps the 0 to 1
        /// viewport square.
        /// </summary>
        private static bool ClipOnScreen(Camera camera, Vector3 origin, Vector3 uEdge, Vector3 vEdge)
        {
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int index = 0; index < _clipCount; index++)
            {
                Vector3 point = camera.WorldToViewportPoint(origin + uEdge * ClipOut[index].x
                    + vEdge * ClipOut[index].y);
                minX = Mathf.Min(minX, point.x);
                maxX = Mathf.Max(maxX, point.x);
                minY = Mathf.Min(minY, point.y);
                maxY = Mathf.Max(maxY, point.y);
            }

            return maxX > 0f && minX < 1f && maxY > 0f && minY < 1f;
        }

        /// <summary>
        /// Returns the visible u span of the row at v. For example, with D0 -0.5, Du 1 and Dv 0,
        /// depth at u=0 is -0.5 and the crossing is 0.5, so the span is 0.5 to 1. With Du negative,
        /// the span runs from 0 to the crossing.
        /// </summary>
        private static void RowRange(Clip clip, float v, out float u0, out float u1)
        {
            u0 = 0f;
            u1 = 1f;
            float d0 = clip.D0 + clip.Dv * v;
            // A row with no depth change along u is either fully visible or fully hidden. A hidden
            // row collapses to zero width at u=1.
            if (Mathf.Abs(clip.Du) < 1e-6f)
            {
                if (d0 < 0f)
                {
                    u0 = u1 = 1f;
                }

                return;
            }

            float crossing = Mathf.Clamp01(-d0 / clip.Du);
            if (clip.Du > 0f)
            {
                u0 = crossing;
            }
            else
            {
                u1 = crossing;
            }

            if (u0 > u1)
            {
                u0 = u1 = (u0 + u1) * 0.5f;
            }
        }

        /// <summary>
        /// Casts one ray from the eye to each probe point. Any hit outside the poster, its shell
        /// and the local player blocks the quad, and it is described in _blockedBy for the failure
        /// reason. Hit order does not matter, since any such hit blocks.
        /// </summary>
        private static bool IsBlocked(Camera camera, Vector3 origin, Vector3 uEdge, Vector3 vEdge,
            Vector3 facing, GameObject poster, GameObject shell, int mask)
        {
            Vector3 eye = camera.transform.position;
            for (int row = 0; row < ProbeV.Length; row++)
            {
                for (int column = 0; column < ProbeU.Length; column++)
                {
                    Vector3 target = origin + uEdge * ProbeU[column] + vEdge * ProbeV[row]
                        + facing * SurfaceOffset;
                    Vector3 ray = target - eye;
                    float distance = ray.magnitude;
                    // Probes almost at the eye, or in front of the near limit, are skipped rather
                    // than counted as blocked.
                    if (distance < 0.001f
                        || Vector3.Dot(camera.transform.forward, ray) < MinViewDepth)
                    {
                        continue;
                    }

                    // The ray length stops at the probe, so only things between the eye and the
                    // paper are hit. Trigger colliders are ignored.
                    int hits = Physics.RaycastNonAlloc(eye, ray / distance, HitBuffer, distance, mask,
                        QueryTriggerInteraction.Ignore);
                    for (int hit = 0; hit < hits; hit++)
                    {
                        Collider hitCollider = HitBuffer[hit].collider;
                        if (!IsOwn(hitCollider, poster, shell) && !IsLocalPlayer(hitCollider))
                        {
                            _blockedBy = "'" + hitCollider.name + "' (layer "
                                + LayerMask.LayerToName(hitCollider.gameObject.layer) + ", "
                                + string.Format("{0:0.00} m, probe u={1} v={2})",
                                    HitBuffer[hit].distance, ProbeU[column], ProbeV[row]);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Your own colliders live under your character, so they are exempt from blocking.
        // Other players' colliders are under their own character and still count as blockers.
        private static bool IsLocalPlayer(Collider collider)
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB player = networkManager != null ? networkManager.localPlayerController : null;
            return player != null && collider.transform.IsChildOf(player.transform);
        }

        /// <summary>
        /// A collider belongs to the poster if it sits under the poster or under its shell. The
        /// shell may be null.
        /// </summary>
        private static bool IsOwn(Collider collider, GameObject poster, GameObject shell)
        {
            return collider.transform.IsChildOf(poster.transform)
                || (shell != null && collider.transform.IsChildOf(shell.transform));
        }

        /// <summary>
        /// Per-poster state that lasts across frames. Reason holds the latest failure text, or
        /// "ok".
        /// </summary>
        private sealed class Slot
        {
            public GameObject Object;
            public PosterOverlayGraphic Graphic;
            public float Fade;
            public float Stare;
            public float LookSeconds;
            /// <summary>
            /// The texture whose smooth sampling this slot switched on, so the same texture can be
            /// switched off later.
            /// </summary>
            public Texture SmoothTexture;
            public PosterStrip Strip;
            public bool HasStrip;
            public bool EndLogged;
            public string Reason = "";
        }

        /// <summary>
        /// Builds a square grid in row-major order, at index row times columns plus column. Rows
        /// span the clipped v range, and each row spans its own visible u range, so the grid covers
        /// only the part in front of the near limit.
        /// </summary>
        private static void BuildGrid(RawImage screen, Camera camera, Vector3 origin, Vector3 uEdge,
            Vector3 vEdge, Clip clip, out Vector2[] positions, out Vector2[] uvs, out int columns, out int rows)
        {
            Rect pixels = screen.rectTransform.rect;
            float[] values = PosterOverlayMath.GridValues(GridSegments);

            columns = values.Length;
            rows = values.Length;
            positions = new Vector2[columns * rows];
            uvs = new Vector2[columns * rows];

            for (int row = 0; row < rows; row++)
            {
                // Spreading rows from VMin to VMax, rather than 0 to 1, keeps every row inside the
                // clipped outline.
                float v = Mathf.Lerp(clip.VMin, clip.VMax, values[row]);
                RowRange(clip, v, out float u0, out float u1);
                for (int column = 0; column < columns; column++)
                {
                    float u = Mathf.Lerp(u0, u1, values[column]);
                    Vector3 world = origin + uEdge * u + vEdge * v;
                    Vector3 view = camera.WorldToViewportPoint(world);
                    int index = row * columns + column;
                    // Viewport 0 to 1 is scaled into the screen image's local rect, which matches
                    // the stretched overlay.
                    positions[index] = new Vector2(pixels.xMin + pixels.width * view.x,
                        pixels.yMin + pixels.height * view.y);
                    PosterOverlayMath.MapUv(0, u, v, out float su, out float sv);
                    uvs[index] = new Vector2(su, sv);
                }
            }
        }

        /// <summary>
        /// Logs the first failure's message only. The flag is never reset here, so later failures
        /// stay silent.
        /// </summary>
        private static void LogFailureOnce(System.Exception ex)
        {
            if (_loggedFailure)
            {
                return;
            }

            _loggedFailure = true;
            Plugin.Logger.LogWarning("[Poster effects] The overlay failed and was skipped: " + ex.Message);
        }
    }
}
