using System.Collections.Generic;
using BetterVC.Compatibility;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace BetterVC
{
    /// <summary>
    /// What a voice is coming in on. Walkie outranks in person: somebody on the other end of a
    /// signal can also be standing next to you, and the line is the interesting fact.
    /// </summary>
    internal enum VoiceBand
    {
        /// <summary>
        /// The numeric values set the list order. Draw sorts by band, so in-person names sit above
        /// walkie ones.
        /// </summary>
        InPerson = 0,
        Walkie = 1,
    }

    /// <summary>
    /// A list of who is talking, on the side of the screen.
    ///
    /// Each frame every other living player is checked: whether the voice is muted locally or by
    /// the pause menu slider, whether it is speaking, which band it comes in on, and how much of it
    /// gets through to the listener. Voices that Mirage plays through its own sound sources are
    /// read off their output and shown as well.
    /// </summary>
    internal static class VoiceHud
    {
        /// <summary>How long a name lingers after the voice stops. A sentence pauses for breaths and
        /// word gaps, and without this the names flicker on and off between every phrase.</summary>
        private const float FadeOutSeconds = 0.4f;

        /// <summary>Below this opacity the name is not drawn at all.</summary>
        private const float HiddenBelow = 0.01f;

        /// <summary>How fast a name slides to its place when somebody starts or stops talking.</summary>
        private const float SlideRate = 12f;

        /// <summary>
        /// Below this amplitude a voice counts as silent.
        /// </summary>
        private const float MinAmplitude = 0.002f;

        /// <summary>
        /// Below this the final sound Mirage played carries no voice.
        /// </summary>
        private const float MimicMinRms = 0.002f;

        /// <summary>Below this much of a voice getting through to the listener it is not drawn at all.</summary>
        private const float AudibleFloor = 0.08f;

        /// <summary>At or above this of a voice getting through to the listener it is drawn fully solid.</summary>
        private const float AudibleFull = 0.85f;

        /// <summary>
        /// The low-pass cutoffs between which a voice goes from fully muffled to clear.
        /// </summary>
        private const float MuffledHz = 600f;
        private const float ClearHz = 3500f;

        /// <summary>
        /// How fast it moves towards its prediction, in predicted-amounts a second. A prediction of
        /// one slides to full in a quarter of a second, which keeps step with somebody starting to talk.
        /// </summary>
        private const float AudibilityRate = 4f;

        private sealed class Entry
        {
            public VoiceBand Band;
            /// <summary>
            /// Set only while the voice is heard. It is true when the listener had no powered
            /// walkie, which turns walkie names amber.
            /// </summary>
            public bool FromSpeaker;
            /// <summary>
            /// One while the voice is heard. After that it falls by dt / FadeOutSeconds each frame,
            /// reaching zero after about 0.4 s, and the entry is dropped at or below zero.
            /// </summary>
            public float Presence;
            /// <summary>
            /// The frame number of the last Feed, which lets Sample tell which entries went unfed
            /// this frame.
            /// </summary>
            public int LastFrame;
            public string Name = "";
            /// <summary>On screen now, sliding towards its place. NaN until it first appears.</summary>
            public float Y = float.NaN;
            /// <summary>
            /// What really gets through to the listener, on top of whether they are speaking: how far
            /// away they are and how muffled their voice is at the moment.
            /// </summary>
            public float Audible = 1f;
        }
        /// <summary>
        /// Keyed by player client id, so a player's own voice and a Mirage copy of it share one
        /// entry.
        /// </summary>
        private static readonly Dictionary<ulong, Entry> Entries = new Dictionary<ulong, Entry>();

        internal static bool IsHeardTalking(PlayerControllerB p)
        {
            Dissonance.VoicePlayerState state = p.voicePlayerState;
            AudioSource src = p.currentVoiceChatAudioSource;
            // All of these must hold: a state and a source exist, the source is playing, the
            // player is speaking, and the amplitude clears MinAmplitude.
            return state != null && src != null && src.isPlaying && state.IsSpeaking && state.Amplitude > MinAmplitude;
        }

        private static bool Allowed(PlayerControllerB listener)
        {
            // Any mode not listed here shows the list.
            switch (Plugin.HudVisibility.Value)
            {
                case HudVisibilityMode.Never:
                    return false;
                case HudVisibilityMode.WhenHavingWalkie:
                    return AutoTransmit.HasPoweredWalkie(listener);
                case HudVisibilityMode.WhenHoldingWalkie:
                    WalkieTalkie held = listener.currentlyHeldObjectServer as WalkieTalkie;
                    return held != null && held;
                default:
                    return true;
            }
        }

        /// <summary>Walkie when the player is linked to the listener over one, in person when linked
        /// otherwise; an unlinked voice counts as walkie when it plays flat and audible.</summary>
        internal static VoiceBand BandFor(PlayerControllerB p)
        {
            // A voice linked over a walkie wins even when the player is also in range in person.
            // The second lookup catches voices that are linked but not by walkie.
            if (Routing.TryGetLinked(p, out bool walkie) && walkie)
            {
                return VoiceBand.Walkie;
            }
            if (Routing.TryGetLinked(p, out _))
            {
                return VoiceBand.InPerson;
            }
            AudioSource src = p.currentVoiceChatAudioSource;
            Dissonance.VoicePlayerState state = p.voicePlayerState;
            // For unlinked voices, a mostly flat source (spatial blend under one half) playing
            // above 0.02 volume is taken as coming over a walkie.
            if (src != null && state != null && src.spatialBlend < 0.5f && state.Volume > 0.02f)
            {
                return VoiceBand.Walkie;
            }
            return VoiceBand.InPerson;
        }

        /// <summary>
        /// Keyed by client id for a player's own source, and by MimicCacheKey for a Mirage source.
        /// </summary>
        private static readonly Dictionary<ulong, AudioLowPassFilter> LowPasses = new Dictionary<ulong, AudioLowPassFilter>();

        /// <summary>
        /// How much of the voice gets through to the listener: how far away they are, and how
        /// muffled the voice is at the moment, read off the source's low-pass filter. A source
        /// without an enabled filter counts as unmuffled.
        /// </summary>
        private static float Audibility(AudioSource src, ulong cacheKey, float distance)
        {
            if (src == null)
            {
                return 0f;
            }

            float fromDistance = DistanceGain(src, distance);

            // Without an enabled filter the cutoff stays at 22000 Hz, above ClearHz, so muffling
            // leaves the gain at one.
            float cutoff = 22000f;
            AudioLowPassFilter found;
            LowPasses.TryGetValue(cacheKey, out found);
            // The cached filter is looked up again when it has been destroyed, or when the source
            // now sits on another object.
            if (found == null || found.gameObject != src.gameObject)
            {
                found = src.GetComponent<AudioLowPassFilter>();
                LowPasses[cacheKey] = found;
            }
            if (found != null && found.enabled)
            {
                cutoff = found.cutoffFrequency;
            }
            // Example: a 2050 Hz cutoff gives (2050 - 600) / (3500 - 600) = 0.5. Any cutoff at or
            // under 600 Hz gives zero.
            float fromMuffling = Mathf.Clamp01(Mathf.InverseLerp(MuffledHz, ClearHz, cutoff));

            // Example: a distance gain of 0.5 and a muffling factor of 0.5 give 0.25.
            return fromDistance * fromMuffling;
        }

        /// <summary>
        /// The falloff is logged once, from the first source measured. Reset does not clear this
        /// flag.
        /// </summary>
        private static bool rolloffLogged;

        /// <summary>
        /// The zero-to-one gain Unity plays the voice at for how far away the broadcasting player is,
        /// following the source's own rolloff mode, distances and custom curve.
        /// </summary>
        private static float DistanceGain(AudioSource src, float distance)
        {
            // These floors keep the divisions below away from zero: near is at least 0.01 m, and
            // far is at least 0.01 m beyond near.
            float near = Mathf.Max(0.01f, src.minDistance);
            float far = Mathf.Max(near + 0.01f, src.maxDistance);
            if (!rolloffLogged)
            {
                rolloffLogged = true;
                Plugin.Debug(string.Format("[hud] voice distance falloff: {0}, min {1:F1} m, max {2:F1} m", src.rolloffMode, near, far));
            }

            switch (src.rolloffMode)
            {
                case AudioRolloffMode.Linear:
                    // Example: with near 1 m and far 21 m, a voice 11 m away gives 1 - 10/20 =
                    // 0.5.
                    return 1f - Mathf.Clamp01((distance - near) / (far - near));
                case AudioRolloffMode.Custom:
                    AnimationCurve curve = src.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
                    // The curve is read at the distance as a share of far. Example: 10 m with far
                    // at 40 m reads the curve at 0.25.
                    return curve == null ? 1f : Mathf.Clamp01(curve.Evaluate(Mathf.Clamp01(distance / far)));
                default:
                    // Inverse distance past near, held at its value at far. Example: near 2 m at 8
                    // m gives 0.25, and beyond far the gain stays at near/far.
                    return distance <= near ? 1f : Mathf.Clamp01(near / Mathf.Min(distance, far));
            }
        }

        /// <summary>SmoothStep eases in and out between the floor and full audibility.</summary>
        private static float Visibility(float audibility)
        {
            // Example: audibility 0.465 lies halfway between 0.08 and 0.85, and SmoothStep keeps
            // the midpoint at 0.5. At or under 0.08 it gives zero, and at or over 0.85 it gives
            // one.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(AudibleFloor, AudibleFull, audibility));
        }

        internal static bool IsSliderMuted(PlayerControllerB p)
        {
            float[] volumes = SoundManager.Instance != null ? SoundManager.Instance.playerVoiceVolumes : null;
            // A slider value at or below -60 counts as muted. Ids outside the array count as
            // unmuted.
            return volumes != null && p.playerClientId < (ulong)volumes.Length && volumes[p.playerClientId] <= -60f;
        }

        internal static void Reset()
        {
            Entries.Clear();
            LowPasses.Clear();
            MimicHits.Clear();
            Mirage.Reset();
        }

        /// <summary>
        /// Collects the voices Mirage plays through its own sound sources. Each one that is unmuted
        /// and carries sound is ranked by how much of it the listener hears, keeping the strongest
        /// per player.
        /// </summary>
        private static void CollectMimicVoices(PlayerControllerB listener, float dt)
        {
            // Hits are rebuilt from scratch each frame. Sample takes out the ones it uses and
            // clears the rest.
            MimicHits.Clear();
            Mirage.Collect(MimicList, dt);
            if (MimicList.Count == 0)
            {
                return;
            }

            PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            foreach (Mirage.Mimic m in MimicList)
            {
                PlayerControllerB p = m.Player;
                AudioSource src = m.Source;
                // The same exclusions as the main loop, except that dead players are kept, so
                // their Mirage voices are still collected.
                if (p == listener || p == local || (!p.isPlayerControlled && !p.isPlayerDead) || p.disconnectedMidGame)
                {
                    continue;
                }
                Dissonance.VoicePlayerState state = p.voicePlayerState;
                if (state != null && state.IsLocallyMuted)
                {
                    continue;
                }
                // The cheap checks come first, so the output is read only from a source that could
                // be producing sound.
                if (IsSliderMuted(p) || !src.enabled || !src.gameObject.activeInHierarchy || src.mute || !src.isPlaying || src.volume <= 0.001f)
                {
                    continue;
                }

                // The voice is read off the source's output and counted only when it is loud enough.
                src.GetOutputData(OutputSamples, 0);
                float sum = 0f;
                for (int i = 0; i < OutputSamples.Length; i++)
                {
                    sum += OutputSamples[i] * OutputSamples[i];
                }
                // Root mean square over the 256 samples of channel 0. Example: every sample at
                // 0.01 gives 0.01, above the 0.002 floor.
                if (Mathf.Sqrt(sum / OutputSamples.Length) < MimicMinRms)
                {
                    continue;
                }

                float distance = Vector3.Distance(listener.transform.position, src.transform.position);
                float visibility = Visibility(Audibility(src, MimicCacheKey(src), distance));
                MimicHit held;
                // Ties keep the first model found; only a strictly stronger one replaces it.
                if (MimicHits.TryGetValue(p.playerClientId, out held) && held.Visibility >= visibility)
                {
                    continue;
                }
                string plain = string.IsNullOrEmpty(p.playerUsername) ? string.Format("Player {0}", p.playerClientId) : p.playerUsername;
                MimicHits[p.playerClientId] = new MimicHit { Visibility = visibility, Name = plain };
            }
        }

        /// <summary>Mirage voice sources are the model's own, so they are keyed clear of player client ids.</summary>
        private static ulong MimicCacheKey(AudioSource source)
        {
            // The cast to uint confines the instance id to the low 32 bits, and bit 40 is always
            // set on top. A player id below 2^40 therefore never shares a LowPasses entry with a
            // Mirage source.
            return 0x10000000000UL | (uint)source.GetInstanceID();
        }

        /// <summary>One Mirage receiver's voice, keeping whichever model plays it loudest.</summary>
        private struct MimicHit
        {
            public float Visibility;
            public string Name;
        }

        /// <summary>
        /// The voices Mirage is playing, filled in by BetterVC.Compatibility.Mirage each frame, and
        /// the strongest of them per player.
        /// </summary>
        private static readonly List<Mirage.Mimic> MimicList = new List<Mirage.Mimic>();
        private static readonly Dictionary<ulong, MimicHit> MimicHits = new Dictionary<ulong, MimicHit>();

        /// <summary>One frame of a voice's audio, read off a Mirage source's output.</summary>
        private static readonly float[] OutputSamples = new float[256];

        internal static void Sample(float dt)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB listener = Routing.CurrentListener();
            if (round == null || listener == null || !Allowed(listener))
            {
                // Cleared at once rather than faded, so no names linger from before when the list
                // is allowed again.
                Entries.Clear();
                return;
            }

            bool listenerHasWalkie = AutoTransmit.HasPoweredWalkie(listener);
            PlayerControllerB local = Routing.GetLocal();
            CollectMimicVoices(listener, dt);

            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                // Only living, controlled players pass here. Dead ones reach the list through
                // their Mirage voices alone.
                if (p == null || p == local || !p.isPlayerControlled || p.isPlayerDead)
                {
                    continue;
                }

                Dissonance.VoicePlayerState state = p.voicePlayerState;
                float distance = Vector3.Distance(listener.transform.position, p.transform.position);
                VoiceBand band = BandFor(p);
                AudioSource src = p.currentVoiceChatAudioSource;
                // A voice without a state counts as muted. The audible test below relies on this
                // before it reads the state.
                bool unmuted = state != null && !state.IsLocallyMuted && !IsSliderMuted(p);

                // Speaking, playing and above the amplitude floor.
                bool audible = unmuted && src != null && src.isPlaying && state.IsSpeaking && state.Amplitude > MinAmplitude;
                string name = string.IsNullOrEmpty(p.playerUsername) ? string.Format("Player {0}", p.playerClientId) : p.playerUsername;

                // Only worked out for voices that are heard or already on the list.
                float visibility = (audible || Entries.ContainsKey(p.playerClientId)) ? Visibility(Audibility(src, p.playerClientId, distance)) : 0f;

                // A Mirage voice for this player takes over when the player's own voice is silent,
                // or when it is heard in person more strongly than the player's own.
                if (MimicHits.Remove(p.playerClientId, out MimicHit mimic))
                {
                    // The player's own voice is kept when it is heard over a walkie, or heard in
                    // person at least as strongly as the Mirage copy.
                    if (!audible || (band == VoiceBand.InPerson && mimic.Visibility > visibility))
                    {
                        audible = true;
                        band = VoiceBand.InPerson;
                        visibility = mimic.Visibility;
                    }
                }

                // fromSpeaker is true when the listener has no powered walkie.
                Feed(p.playerClientId, name, audible, band, fromSpeaker: !listenerHasWalkie, visibility, dt);
            }

            // Mirage voices of players not handled above are shown in person.
            foreach (KeyValuePair<ulong, MimicHit> mimic in MimicHits)
            {
                // These are players the loop above skipped, dead ones among them. They are never
                // marked as heard from a speaker.
                Feed(mimic.Key, mimic.Value.Name, true, VoiceBand.InPerson, fromSpeaker: false, mimic.Value.Visibility, dt);
            }
            MimicHits.Clear();

            // Names not fed this frame fade out, and those that have faded are dropped.
            List<ulong> gone = null;
            foreach (KeyValuePair<ulong, Entry> e in Entries)
            {
                Entry entry = e.Value;
                // An entry fed this frame while silent has already lost its share in Feed, so
                // every entry drops exactly once per frame.
                if (entry.LastFrame != Time.frameCount)
                {
                    entry.Presence -= dt / FadeOutSeconds;
                }
                if (entry.Presence <= 0f)
                {
                    (gone ?? (gone = new List<ulong>())).Add(e.Key);
                }
            }
            if (gone != null)
            {
                foreach (ulong id in gone)
                {
                    Entries.Remove(id);
                }
            }
        }

        internal static void Feed(ulong id, string name, bool speaking, VoiceBand band, bool fromSpeaker, float visibility, float dt)
        {
            Entry entry;
            if (!Entries.TryGetValue(id, out entry))
            {
                // A silent voice never creates an entry; it can only fade one that already exists.
                if (!speaking)
                {
                    return;
                }
                // A new entry starts at its current audibility rather than sliding up from a
                // default.
                entry = new Entry { Audible = visibility };
                Entries[id] = entry;
            }
            entry.LastFrame = Time.frameCount;
            entry.Name = name;
            if (speaking)
            {
                // Band and source keep their values from the last frame the voice was heard, so a
                // fading name keeps its colour and place.
                entry.Band = band;
                entry.FromSpeaker = fromSpeaker;
            }
            // Walkie voices head for full; in-person ones follow how much gets through.
            float target = entry.Band == VoiceBand.Walkie ? 1f : visibility;
            // Example: at 60 frames a second it moves 4 × 1/60 ≈ 0.067 per frame, so going from 0
            // to 1 takes a quarter of a second.
            entry.Audible = Mathf.MoveTowards(entry.Audible, target, AudibilityRate * dt);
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
            // OnGUI runs several times a frame. Drawing and sliding only on Repaint advances the
            // slide once per frame.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Sizes are laid out for a screen 1080 pixels high. At 1440 high with HudScale 1,
            // everything is about 1.33 times larger.
            float scale = Screen.height / 1080f * Plugin.HudScale.Value;
            if (Entries.Count == 0)
            {
                return;
            }

            // Those below HiddenBelow do not take a place on the list, and lose their position so
            // that they start at their new place when they come back.
            SortedIds.Clear();
            foreach (KeyValuePair<ulong, Entry> e in Entries)
            {
                if (Alpha(e.Value) >= HiddenBelow)
                {
                    SortedIds.Add(e.Key);
                }
                else
                {
                    e.Value.Y = float.NaN;
                }
            }
            if (SortedIds.Count == 0)
            {
                return;
            }

            EnsureNameStyle();

            // Example: at 1080 high and scale 1, three rows take 102 px, so the block starts at
            // (1080 - 102) / 2 = 489.
            float rowHeight = 34f * scale;
            float x = 24f * scale;
            // In-person names come first, then walkie ones. Ties break by client id, so rows keep
            // a fixed order instead of shuffling.
            SortedIds.Sort((a, b) =>
            {
                int band = Entries[a].Band.CompareTo(Entries[b].Band);
                return band != 0 ? band : a.CompareTo(b);
            });

            // The block is centred vertically on the screen.
            float top = (Screen.height - SortedIds.Count * rowHeight) / 2f;

            // How far through its slide everyone's names get this frame: an exponential approach, so
            // the speed is much the same whatever the time between repaints.
            float step = 1f - Mathf.Exp(-SlideRate * Time.unscaledDeltaTime);

            // At least 10 points, so names stay legible at very small screen heights or scales.
            nameStyle.fontSize = Mathf.Max(10, Mathf.RoundToInt(24f * scale));
            for (int i = 0; i < SortedIds.Count; i++)
            {
                Entry entry = Entries[SortedIds[i]];
                // Example: at 60 repaints a second, step is 1 - e^-0.2 ≈ 0.18 of the remaining
                // distance per repaint.
                float target = top + i * rowHeight;
                // Somebody new starts where they are about to sit rather than sliding in from wherever
                // their row happened to be the last time they were on the list.
                entry.Y = float.IsNaN(entry.Y) ? target : Mathf.Lerp(entry.Y, target, step);
                Rect rect = new Rect(x, entry.Y, 520f * scale, rowHeight);

                float a = Alpha(entry);
                GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
                // A dark copy offset by 1.5 scaled pixels, drawn first so that the coloured name
                // sits on top of it.
                GUI.Label(new Rect(rect.x + scale * 1.5f, rect.y + scale * 1.5f, rect.width, rect.height), entry.Name, nameStyle);
                Color color = NameColor(entry);
                color.a = a;
                GUI.color = color;
                GUI.Label(rect, entry.Name, nameStyle);
            }
            // Set back so that later GUI drawing is not tinted.
            GUI.color = Color.white;
        }

        /// <summary>
        /// Example: an in-person entry with presence 0.5 and audibility 0.6 is drawn at 0.3.
        /// </summary>
        static float Alpha(Entry e)
        {
            // A walkie voice is drawn at its fade alone; an in-person one also by how much gets through.
            return e.Presence * (e.Band == VoiceBand.Walkie ? 1f : e.Audible);
        }

        private static Color NameColor(Entry e)
        {
            switch (e.Band)
            {
                case VoiceBand.Walkie:
                    // Amber when the listener has no powered walkie of their own, green otherwise.
                    return e.FromSpeaker ? new Color(1f, 0.85f, 0.2f) : new Color(0.3f, 1f, 0.4f);
                default:
                    return Color.white;
            }
        }

        private static bool fontSearched;
        private static Font gameFont;

        /// <summary>
        /// The game's own terminal font, picked up once from anything in memory that looks like it
        /// is named after it. If none of it is there, an OS monospace font.
        /// </summary>
        static Font FindGameFont()
        {
            try
            {
                TMP_FontAsset[] assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                for (int i = 0; i < assets.Length; i++)
                {
                    TMP_FontAsset asset = assets[i];
                    if (asset != null && asset.name.IndexOf("3270", System.StringComparison.OrdinalIgnoreCase) >= 0 && asset.sourceFontFile != null)
                    {
                        Plugin.Debug("[hud] using the game's font '" + asset.sourceFontFile.name + "' (from '" + asset.name + "')");
                        return asset.sourceFontFile;
                    }
                }
                Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
                for (int i = 0; i < fonts.Length; i++)
                {
                    Font f = fonts[i];
                    if (f != null && f.name.IndexOf("3270", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Plugin.Debug("[hud] using the game's font '" + f.name + "'");
                        return f;
                    }
                }
                Plugin.Logger.LogWarning("[hud] the game's 3270 font was not found as a usable Font; using a monospace system font instead");
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogWarning("[hud] font lookup failed (" + ex.Message + "); using a monospace system font instead");
            }
            // Unity takes the first of these names the system has.
            return Font.CreateDynamicFontFromOSFont(new string[] { "Consolas", "Lucida Console", "DejaVu Sans Mono", "Courier New" }, 24);
        }

        private static void EnsureNameStyle()
        {
            if (nameStyle != null)
            {
                return;
            }
            // The search runs only once, even when it ends on the fallback, since it scans every
            // loaded asset.
            if (!fontSearched)
            {
                fontSearched = true;
                gameFont = FindGameFont();
            }
            // Built here, inside OnGUI, because GUI.skin is available only during GUI calls.
            nameStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft,
                fontStyle = FontStyle.Normal,
                wordWrap = false,
                clipping = TextClipping.Overflow,
            };
            if (gameFont != null)
            {
                nameStyle.font = gameFont;
            }
        }

        private static GUIStyle nameStyle;

        /// <summary>The names on screen already, sorted into the visible block each repaint.</summary>
        private static readonly List<ulong> SortedIds = new List<ulong>();
    }
}
