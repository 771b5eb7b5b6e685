/*
 * Tracks which remote players are talking and draws their names as a fading, sliding list at the
 * left edge of the screen. Sample runs over all players each time it is called and passes each one
 * to Feed, which creates, refreshes or fades that player's Entry in the shared Entries dictionary.
 * Sample then fades entries that were not fed this frame and removes any whose presence reaches
 * zero. Draw reads the same dictionary during Repaint, orders it by band then client id, and moves
 * each row toward its slot. The label style and font are built lazily on the first Draw that has
 * something to show.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace BetterVC
{
    // Who's-talking HUD: every remote player currently speaking, shown as their name at the left edge
    // of the screen, ordered by band. The name's colour shows how the voice is getting through:
    //
    //   white  - heard in person
    //   yellow - mixed (in person and over the walkie)
    //   green  - heard over the walkie
    //
    // Font: the game's own 3270 font if it can be found, otherwise a monospace system font.
    internal static class VoiceHud
    {
        /// <summary>
        /// Presence drops by dt/0.4 on each frame without speech, so a name fades from full to gone
        /// in about 0.4 s, which is roughly 24 frames at 60 fps.
        /// </summary>
        const float FadeOutSeconds = 0.4f;
        /// <summary>
        /// Used as 1 - exp(-12·dt), so the share of the gap closed each frame does not depend on
        /// frame rate; at dt = 1/60 a row covers about 18% of the remaining distance.
        /// </summary>
        const float SlideRate = 12f;
        /// <summary>
        /// IsSpeaking alone is not enough; the amplitude must also exceed this floor before a
        /// player counts as talking.
        /// </summary>
        const float MinAmplitude = 0.002f;

        static GUIStyle nameStyle;
        static Font gameFont;
        /// <summary>
        /// Makes sure the font search is attempted only once, whatever it finds.
        /// </summary>
        static bool fontSearched;

        sealed class Entry
        {
            public VoiceBand Band;
            /// <summary>
            /// Opacity multiplier from 0 to 1. It is set to 1 while the player speaks, falls while
            /// they are silent, and the entry is removed once it reaches 0 or below.
            /// </summary>
            public float Presence;
            /// <summary>
            /// Frame of the last Feed call, so that Sample's fade pass skips entries Feed already
            /// handled this frame and does not fade them twice.
            /// </summary>
            public int LastFrame;
            public string Name = "";
            /// <summary>
            /// NaN marks a row that has not been drawn yet, so its first Draw places it directly in
            /// its slot instead of sliding in from y = 0.
            /// </summary>
            public float Y = float.NaN; // current slot y, lerped toward target each frame
        }

        static readonly Dictionary<ulong, Entry> Entries = new Dictionary<ulong, Entry>();
        static readonly List<ulong> SortedIds = new List<ulong>();

        /// <summary>
        /// Visibility gate for the local listener. Any mode not listed falls to default and shows
        /// the HUD. WhenHoldingWalkie only checks that the held object is a WalkieTalkie.
        /// </summary>
        static bool Allowed(PlayerControllerB listener)
        {
            switch (Plugin.HudVisibility.Value)
            {
                case HudVisibilityMode.Never:
                    return false;
                case HudVisibilityMode.WhenHavingWalkie:
                    return VoiceRouter.HasActiveWalkie(listener);
                case HudVisibilityMode.WhenHoldingWalkie:
                    var held = listener.currentlyHeldObjectServer as WalkieTalkie;
                    return held != null;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The three explicit modes map directly to bands. Any other mode counts as in-person only
        /// within MixUpper; beyond it the result is null, and Sample then treats the player as
        /// silent.
        /// </summary>
        internal static VoiceBand? BandFor(VoiceMode mode, float distance)
        {
            switch (mode)
            {
                case VoiceMode.Spatial: return VoiceBand.InPerson;
                case VoiceMode.Blend: return VoiceBand.Mixed;
                case VoiceMode.Walkie: return VoiceBand.Walkie;
                default:
                    return distance <= VoiceRouter.MixUpper ? (VoiceBand?)VoiceBand.InPerson : null;
            }
        }

        internal static void Reset()
        {
            Entries.Clear();
        }

        internal static void Sample(float dt)
        {
            var inst = StartOfRound.Instance;
            var listener = VoiceRouter.CurrentListener();
            // With no round, no listener, or the HUD not allowed, the entries are cleared so names
            // vanish at once instead of fading.
            if (inst == null || listener == null || !Allowed(listener))
            {
                Entries.Clear();
                return;
            }
            foreach (var player in inst.allPlayerScripts)
            {
                if (player == null || player == listener || !player.isPlayerControlled || player.isPlayerDead)
                {
                    continue;
                }
                var vps = player.voicePlayerState;
                float distance = Vector3.Distance(((Component)listener).transform.position, ((Component)player).transform.position);
                var band = BandFor(VoiceRouter.ModeFor(player), distance);
                bool speaking = band.HasValue && vps != null && vps.IsSpeaking && vps.Amplitude > MinAmplitude;

                // A blank username falls back to a label built from the client id.
                string displayName = String.IsNullOrEmpty(player.playerUsername) ? String.Format("Player {0}", player.playerClientId) : player.playerUsername;

                // When band is null, speaking is false, so the default band passed here is never
                // stored.
                Feed(player.playerClientId, displayName, speaking, band.GetValueOrDefault(), dt);
            }

            // Keys are gathered first because removing from a Dictionary while enumerating it
            // throws. The list is only created when something actually expires.
            List<ulong> expired = null;
            foreach (var pair in Entries)
            {
                var entry = pair.Value;
                // Covers entries for players skipped above, such as those who died, left or lost
                // control. Players that were fed were already refreshed or faded in Feed.
                if (entry.LastFrame != Time.frameCount)
                {
                    entry.Presence -= dt / FadeOutSeconds;
                }
                if (entry.Presence <= 0f)
                {
                    if (expired == null)
                    {
                        expired = new List<ulong>();
                    }
                    expired.Add(pair.Key);
                }
            }
            if (expired != null)
            {
                foreach (var key in expired)
                {
                    Entries.Remove(key);
                }
            }
        }

        /// <summary>
        /// A row is only created when a player starts speaking, so silent players never appear.
        /// Band is updated only while they speak, which keeps the colour steady while the name
        /// fades.
        /// </summary>
        internal static void Feed(ulong id, string name, bool speaking, VoiceBand band, float dt)
        {
            Entry entry;
            if (!Entries.TryGetValue(id, out entry))
            {
                if (!speaking)
                {
                    return;
                }
                entry = new Entry();
                Entries[id] = entry;
            }
            entry.LastFrame = Time.frameCount;
            entry.Name = name;
            if (speaking)
            {
                entry.Band = band;
            }
            // Fade-in pops at full strength.
            if (speaking)
            {
                entry.Presence = 1f;
            }
            else
            {
                entry.Presence -= dt / FadeOutSeconds;
            }
        }

        internal static void Draw()
        {
            // OnGUI runs several events per frame. Drawing only on Repaint keeps the slide lerp
            // from advancing more than once per frame.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            float scale = Screen.height / 1080f * Plugin.HudScale.Value;
            if (Entries.Count == 0)
            {
                return;
            }
            EnsureNameStyle();
            float rowHeight = 34f * scale;
            float margin = 24f * scale;
            SortedIds.Clear();
            SortedIds.AddRange(Entries.Keys);
            // Sorted by band in enum order, then by client id as a tie-break, so rows keep a
            // stable order between frames.
            SortedIds.Sort((a, b) =>
            {
                int byBand = Entries[a].Band.CompareTo(Entries[b].Band);
                return byBand == 0 ? a.CompareTo(b) : byBand;
            });
            // Centres the block vertically; for example, three rows at 1080p with scale 1 gives
            // (1080 - 3·34)/2 = 489.
            float top = (Screen.height - SortedIds.Count * rowHeight) / 2f;
            float slide = 1f - Mathf.Exp(-SlideRate * Time.unscaledDeltaTime);
            // Text is 24 px scaled, but never below 10; a scale of 0.3 would give 7, which is
            // raised to 10.
            nameStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(24f * scale));
            for (int i = 0; i < SortedIds.Count; i++)
            {
                var entry = Entries[SortedIds[i]];
                float targetY = top + i * rowHeight;
                entry.Y = float.IsNaN(entry.Y) ? targetY : Mathf.Lerp(entry.Y, targetY, slide);
                var rect = new Rect(margin, entry.Y, 520f * scale, rowHeight);
                // A black shadow offset by 1.5·scale is drawn first at 85% of the current
                // presence, and the coloured name is drawn over it.
                GUI.color = new Color(0f, 0f, 0f, 0.85f * entry.Presence);
                GUI.Label(new Rect(rect.x + scale * 1.5f, rect.y + scale * 1.5f, rect.width, rect.height), entry.Name, nameStyle);
                var color = NameColor(entry.Band);
                color.a = entry.Presence;
                GUI.color = color;
                GUI.Label(rect, entry.Name, nameStyle);
            }
            // Restores the GUI tint so later OnGUI drawing is not coloured or faded.
            GUI.color = Color.white;
        }

        /// <summary>
        /// InPerson and any unlisted band are shown in white.
        /// </summary>
        static Color NameColor(VoiceBand band)
        {
            switch (band)
            {
                case VoiceBand.Mixed:
                    return new Color(1f, 0.9f, 0.2f);
                case VoiceBand.Walkie:
                    return new Color(0.3f, 1f, 0.4f);
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// Looks first for a TextMeshPro font asset whose name contains 3270 and that has a source
        /// font, then for a plain Font with that name. It logs a warning on a miss or an exception,
        /// then falls back to an OS font.
        /// </summary>
        static Font FindGameFont()
        {
            try
            {
                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (asset != null && asset.name.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0 && asset.sourceFontFile != null)
                    {
                        Plugin.Debug("[hud] using the game's font '" + asset.sourceFontFile.name + "' (from '" + asset.name + "')");
                        return asset.sourceFontFile;
                    }
                }
                foreach (var font in Resources.FindObjectsOfTypeAll<Font>())
                {
                    if (font != null && font.name.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Plugin.Debug("[hud] using the game's font '" + font.name + "'");
                        return font;
                    }
                }
                Plugin.Logger.LogWarning("[hud] the game's 3270 font was not found as a usable Font; using a monospace system font instead");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("[hud] font lookup failed (" + ex.Message + "); using a monospace system font instead");
            }
            // Unity uses the first installed font from this list, at size 24.
            return Font.CreateDynamicFontFromOSFont(new[] { "Consolas", "Lucida Console", "DejaVu Sans Mono", "Courier New" }, 24);
        }

        /// <summary>
        /// Called from Draw because GUI.skin can only be read inside OnGUI. Turning off wrapping
        /// and allowing overflow keeps long names on one line past the rect.
        /// </summary>
        static void EnsureNameStyle()
        {
            if (nameStyle != null)
            {
                return;
            }
            if (!fontSearched)
            {
                fontSearched = true;
                gameFont = FindGameFont();
            }
            nameStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Normal,
                wordWrap = false,
                clipping = TextClipping.Overflow
            };
            if (gameFont != null)
            {
                nameStyle.font = gameFont;
            }
        }
    }
}
