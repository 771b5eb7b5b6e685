/*
 * Draws and runs a control bar on the poster the player is staring at, in that poster's own plane.
 * Each frame, Tick runs TickInner, which fades the bar out unless a stare is held on a poster.
 * When a stare is held, it lays the controls out in strip units (BuildCells), casts the camera's
 * centre ray onto the strip (TryAim) and hit-tests the result. It then starts, updates or ends a
 * drag and rebuilds every shape through Draw. Draw must set the depth coefficients and the shared
 * _strip/_area/_shapes before any Fill or Poly call, since each polygon is clipped and projected
 * through them. Drag state lasts across frames, and a timeline seek is sent only when the button
 * is released.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Video;

namespace moveposters;

/// <summary>
/// A control bar under the overlay poster while it is being stared at: play/pause for a video,
/// a number-cell timeline (dragging seeks every viewer), a volume slider, and a fullscreen
/// button, all drawn on the asset and usable from any distance.
///
/// The bar's canvas group never blocks raycasts and its graphic is no raycast target, so it
/// does not get in the way of the game's own UI.
/// </summary>
internal static class PosterControls
{
    /// <summary>
    /// Set from PosterControlsPatches.Install; while false, TickInner treats every frame as not
    /// staring, so the bar can only fade out.
    /// </summary>
    internal static bool Available { get; private set; }

    /// <summary>True while a poster control is hovered or dragged.</summary>
    internal static bool BlocksUseItem { get; private set; }

    /// <summary>
    /// Time for a full fade between 0 and 1: MoveTowards steps by dt/0.2, so at 60 fps a full fade
    /// takes about 12 frames.
    /// </summary>
    private const float FadeSeconds = 0.2f;

    /// <summary>How far the stare must have built up before the bar appears.</summary>
    private const float StareNeeded = 0.95f;

    /// <summary>
    /// The layout needs nine control units of width, so BuildCells caps the unit at width / 9.
    /// </summary>
    private const float FitWidthUnits = 9f;

    /// <summary>
    /// Alpha is part of each colour, and Draw scales the whole group alpha on top of it.
    /// </summary>
    private static readonly Color BackColor = new(0f, 0f, 0f, 0.72f);
    private static readonly Color ButtonIdle = new(1f, 1f, 1f, 0.16f);
    private static readonly Color ButtonHover = new(1f, 1f, 1f, 0.45f);
    private static readonly Color TrackColor = new(1f, 1f, 1f, 0.28f);

    private static Ui _ui;
    private static float _barFade;
    /// <summary>
    /// Starts at NeverMoved, so on a fresh stare the bar stays hidden until look input, a hover or
    /// a drag resets it.
    /// </summary>
    private static float _idle = NeverMoved;
    private static bool _loggedFailure;

    /// <summary>Look input below this counts as holding still.</summary>
    private const float LookThreshold = 0.05f;

    /// <summary>
    /// Any value far above HideDelay works here; it marks "no recent movement".
    /// </summary>
    private const float NeverMoved = 1e6f;

    private static Vector2 _lastAim;

    /// <summary>
    /// True whenever the aim is over any part, including ones the player may not use, so the bar
    /// stays awake and item use is held back.
    /// </summary>
    private static bool _hoverBlocks;
    /// <summary>
    /// The part that is highlighted and acted on by a click; for a non-host, Play and Slider are
    /// cleared to None.
    /// </summary>
    private static Part _hover = Part.None;

    private static bool _drag;
    private static Part _dragPart = Part.None;
    /// <summary>
    /// The poster index when the drag began; if the stared index changes, the drag is cancelled
    /// without effect.
    /// </summary>
    private static int _dragIndex = -1;
    /// <summary>
    /// Position along the dragged track, kept in 0..1.
    /// </summary>
    private static float _dragFraction;
    /// <summary>
    /// Cache for TimeText; -1 matches no real second, so the first call always formats.
    /// </summary>
    private static int _currentSecond = -1;
    private static string _currentText = "0:00";

    /// <summary>The mod's own click action, independent of the game's input bindings.</summary>
    private static InputAction _click;

    private static InputAction EnsureClick()
    {
        // Built once and enabled; DisposeClick clears it so the next call builds it again.
        if (_click != null) return _click;
        _click = new InputAction("MovePostersClick", InputActionType.Button,
            PosterControlsSettings.ClickKey);
        _click.Enable();
        return _click;
    }

    private static PosterStripGraphic _shapes;
    /// <summary>
    /// Scratch buffers shared by every shape. Clipping a convex polygon against one plane adds at
    /// most one point, so four input corners give at most five output points.
    /// </summary>
    private static readonly Vector2[] Corners = new Vector2[8];
    private static readonly Vector2[] ClipOut = new Vector2[10];
    private static readonly Vector2[] OnScreen = new Vector2[10];
    /// <summary>
    /// Filled by PrepareDepth for the current strip and camera, and read by DepthAt for every
    /// polygon.
    /// </summary>
    private static float _depth0, _depthX, _depthY;
    /// <summary>
    /// Set by Draw before any shape is emitted; Poly projects through them.
    /// </summary>
    private static PosterStrip _strip;
    private static Rect _area;

    internal static void InstallPatches(Harmony harmony)
    {
        Available = PosterControlsPatches.Install(harmony);
    }

    /// <summary>Leave the fullscreen view, cancel any drag, and delete the asset and the click
    /// action, so both are built again from nothing.</summary>
    internal static void Shutdown()
    {
        // Uses no commit, so shutting down never seeks a video.
        EndDrag(commit: false);
        BlocksUseItem = false;
        _hoverBlocks = false;
        _hover = Part.None;
        _barFade = 0f;
        _idle = NeverMoved;
        if (_ui != null)
        {
            if (_ui.Root != null) UnityEngine.Object.Destroy(_ui.Root);
            _ui = null;
        }
        DisposeClick();
        PosterFullscreen.Exit("controls shut down");
    }

    private static void DisposeClick()
    {
        if (_click == null) return;
        // Failures are ignored so that _click is still cleared below.
        try { _click.Disable(); _click.Dispose(); }
        catch (Exception) { }
        _click = null;
    }

    internal static void Tick(RawImage screen, PlayerControllerB player)
    {
        // On any exception, item use is released and a drag is dropped without seeking. Only the
        // first exception is logged, because _loggedFailure is set here and not cleared in this
        // class.
        try { TickInner(screen, player); }
        catch (Exception e)
        {
            BlocksUseItem = false;
            EndDrag(commit: false);
            if (!_loggedFailure)
            {
                _loggedFailure = true;
                Plugin.Logger.LogWarning($"[Poster controls] A frame was skipped: {e}");
            }
        }
    }

    private static void TickInner(RawImage screen, PlayerControllerB player)
    {
        var fullscreen = PosterFullscreen.Active;
        // While the fullscreen view is active, no bar is shown.
        var allowed = Available && screen != null && player != null && !fullscreen;

        var index = -1;
        var strip = default(PosterStrip);
        var stare = 0f;
        // A stare counts only once it has built up to 0.95 and the strip has a camera and a usable
        // size.
        var staring = allowed
                      && PosterOverlay.TryGetStaredPoster(out index, out strip, out stare)
                      && stare >= StareNeeded
                      && strip.Camera != null
                      && strip.Width > LookThreshold
                      && strip.Height > 0.002f;

        var dt = Time.unscaledDeltaTime;

        if (!staring)
        {
            // Left the poster or its camera. Stop mid-drag as well: the pointer has gone, and a
            // late release must not seek a video that is no longer the one on hand.
            EndDrag(commit: false);
            _hover = Part.None;
            _hoverBlocks = false;
            BlocksUseItem = false;
            _idle = NeverMoved;
            // Keeps fading out while not staring; the root is deactivated only once the alpha is
            // close to zero, so the fade can finish first.
            _barFade = Mathf.MoveTowards(_barFade, 0f, dt / FadeSeconds);
            if (_ui != null && _ui.Root != null)
            {
                _ui.Group.alpha = _barFade;
                if (_barFade <= 0.001f && _ui.Root.activeSelf) _ui.Root.SetActive(false);
            }
            return;
        }

        // EnsureUi rebuilds the asset if the screen image has changed.
        var ui = EnsureUi(screen);
        var click = EnsureClick();
        if (click == null) return;

        var rect = screen.rectTransform.rect;
        var video = PosterStandinOverlay.IsActive(index) ? null : PosterVideoSync.GetVideo(index);
        var isVideo = video != null;
        // Only the host may pause or seek. Volume is a local setting, so it is offered to anyone
        // whenever the poster has audio.
        var canControl = isVideo && PosterNet.IsHost;
        var hasAudio = isVideo && PosterStareAudio.HasAudio(index);

        var cells = BuildCells(strip.Width, strip.Height, isVideo, hasAudio);
        var look = ReadLook(player);

        // Squared magnitude is compared with 0.05², so no square root is needed. Any look
        // movement, drag or hover restarts the idle clock.
        if (look.sqrMagnitude > LookThreshold * LookThreshold || _drag || _hoverBlocks)
            _idle = 0f;
        else
            _idle += dt;
        // The bar stays shown until HideDelay (3 s) passes with no look input, hover or drag.
        var shown = _idle < PosterControlsSettings.HideDelay;

        _barFade = Mathf.MoveTowards(_barFade, shown ? 1f : 0f, dt / FadeSeconds);
        // Hover and clicks register only once the fade passes 0.3, so a bar that is barely visible
        // takes no input.
        var visible = _barFade > 0.3f;

        var aim = default(Vector2);
        var hasAim = visible && TryAim(strip, out aim);
        var part = hasAim ? HitTest(cells, aim, isVideo) : Part.None;

        _hoverBlocks = part != Part.None;
        // A non-host over Play or Slider still blocks item use through _hoverBlocks, but gets no
        // highlight and a click does nothing.
        _hover = (part == Part.Play || part == Part.Slider) && !canControl ? Part.None : part;

        // A new press is ignored while a drag is already running.
        if (visible && click.WasPressedThisFrame() && !_drag)
        {
            switch (_hover)
            {
                case Part.Play:
                    PosterVideoSync.HostTogglePause(index);
                    break;
                case Part.Slider:
                    _drag = true;
                    _dragPart = Part.Slider;
                    _dragIndex = index;
                    // Example: track x = 2 and width = 4, with aim.x = 3, gives fraction 0.25. The
                    // 1e-4 floor avoids division by zero on a collapsed track.
                    _dragFraction = Mathf.Clamp01((aim.x - cells.Track.x) / Mathf.Max(1e-4f, cells.Track.width));
                    break;
                case Part.Volume:
                    _drag = true;
                    _dragPart = Part.Volume;
                    _dragIndex = index;
                    _dragFraction = Mathf.Clamp01((aim.x - cells.VolumeTrack.x)
                                                  / Mathf.Max(1e-4f, cells.VolumeTrack.width));
                    // Volume applies at once on press; the fraction is scaled to a percent, so 0.5
                    // becomes 150.
                    PosterControlsSettings.SetStareVolume(Mathf.RoundToInt(_dragFraction * 300f));
                    break;
                case Part.Fullscreen:
                    PosterFullscreen.Enter(index, player);
                    break;
            }
        }

        if (_drag)
        {
            var slider = _dragPart == Part.Slider;
            var trackForPart = slider ? cells.Track : cells.VolumeTrack;

            // The poster can change under a drag. Let go and apply nothing rather than seek or
            // retune a player other than the one shown.
            var sourceGone = _dragIndex != index
                             || (slider ? !(canControl && video != null) : !cells.ShowVolume);
            if (sourceGone)
            {
                EndDrag(commit: false);
            }
            else
            {
                // If the ray misses the plane this frame, the last fraction is kept.
                if (hasAim)
                    _dragFraction = Mathf.Clamp01((aim.x - trackForPart.x) / Mathf.Max(1e-4f, trackForPart.width));

                if (!slider)
                    PosterControlsSettings.SetStareVolume(
                        Mathf.RoundToInt(_dragFraction * PosterControlsSettings.StareVolumeMax));

                // Releasing the button ends the drag with a commit; for the slider, that is when
                // the seek is sent.
                if (!click.IsPressed()) EndDrag(commit: true);
            }
        }

        // Set after drag handling, so a drag that ended this frame no longer blocks item use.
        BlocksUseItem = _hoverBlocks || _drag;
        Draw(ui, strip, rect, cells, isVideo, canControl, video, index, stare);
    }

    private static void EndDrag(bool commit)
    {
        // Does nothing when no drag is running, so calling it on every frame without a stare is
        // harmless.
        if (!_drag) return;
        _drag = false;
        // Volume was applied during the drag, so there is nothing left to commit.
        if (_dragPart == Part.Volume) return;
        if (!commit) return;
        // The video is fetched again by the stored index. Example: fraction 0.25 of a 120 s video
        // seeks to 30 s.
        var video = PosterVideoSync.GetVideo(_dragIndex);
        if (video != null) PosterVideoSync.HostSeek(_dragIndex, _dragFraction * video.length);
    }

    private static Vector2 ReadLook(PlayerControllerB player)
    {
        return player.playerActions.Movement.Look.ReadValue<Vector2>();
    }

    private static bool TryAim(PosterStrip strip, out Vector2 aim)
    {
        aim = default;
        // A normal of near zero length means U and V are parallel, so the strip spans no plane.
        var normal = Vector3.Cross(strip.U, strip.V);
        if (normal.sqrMagnitude < 1e-12f) return false;
        var plane = new Plane(normal.normalized, strip.Origin);
        // The ray goes through the middle of the viewport, which is where the crosshair is drawn.
        var ray = strip.Camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        // Hits behind the camera, or a ray parallel to the plane, give no aim.
        if (!plane.Raycast(ray, out var distance) || distance <= 0f) return false;
        var rel = ray.GetPoint(distance) - strip.Origin;
        // The hit point is expressed as distances along the U and V directions from Origin, the
        // same frame that HitTest and the cells use.
        aim = new Vector2(Vector3.Dot(rel, strip.U.normalized), Vector3.Dot(rel, strip.V.normalized));
        return true;
    }

    /// <summary>
    /// Strip-local position projected onto the screen.
    /// </summary>
    private static Vector2 Project(PosterStrip strip, Rect area, float x, float y)
    {
        // U spans the strip's Width and V its Height; for example, x = Width / 2 and y = 0 land at
        // Origin + U / 2. The viewport 0..1 result is then scaled into the area rect.
        var world = strip.Origin + strip.U * (x / strip.Width) + strip.V * (y / strip.Height);
        var vp = strip.Camera.WorldToViewportPoint(world);
        return new Vector2(area.xMin + area.width * vp.x, area.yMin + area.height * vp.y);
    }

    /// <summary>
    /// Clipping coefficients for the bar: depth along the camera's forward, as a linear function
    /// of the position on the strip, so one polygon is clipped once rather than cutting each of
    /// its segments again.
    /// </summary>
    private static void PrepareDepth(PosterStrip strip)
    {
        var fwd = strip.Camera.transform.forward;
        // Depth is measured from a plane 0.12 in front of the camera, so geometry closer than that
        // is clipped before projection.
        _depth0 = Vector3.Dot(fwd, strip.Origin - strip.Camera.transform.position) - 0.12f;
        // Because Project is linear in x and y, depth along forward is too, so three numbers
        // describe it for the whole strip.
        _depthX = Vector3.Dot(fwd, strip.U) / strip.Width;
        _depthY = Vector3.Dot(fwd, strip.V) / strip.Height;
    }

    private static float DepthAt(float x, float y) => _depth0 + _depthX * x + _depthY * y;

    private static Cells BuildCells(float width, float height, bool isVideo, bool hasAudio)
    {
        var c = new Cells();

        // Control size follows the strip's height and is capped by its width, so the controls
        // never exceed 9:1 proportions (on a wider strip the extra length reads as padding).
        var unit = Mathf.Min(height, width / FitWidthUnits);
        var pad = unit * 0.16f;
        var s = unit * 0.68f;
        // With unit 1: pad 0.16, button size 0.68, top = (1 − 0.68) / 2 = 0.16, so each button is
        // centred vertically.
        var top = (height - s) * 0.5f;
        var mid = height * 0.5f;
        c.Unit = unit;
        c.Pad = pad;
        c.Bar = new Rect(0f, 0f, width, height);
        c.Fullscreen = new Rect(width - pad - s, top, s, s);
        // For a non-video poster, only the background and the fullscreen button are laid out.
        if (!isVideo) return c;

        c.Play = new Rect(pad, top, s, s);
        var texStart = c.Play.xMax + pad;
        var texEnd = c.Fullscreen.xMin - pad;

        c.ShowVolume = hasAudio;
        // Volume block is placed right-aligned just before the fullscreen button, and the timeline
        // ends to its left. Example with a 9×1 strip: fullscreen at 8.16, texEnd 8.0, block width
        // 0.68 + 0.08 + 2.4 = 3.16, so vLeft = 4.84 and texEnd = 4.68.
        if (hasAudio)
        {
            var gap = unit * 0.08f;
            var trackLen = unit * 2.4f;
            var vTotal = s + gap + trackLen;
            var vLeft = texEnd - vTotal;
            c.VolumeIcon = new Rect(vLeft, top, s, s);
            c.VolumeTrack = new Rect(vLeft + s + gap, mid - unit * 0.07f, trackLen, unit * 0.14f);
            // The hit area reaches half a pad past each end of the track and spans the full bar
            // height.
            c.VolumeHit = new Rect(c.VolumeTrack.x - pad * 0.5f, 0f, trackLen + pad, height);
            texEnd = vLeft - pad;
        }

        // The time cell is sized for a timestamp like "0:00".
        var timeWidth = unit * 1.9f;
        c.Current = new Rect(texStart, top, timeWidth, s);
        texStart = c.Current.xMax + pad;
        // Continuing the 9×1 example: the time cell spans 1.0..2.9, and the track starts at 3.06
        // with length 1.62. The 0.001 floor keeps the track width positive on crowded strips.
        var barLen = Mathf.Max(0.001f, texEnd - texStart);
        c.Track = new Rect(texStart, mid - unit * 0.07f, barLen, unit * 0.14f);

        // The slider reacts over the full height of the bar.
        c.SliderHit = new Rect(texStart, 0f, barLen, height);
        return c;
    }

    private static Part HitTest(Cells c, Vector2 point, bool isVideo)
    {
        // Checked in order and the first match wins, with buttons grown by Pad so they are easier
        // to hit.
        if (Inflate(c.Fullscreen, c.Pad).Contains(point)) return Part.Fullscreen;
        if (!isVideo) return Part.None;
        if (Inflate(c.Play, c.Pad).Contains(point)) return Part.Play;
        if (c.SliderHit.Contains(point)) return Part.Slider;
        if (c.ShowVolume && c.VolumeHit.Contains(point)) return Part.Volume;
        return Part.None;
    }

    private static Rect Inflate(Rect r, float by)
    {
        return new Rect(r.x - by, r.y - by, r.width + by * 2f, r.height + by * 2f);
    }

    private static void Draw(Ui ui, PosterStrip strip, Rect area, Cells c, bool isVideo,
                             bool canControl, VideoPlayer video, int index, float stare)
    {
        // Must run before any shape is added, because Poly clips with these coefficients.
        PrepareDepth(strip);

        // Keep the bar above anything added to the screen after it.
        if (!ui.Root.activeSelf) ui.Root.SetActive(true);
        var rootRect = (RectTransform)ui.Root.transform;
        // Moved only when it is not already last, so the hierarchy is left alone on most frames.
        if (rootRect.GetSiblingIndex() != rootRect.parent.childCount - 1) rootRect.SetAsLastSibling();

        // Alpha follows both the fade and the stare strength.
        ui.Group.alpha = _barFade * stare;
        _shapes = ui.Shapes;
        _strip = strip;
        _area = area;
        _shapes.Clear();

        var on = new Color(1f, 1f, 1f, 0.92f);

        Fill(c.Bar, BackColor);
        Fill(c.Fullscreen, _hover == Part.Fullscreen ? ButtonHover : ButtonIdle);
        IconFullscreen(c.Fullscreen, on);

        if (isVideo && video != null)
        {
            // Play icon and knob are dimmed for players who cannot control playback.
            var role = canControl ? on : new Color(1f, 1f, 1f, 0.35f);
            var duration = video.length;
            // While the slider is dragged, the knob, fill and timestamp follow the drag instead of
            // the video's time.
            var shown = _drag && _dragPart == Part.Slider ? _dragFraction * duration : video.time;
            // A zero or negative length gives fraction 0 rather than a division by zero.
            var frac = duration > 0 ? Mathf.Clamp01((float)(shown / duration)) : 0f;
            var knob = c.Unit * 0.14f;
            var knobH = c.Unit * 0.5f;

            Fill(c.Play, (canControl && _hover == Part.Play) ? ButtonHover : ButtonIdle);
            if (PosterVideoSync.IsPaused(index)) IconPlay(c.Play, role);
            else IconPause(c.Play, role);

            // While the slider is dragged, the timestamp follows the drag.
            DrawTime(c.Current, TimeText(shown, ref _currentSecond, ref _currentText), on);

            Fill(c.Track, TrackColor);
            var tint = PosterBody.CurrentColor();
            tint.a = canControl ? 1f : 0.45f;
            Fill(new Rect(c.Track.x, c.Track.y, c.Track.width * frac, c.Track.height), tint);
            // The knob is centred on the end of the fill.
            Fill(new Rect(c.Track.x + c.Track.width * frac - knob * 0.5f, c.Track.center.y - knobH * 0.5f,
                knob, knobH), role);

            if (c.ShowVolume)
            {
                // Outside a drag, the fill comes from the stored percent; for example, 100 / 300 ≈
                // 0.33.
                var vol = _drag && _dragPart == Part.Volume
                    ? _dragFraction
                    : PosterControlsSettings.StareVolumePercent
                      / (float)PosterControlsSettings.StareVolumeMax;
                vol = Mathf.Clamp01(vol);
                IconSpeaker(c.VolumeIcon, vol, on);
                Fill(c.VolumeTrack, _hover == Part.Volume ? ButtonHover : TrackColor);
                Fill(new Rect(c.VolumeTrack.x, c.VolumeTrack.y,
                    c.VolumeTrack.width * vol, c.VolumeTrack.height), PosterBody.CurrentColor());
                Fill(new Rect(c.VolumeTrack.x + c.VolumeTrack.width * vol - knob * 0.5f,
                    c.VolumeTrack.center.y - knobH * 0.5f, knob, knobH), Color.white);
            }
        }

        // Crosshair last, so it draws over the bar wherever the pointer is aiming.
        AddCrosshair(_shapes, area);
        // Marks the mesh dirty, so the graphic rebuilds from the shapes added this frame.
        _shapes.Commit();
    }

    // --- Flat shapes ---

    private static void Fill(Rect r, Color color)
    {
        // Corners go in order around the rectangle, as the fan triangulation in PosterStripGraphic
        // needs.
        Corners[0] = new Vector2(r.xMin, r.yMin);
        Corners[1] = new Vector2(r.xMax, r.yMin);
        Corners[2] = new Vector2(r.xMax, r.yMax);
        Corners[3] = new Vector2(r.xMin, r.yMax);
        Poly(4, color);
    }

    /// <summary>An axis-aligned rectangle given in strip pixels.</summary>
    private static void Box(float x, float y, float w, float h, Color color)
    {
        Fill(new Rect(x, y, w, h), color);
    }

    private static void Triangle(Vector2 a, Vector2 b, Vector2 c, Color color)
    {
        Corners[0] = a;
        Corners[1] = b;
        Corners[2] = c;
        Poly(3, color);
    }

    private static void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
    {
        Corners[0] = a;
        Corners[1] = b;
        Corners[2] = c;
        Corners[3] = d;
        Poly(4, color);
    }

    /// <summary>
    /// Clip to the view, project and add. Clipping against the plane is linear in the strip
    /// position, so a straight edge stays straight and the pieces line up with their neighbours.
    /// </summary>
    private static void Poly(int count, Color color)
    {
        // Clips the polygon against the near-depth plane, then projects it. Each corner in front
        // is kept, and each edge that crosses the plane adds its crossing at t = dp/(dp − dq). For
        // example, dp = 0.3 and dq = −0.1 give t = 0.75. Fewer than three points remaining means
        // the shape is entirely behind the plane, so it is dropped.
        var n = 0;
        for (var i = 0; i < count; i++)
        {
            var p = Corners[i];
            var q = Corners[(i + 1) % count];
            var dp = DepthAt(p.x, p.y);
            var dq = DepthAt(q.x, q.y);
            if (dp >= 0f) ClipOut[n++] = p;
            if ((dp >= 0f) != (dq >= 0f)) ClipOut[n++] = Vector2.Lerp(p, q, dp / (dp - dq));
        }
        if (n < 3) return;
        for (var i = 0; i < n; i++) OnScreen[i] = Project(_strip, _area, ClipOut[i].x, ClipOut[i].y);
        _shapes.AddPolygon(OnScreen, n, color);
    }

    private static void IconPlay(Rect r, Color color)
    {
        // Cells are square, so the width scales both axes.
        var w = r.width;
        Triangle(new Vector2(r.x + w * 0.32f, r.y + w * 0.22f),
            new Vector2(r.x + w * 0.80f, r.y + w * 0.50f),
            new Vector2(r.x + w * 0.32f, r.y + w * 0.78f), color);
    }

    private static void IconPause(Rect r, Color color)
    {
        var w = r.width;
        Box(r.x + w * 0.27f, r.y + w * 0.22f, w * 0.17f, w * 0.56f, color);
        Box(r.x + w * 0.56f, r.y + w * 0.22f, w * 0.17f, w * 0.56f, color);
    }

    private static void IconFullscreen(Rect r, Color color)
    {
        // Four L-shaped corner marks, each made of two boxes; the vertical box starts after the
        // horizontal one's thickness so they do not overlap.
        var w = r.width;
        var inset = w * 0.22f;
        var arm = w * 0.24f;
        var thickness = w * 0.085f;
        Box(r.x + inset, r.y + inset, arm, thickness, color);
        Box(r.x + inset, r.y + inset + thickness, thickness, arm - thickness, color);
        Box(r.x + inset, r.yMax - inset - thickness, arm, thickness, color);
        Box(r.x + inset, r.yMax - inset - arm, thickness, arm - thickness, color);
        Box(r.xMax - inset - arm, r.y + inset, arm, thickness, color);
        Box(r.xMax - inset - thickness, r.y + inset + thickness, thickness, arm - thickness, color);
        Box(r.xMax - inset - arm, r.yMax - inset - thickness, arm, thickness, color);
        Box(r.xMax - inset - thickness, r.yMax - inset - arm, thickness, arm - thickness, color);
    }

    private static void IconSpeaker(Rect r, float level, Color color)
    {
        var w = r.width;

        // Body and cone.
        Box(r.x + w * 0.10f, r.y + w * 0.36f, w * 0.18f, w * 0.28f, color);
        Quad(new Vector2(r.x + w * 0.28f, r.y + w * 0.36f),
            new Vector2(r.x + w * 0.28f, r.y + w * 0.64f),
            new Vector2(r.x + w * 0.52f, r.y + w * 0.82f),
            new Vector2(r.x + w * 0.52f, r.y + w * 0.18f), color);

        // Two sound bars, shown as the level rises.
        if (level > 0.04f)
            Box(r.x + w * 0.62f, r.y + w * 0.40f, w * 0.07f, w * 0.20f, color);
        if (level > 0.50f)
            Box(r.x + w * 0.76f, r.y + w * 0.30f, w * 0.07f, w * 0.40f, color);
    }

    /// <summary>
    /// The timestamp is updated only when its second changes.
    /// </summary>
    private static string TimeText(double seconds, ref int lastSecond, ref string text)
    {
        // Negative times clamp to 0, and fractions are truncated, so 59.9 s shows as 0:59.
        var s = (int)Math.Max(0, seconds);
        if (s != lastSecond)
        {
            lastSecond = s;
            text = FormatTime(s);
        }
        return text;
    }

    internal static string FormatTime(int seconds)
    {
        // Example: 3725 gives 1:02:05 and 65 gives 1:05. Hours appear only when they are non-zero.
        var h = seconds / 3600;
        var m = (seconds / 60) % 60;
        var s = seconds % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }

    /// <summary>
    /// A timestamp in seven-segment digits, centred in its cell.
    /// </summary>
    private static void DrawTime(Rect cell, string text, Color color)
    {
        // Width in units of digit height: a digit advances 0.75 and a colon 0.38, less the gap
        // after the last digit.
        var digits = 0;
        var colons = 0;
        foreach (var ch in text)
        {
            if (ch == ':') colons++;
            else digits++;
        }
        // Example: "1:05" has three digits and one colon, giving 2.25 + 0.38 − 0.2 = 2.43 digit
        // heights.
        var weighted = digits * 0.75f + colons * 0.38f - 0.2f;

        var h = cell.height * 0.62f;
        var fit = cell.width * 0.96f / Mathf.Max(0.0001f, weighted);
        // Digit height is 62 % of the cell, reduced if the string would exceed 96 % of the cell
        // width.
        if (h > fit) h = fit;

        var x = cell.center.x - (weighted * h * 0.5f);
        var y = cell.center.y - (h * 0.5f);
        var t = h * 0.17f;

        foreach (var ch in text)
        {
            if (ch == ':')
            {
                var dot = t * 1.1f;
                var dx = x + (0.38f * h - dot) * 0.5f;
                Box(dx, y + h * 0.27f, dot, dot, color);
                Box(dx, y + h * 0.62f, dot, dot, color);
                x += 0.38f * h;
            }
            else
            {
                // Any character other than a colon is drawn as a digit; Digit ignores values
                // outside 0..9, but the pen still advances.
                Digit(x, y, 0.55f * h, h, t, ch - '0', color);
                x += 0.75f * h;
            }
        }
    }

    /// <summary>Segments lit for each digit: a, b, c, d, e, f, g.</summary>
    private static readonly byte[] Segments =
    {
        0b0111111, 0b0000110, 0b1011011, 0b1001111, 0b1100110,
        0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111,
    };

    private static void Digit(float x, float y, float w, float h, float t, int digit, Color color)
    {
        // Bits 0 to 6 of each entry light segments a to g in that order.
        if (digit < 0 || digit > 9) return;
        var s = Segments[digit];
        var a = (s & 1) != 0;
        var b = (s & 2) != 0;
        var c = (s & 4) != 0;
        var d = (s & 8) != 0;
        var e = (s & 16) != 0;
        var f = (s & 32) != 0;
        var g = (s & 64) != 0;

        // Vertical segments stop short of the lit horizontal ones, so no two segments overlap.
        var mid = h * 0.5f;
        // Vertical segments are cut short where a lit horizontal segment sits, and meet at the
        // middle when g is lit.
        var top = a ? h - t : h;
        var bottom = d ? t : 0f;
        var upperRight = g ? mid + t * 0.5f : mid;
        var upperLeft = g ? mid - t * 0.5f : mid;

        if (a) Box(x, y + h - t, w, t, color);
        if (g) Box(x, y + mid - t * 0.5f, w, t, color);
        if (d) Box(x, y, w, t, color);

        if (b) Box(x + w - t, y + upperRight, t, top - upperRight, color);
        if (f) Box(x, y + upperRight, t, top - upperRight, color);
        if (c) Box(x + w - t, y + bottom, t, upperLeft - bottom, color);
        if (e) Box(x, y + bottom, t, upperLeft - bottom, color);
    }

    /// <summary>
    /// A crosshair dot in the middle of the screen, on a dark backing so it shows over light
    /// and dark art alike. It is tinted while a control is hovered. Added after the bar and the
    /// timestamps, so it draws over all of them.
    /// </summary>
    private static void AddCrosshair(PosterStripGraphic shapes, Rect area)
    {
        var middle = area.center;
        // Radius is at least 2.2 pixels, and otherwise 0.48 % of the height; for example, 1080
        // gives about 5.2.
        var radius = Mathf.Max(2.2f, area.height * 0.0048f);
        var tint = _hoverBlocks ? PosterBody.CurrentColor() : Color.white;
        tint.a = 1f;

        // A larger dark dot goes underneath, so the coloured dot gets a ring at least one pixel
        // wide.
        AddDot(shapes, middle, radius + Mathf.Max(1f, radius * 0.45f), new Color(0f, 0f, 0f, 0.85f));
        AddDot(shapes, middle, radius, tint);
    }

    /// <summary>An octagon of three quads around the given point.</summary>
    private static void AddDot(PosterStripGraphic shapes, Vector2 middle, float radius, Color color)
    {
        Vector2 P(float x, float y) => new Vector2(middle.x + x, middle.y + y);

        // These are cos and sin of 22.5°, which place the octagon's corners.
        var far = radius * 0.9239f;
        var near = radius * 0.3827f;
        // A middle band plus trapezoids above and below cover the octagon without overlap.
        shapes.Add(P(-far, -near), P(far, -near), P(far, near), P(-far, near), color);
        shapes.Add(P(-far, near), P(far, near), P(near, far), P(-near, far), color);
        shapes.Add(P(-near, -far), P(near, -far), P(far, -near), P(-far, -near), color);
    }

    private static Ui EnsureUi(RawImage screen)
    {
        // Reused while the screen is unchanged; a new screen destroys the old root and builds a
        // fresh one.
        if (_ui != null && _ui.Root != null && _ui.Screen == screen) return _ui;
        if (_ui != null && _ui.Root != null) UnityEngine.Object.Destroy(_ui.Root);

        var ui = new Ui { Screen = screen };
        ui.Root = new GameObject("MovePosters_OverlayControls", typeof(RectTransform), typeof(CanvasGroup));
        var rootRect = (RectTransform)ui.Root.transform;
        rootRect.SetParent(screen.rectTransform, false);
        Stretch(rootRect);
        rootRect.SetAsLastSibling();

        ui.Group = ui.Root.GetComponent<CanvasGroup>();
        ui.Group.alpha = 0f;
        // Never blocks or takes input from the game's UI; all input comes from TryAim and the
        // click action.
        ui.Group.blocksRaycasts = false;
        ui.Group.interactable = false;

        var shapesObject = new GameObject("Shapes", typeof(RectTransform), typeof(CanvasRenderer),
            typeof(PosterStripGraphic));
        var shapesRect = (RectTransform)shapesObject.transform;
        shapesRect.SetParent(rootRect, false);
        Stretch(shapesRect);
        ui.Shapes = shapesObject.GetComponent<PosterStripGraphic>();
        ui.Shapes.raycastTarget = false;

        // Starts hidden with alpha 0; Draw activates it.
        ui.Root.SetActive(false);
        _ui = ui;
        return ui;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    private sealed class Ui
    {
        public RawImage Screen;
        public GameObject Root;
        public CanvasGroup Group;
        public PosterStripGraphic Shapes;
    }

    /// <summary>
    /// Layout in strip units, with the origin at the strip's corner. The play, time, track and
    /// volume fields are filled only for videos, and the volume fields only when ShowVolume is
    /// true.
    /// </summary>
    private struct Cells
    {
        public Rect Bar;
        public Rect Play;
        public Rect Fullscreen;
        public Rect Current;
        public Rect Track;
        public Rect SliderHit;
        public Rect VolumeIcon;
        public Rect VolumeTrack;
        public Rect VolumeHit;
        public bool ShowVolume;
        public float Pad;
        public float Unit;
    }

    private enum Part
    {
        None = 0,
        Play = 1,
        Slider = 2,
        Volume = 3,
        Fullscreen = 4,
    }
}
