using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BiasedFeatures.SimpleScanNodes
{
    /// <summary>
    /// Chooses at most one unscanned scrap node near the player and draws a faded circle for it on
    /// the HUD. All state is static, so there is only ever one marker.
    /// </summary>
    internal static class AutoScrapNodes
    {
        // Item ScanNode markers only.
        private const int ScanNodeLayerMask = 1 << 22;

        // PlayerControllerB.scanNodeType: 0 none, 1 standard, 2 scrap, 3 hostile, 4 special.
        private const int ScrapNodeType = 2;

        // Sight check: anything on these layers between the camera and the node hides the
        // marker; triggers are ignored.
        private const int LineOfSightMask = (1 << 8) | (1 << 27);

        // The game's own scan-circle texture; looked up once and cached.
        private const string CircleTextureName = "scanCircle2";

        // One small screen-space circle.
        private const float MarkerSize = 18f;

        // When the marker has to be pinned to the edge of the screen it is kept this far inside it,
        // as a fraction of the screen's width and height.
        private const float EdgeMarginX = 0.01f;
        /// <summary>
        /// With MarkerSize these keep the pinned circle from being clipped at the screen edge.
        /// </summary>
        private const float EdgeMarginY = 0.02f;
        private const float MaxOpacity = 1f;

        // The part of the range, at its far end, over which the marker fades out.
        private const float RangeFadeFraction = 0.3f;
        /// <summary>
        /// How long after a scan ping the marker keeps being chosen and shown.
        /// </summary>
        private const float ScanShowSeconds = 6f;

        // How long the marker takes to fade in when a scan starts and out when it ends.
        private const float ScanFadeSeconds = 0.15f;

        private static readonly Color MarkerColor = new(0.235f, 1f, 0.353f);
        /// <summary>
        /// Holds up to 128 hits for OverlapSphereNonAlloc; anything past 128 nodes in range is left
        /// out.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[128];

        // When the player last pinged a scan.
        private static float _lastScanTime = float.NegativeInfinity;

        // The scrap node the marker is on, if any.
        private static ScanNodeProperties? _current;

        /// <summary>
        /// Made once by GetMarker and reused; Hide only switches it off.
        /// </summary>
        private static Image? _marker;

        // How far the marker has faded in with the scan, from 0 to 1.
        private static float _scanFade;

        // The sprite used by the marker; loaded from the game's HUD or resources when first needed.
        private static Sprite? _circle;

        // When the sprite may next be looked for, so a game build without it is asked about once
        // every few seconds and not on every update.
        private static float _nextSpriteSearch;
        /// <summary>
        /// Keeps the missing-texture warning to a single log line per session.
        /// </summary>
        private static bool _warnedMissingSprite;

        // Private HUDManager fields, read by reflection.
        internal static readonly AccessTools.FieldRef<HUDManager, float> PlayerPingingScan =
            AccessTools.FieldRefAccess<HUDManager, float>("playerPingingScan");

        /// <summary>
        /// Keys are the HUD's scan elements and values are the nodes they show; a node found among
        /// the values is already drawn by the game.
        /// </summary>
        internal static readonly AccessTools.FieldRef<HUDManager, Dictionary<RectTransform, ScanNodeProperties>>
            ScanNodes = AccessTools.FieldRefAccess<HUDManager, Dictionary<RectTransform, ScanNodeProperties>>("scanNodes");

        // True for a few seconds after a scan.
        private static bool Scanning => Time.unscaledTime - _lastScanTime < ScanShowSeconds;

        /// <summary>
        /// A destroyed node compares equal to null under Unity's equality, so it counts as not
        /// scrap.
        /// </summary>
        public static bool IsScrap(ScanNodeProperties? node) => node != null && node.nodeType == ScrapNodeType;

        internal static void OnScan(HUDManager hud)
        {
            // The game's ping timer is still above 0 only when a ping actually went through, so
            // blocked presses are ignored.
            if (PlayerPingingScan(hud) <= 0f)
            {
                return;
            }

            _lastScanTime = Time.unscaledTime;

            // The marker is chosen right away, without waiting for the next AssignNewNodes pass.
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            if (player != null)
            {
                Select(hud, player);
            }
        }

        /// <summary>
        /// Runs after the game assigns its scan nodes, so the check against ScanNodes sees this
        /// cycle's choices.
        /// </summary>
        internal static void Collect(HUDManager hud, PlayerControllerB player)
        {
            if (Scanning)
            {
                // Select keeps a node that is still valid, so the marker does not jump between
                // scrap while the scan is active.
                Select(hud, player);
                return;
            }

            _current = null;
        }

        // Keeps the current node while it is still valid, otherwise picks the first valid one in range.
        private static void Select(HUDManager hud, PlayerControllerB player)
        {
            float range = BiasedFeatures.Settings.AutoScrapNodeRange.Value;
            if (range <= 0f)
            {
                _current = null;
                return;
            }

            if (IsValid(_current, hud, player, range))
            {
                return;
            }

            _current = null;

            // Triggers are included because scan nodes are trigger colliders. Nodes come in
            // physics order, not nearest first.
            int count = Physics.OverlapSphereNonAlloc(player.transform.position, range, Buffer, ScanNodeLayerMask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                ScanNodeProperties node = Buffer[i].GetComponent<ScanNodeProperties>();
                if (IsValid(node, hud, player, range))
                {
                    _current = node;
                    return;
                }
            }
        }

        // Scrap within range that the game's scan is not already showing, with nothing solid in between.
        private static bool IsValid(ScanNodeProperties? node, HUDManager hud, PlayerControllerB player, float range)
        {
            // The null check comes first; after it, node! is known to be non-null.
            if (!IsScrap(node) || node!.transform == null)
            {
                return false;
            }

            Vector3 position = node.transform.position;
            if (Vector3.Distance(player.transform.position, position) > range || ScanNodes(hud).ContainsValue(node))
            {
                return false;
            }

            // The line starts at the camera, not the feet, so sight is judged from the player's
            // eyes.
            return !Physics.Linecast(player.gameplayCamera.transform.position, position, LineOfSightMask,
                QueryTriggerInteraction.Ignore);
        }

        internal static void Refresh(HUDManager hud, PlayerControllerB player)
        {
            // Moves 1/0.15 of the way per second, so a full fade-in or fade-out takes 0.15 s of
            // unscaled time.
            _scanFade = Mathf.MoveTowards(_scanFade, Scanning ? 1f : 0f, Time.unscaledDeltaTime / ScanFadeSeconds);

            ScanNodeProperties? node = _current;
            float range = BiasedFeatures.Settings.AutoScrapNodeRange.Value;
            // TryGetCircle runs last, so the sprite is only looked for while a marker would be
            // shown.
            if (node == null || range <= 0f || _scanFade <= 0f || !TryGetCircle(hud))
            {
                Hide();
                return;
            }

            // The game's scan now shows this node itself.
            if (ScanNodes(hud).ContainsValue(node))
            {
                _current = null;
                Hide();
                return;
            }

            float distance = Vector3.Distance(player.transform.position, node.transform.position);
            // Full strength up to 70% of the range, then a straight fade. Example: range 8 with
            // scrap at 6.8 m gives (8-6.8)/2.4 = 0.5.
            float rangeFade = Mathf.Clamp01((range - distance) / (range * RangeFadeFraction));
            float opacity = MaxOpacity * rangeFade * _scanFade;
            if (opacity <= 0f)
            {
                Hide();
                return;
            }

            Image marker = GetMarker(hud);
            Color color = MarkerColor;
            color.a = opacity;
            marker.color = color;
            marker.transform.position =
                ScreenPosition(hud, MarkerViewport(player.gameplayCamera, node.transform.position));
            if (!marker.gameObject.activeSelf)
            {
                marker.gameObject.SetActive(true);
            }
        }

        private static void Hide()
        {
            if (_marker != null && _marker.gameObject.activeSelf)
            {
                _marker.gameObject.SetActive(false);
            }
        }

        internal static void HideAll()
        {
            _current = null;
            _lastScanTime = float.NegativeInfinity;
            _scanFade = 0f;
            Hide();
        }

        // The node's viewport position, pinned to the edge of the screen on the node's side when it is
        // off screen or behind the camera.
        private static Vector3 MarkerViewport(Camera camera, Vector3 position)
        {
            // A negative z means the point is behind the camera.
            Vector3 viewport = camera.WorldToViewportPoint(position);
            float x = viewport.x - 0.5f;
            float y = viewport.y - 0.5f;
            if (viewport.z <= 0f)
            {
                // Behind the camera the projection comes out mirrored, so x and y are flipped to
                // pin the marker on the side the node is really on.
                x = -x;
                y = -y;
            }

            float maxX = 0.5f - EdgeMarginX;
            float maxY = 0.5f - EdgeMarginY;
            float absX = Mathf.Abs(x);
            float absY = Mathf.Abs(y);
            if (viewport.z > 0f && absX <= maxX && absY <= maxY)
            {
                return new Vector3(x + 0.5f, y + 0.5f, 0f);
            }

            // Straight behind: pin it to the bottom edge.
            if (absX < 0.0001f && absY < 0.0001f)
            {
                y = -1f;
            }

            // Scales the offset until it touches the nearest margin. Example: x=1, y=0.2 gives
            // scale min(0.49, 2.4) = 0.49, which puts it at (0.99, 0.598).
            float scale = Mathf.Min(maxX / Mathf.Max(Mathf.Abs(x), 0.0001f), maxY / Mathf.Max(Mathf.Abs(y), 0.0001f));
            return new Vector3(x * scale + 0.5f, y * scale + 0.5f, 0f);
        }

        private static Vector3 ScreenPosition(HUDManager hud, Vector3 viewport)
        {
            hud.playerScreenRectTransform.GetWorldCorners(hud.playerScreenCorners);
            Vector3[] corners = hud.playerScreenCorners;
            // Corners from GetWorldCorners run bottom-left, top-left, top-right, bottom-right; a
            // flipped camera swaps left and right.
            if (!IngamePlayerSettings.Instance.flipCamera)
            {
                return Vector3.Lerp(Vector3.Lerp(corners[0], corners[3], viewport.x),
                    Vector3.Lerp(corners[1], corners[2], viewport.x), viewport.y);
            }

            return Vector3.Lerp(Vector3.Lerp(corners[3], corners[0], viewport.x),
                Vector3.Lerp(corners[2], corners[1], viewport.x), viewport.y);
        }

        private static Image GetMarker(HUDManager hud)
        {
            if (_marker != null)
            {
                return _marker;
            }

            // Parented next to the game's scan elements, so it draws on the same canvas layer,
            // with the player screen as a fallback.
            Transform parent = hud.scanElements.Length != 0 ? hud.scanElements[0].parent : hud.playerScreenRectTransform;
            var markerObject = new GameObject("BiasedFeatures_ScanCircle",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            markerObject.transform.SetParent(parent, false);

            var rect = (RectTransform)markerObject.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(MarkerSize, MarkerSize);

            _marker = markerObject.GetComponent<Image>();
            _marker.sprite = _circle;
            _marker.color = MarkerColor;
            // The marker never catches clicks or pointer hits.
            _marker.raycastTarget = false;
            markerObject.SetActive(false);
            return _marker;
        }

        private static bool TryGetCircle(HUDManager hud)
        {
            if (_circle != null)
            {
                return true;
            }

            if (Time.unscaledTime < _nextSpriteSearch)
            {
                return false;
            }

            // After a failed search the next one waits 5 s, and the same limit applies to the
            // resource scan below.
            _nextSpriteSearch = Time.unscaledTime + 5f;

            foreach (RectTransform element in hud.scanElements)
            {
                foreach (Image image in element.GetComponentsInChildren<Image>(true))
                {
                    Sprite sprite = image.sprite;
                    if (sprite != null && sprite.texture != null && sprite.texture.name == CircleTextureName)
                    {
                        SetCircle(sprite);
                        return true;
                    }
                }
            }

            // This scan over all loaded textures is costly and only runs when no HUD image carries
            // the texture.
            foreach (Texture2D texture in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                if (texture.name != CircleTextureName)
                {
                    continue;
                }

                // Built from the whole texture with its pivot in the centre, at 100 pixels per
                // unit.
                SetCircle(Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f));
                return true;
            }

            if (!_warnedMissingSprite)
            {
                _warnedMissingSprite = true;
                BiasedFeatures.Logger.LogWarning(
                    $"Simple Scan Nodes: texture '{CircleTextureName}' was not found; no marker is shown.");
            }

            return false;
        }

        private static void SetCircle(Sprite sprite)
        {
            _circle = sprite;
            if (_marker != null)
            {
                _marker.sprite = sprite;
            }
        }
    }
}
