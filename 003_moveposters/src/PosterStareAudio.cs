using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

namespace moveposters
{
    // Stare-sound control for one poster. If the poster's VideoPlayer already routes
    // its audio through an AudioSource, this takes over that source and drives a
    // post-mixer gain behind it. Otherwise it creates a dedicated AudioSource under
    // the poster and routes the player at it.
    //
    // For a taken-over source, the values found on it are kept as the base: volume
    // is scaled toward the target and spatial blend fades from that base. Release
    // only restores the source when this was the instance that changed it.
    internal sealed class PosterStareAudio : MonoBehaviour
    {
        private const string OwnSourceName = "MovePosters_StareAudio";

        /// <summary>
        /// Enabled instances only; several may share an index, and SetStare updates all of them.
        /// </summary>
        private static readonly List<PosterStareAudio> Live = new List<PosterStareAudio>();

        private int _index = -1;
        private VideoPlayer _video;
        private AudioSource _source;
        private StareGain _gain;
        private GameObject _ownObject;

        // Fallback-mode bookkeeping: the source's values before stare changed them.
        private bool _changed;
        private float _baseVolume = 1f;
        private float _baseBlend = 1f;

        private float _stare;
        private float _stareVolume = -1f;

        private bool OwnsSource
        {
            get { return _ownObject != null; }
        }

        internal static void Attach(GameObject poster, int index)
        {
            if (poster == null)
            {
                return;
            }

            VideoPlayer video = poster.GetComponent<VideoPlayer>();
            if (video == null)
            {
                Plugin.LogWarning("Poster " + (index + 1) + ": no VideoPlayer found; stare sound unavailable.");
                return;
            }

            AudioSource shared = null;
            try
            {
                if (video.audioOutputMode == VideoAudioOutputMode.AudioSource)
                {
                    shared = video.GetTargetAudioSource(0);
                }
            }
            catch (Exception)
            {
                shared = null;
            }

            PosterStareAudio existing = poster.GetComponent<PosterStareAudio>();
            // Already driving this same source, shared or dedicated: keep it and the captured base
            // values and only update the index, since Release would restore or destroy the source.
            if (existing != null && shared != null && existing._source == shared)
            {
                existing._index = index;
                return;
            }

            if (existing == null)
            {
                existing = poster.AddComponent<PosterStareAudio>();
            }

            // Restore any source taken over earlier and destroy any dedicated host, so
            // re-attaching never stacks sources.
            existing.Release();
            existing._index = index;
            existing._video = video;

            if (shared != null)
            {
                existing._source = shared;
                existing._gain = StareGain.On(shared.gameObject);
            }
            else
            {
                existing.CreateOwnSource(poster, video);
            }

            existing._changed = false;
            // -1 never matches a real percent, so the next ApplyStare always gets past its change
            // check.
            existing._stareVolume = -1f;
            existing.Recompute();
        }

        // Allocate a dedicated AudioSource for this poster, route the player at it and
        // prepare again.
        private void CreateOwnSource(GameObject poster, VideoPlayer video)
        {
            GameObject host = new GameObject(OwnSourceName);
            host.transform.SetParent(poster.transform, false);

            AudioSource source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.spatialize = false;
            source.dopplerLevel = 0f;
            // Silent until a stare raises it.
            source.volume = 0f;

            _ownObject = host;
            _source = source;
            _gain = StareGain.On(host);

            // The player is stopped before its output is rerouted and prepared again afterwards.
            video.Stop();
            video.audioOutputMode = VideoAudioOutputMode.AudioSource;
            video.SetTargetAudioSource(0, source);
            video.Prepare();
        }

        private void Release()
        {
            RestoreSource();

            if (_gain != null)
            {
                // Unity gain lets the filter pass samples through untouched.
                _gain.Target = 1f;
            }

            if (_ownObject != null)
            {
                UnityEngine.Object.Destroy(_ownObject);
            }

            _ownObject = null;
            _source = null;
            _gain = null;
            _video = null;
        }

        private void OnEnable()
        {
            Live.Add(this);
        }

        private void OnDisable()
        {
            Live.Remove(this);
            RestoreSource();
            _stare = 0f;
            // Forces a recompute on the next ApplyStare after re-enable.
            _stareVolume = -1f;

            // Park the post gain until stare sound starts again.
            if (_gain != null)
            {
                _gain.Target = 1f;
            }
        }

        internal static void SetStare(int index, float amount)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                if (Live[i]._index == index)
                {
                    Live[i].ApplyStare(amount);
                }
            }
        }

        internal static void ClearStare()
        {
            for (int i = 0; i < Live.Count; i++)
            {
                Live[i].ApplyStare(0f);
            }
        }

        internal static bool HasAudio(int index)
        {
            for (int i = 0; i < Live.Count; i++)
            {
                if (Live[i]._index == index && Live[i].CanControl())
                {
                    return true;
                }
            }

            return false;
        }

        private void ApplyStare(float amount)
        {
            float volume = PosterControlsSettings.StareVolumePercent;
            // Nothing changed since the last call: skip, so repeated calls don't rewrite the
            // source.
            if (Mathf.Approximately(amount, _stare)
                && Mathf.Approximately(volume, _stareVolume))
            {
                return;
            }

            _stare = amount;
            _stareVolume = volume;
            Recompute();
        }

        // A fallback source only counts while it is unmuted and still the one the
        // player routes audio through; otherwise drive nothing.
        private bool CanControl()
        {
            if (_source == null)
            {
                return false;
            }

            if (OwnsSource)
            {
                return true;
            }

            return !_source.mute
                && (_video == null || _video.audioOutputMode == VideoAudioOutputMode.AudioSource);
        }

        // stare 0 = the base values and a unity post gain; stare 1 = the percent
        // setting, with the source forced non-spatial (2D).
        private void Recompute()
        {
            if (_source == null || !CanControl())
            {
                SetGain(1f);
                return;
            }

            // A percent of 250 gives 2.5; the -1 sentinel clamps to 0.
            float target = Mathf.Max(0f, _stareVolume) / 100f;

            if (OwnsSource)
            {
                // The dedicated source is silent between stares (volume 0); levels
                // above 1 are carried by the post gain.
                float desired = Mathf.Lerp(0f, target, _stare);
                // Example: target 1.5 at stare 0.4 gives desired 0.6, so volume 0.6 and gain 1; at
                // stare 1, volume 1 and gain 1.5.
                _source.volume = Mathf.Min(desired, 1f);
                SetGain(Mathf.Max(desired, 1f));
                return;
            }

            if (_stare <= 0f)
            {
                // Back to no stare: the base values are restored and _changed is cleared, so the
                // next stare captures them fresh.
                RestoreSource();
                SetGain(1f);
                return;
            }

            // Capture the base once per stare episode; later steps lerp from it, not from values
            // already changed.
            if (!_changed)
            {
                _baseVolume = _source.volume;
                _baseBlend = _source.spatialBlend;
                _changed = true;
            }

            // The source volume never exceeds 1; the post-mixer gain carries the rest.
            float desiredVolume = Mathf.Lerp(_baseVolume, target, _stare);
            _source.volume = Mathf.Min(desiredVolume, 1f);
            SetGain(Mathf.Max(desiredVolume, 1f));
            _source.spatialBlend = Mathf.Lerp(_baseBlend, 0f, _stare);
        }

        private void SetGain(float gain)
        {
            if (_gain != null)
            {
                _gain.Target = gain;
            }
        }

        // Only put the source back as this instance found it.
        private void RestoreSource()
        {
            if (!_changed)
            {
                return;
            }

            _changed = false;
            if (_source != null && !OwnsSource)
            {
                _source.volume = _baseVolume;
                _source.spatialBlend = _baseBlend;
            }
        }
    }

    // Post-mixer gain (OnAudioFilterRead on the poster's audio host) so targets above
    // 1x are possible. The value fades across the chunk to avoid steps, and the
    // result is soft-limited.
    internal sealed class StareGain : MonoBehaviour
    {
        /// <summary>
        /// Written from the main thread and read on the audio thread in OnAudioFilterRead, hence
        /// volatile.
        /// </summary>
        private volatile float _target = 1f;
        private float _applied = 1f;

        internal float Target
        {
            get { return _target; }
            set { _target = value; }
        }

        internal static StareGain On(GameObject host)
        {
            StareGain gain = host.GetComponent<StareGain>();
            // Reuses an existing filter so a shared host never gets two gains multiplying.
            return gain != null ? gain : host.AddComponent<StareGain>();
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            float target = _target;
            float from = _applied;
            // Gains at or below unity are carried by source volume; samples pass untouched and the
            // ramp restarts from 1.
            if (from <= 1f && target <= 1f)
            {
                _applied = 1f;
                return;
            }

            // One gain step per frame keeps all channels of a frame at the same gain, e.g. 2048
            // stereo samples are 1024 frames, and a ramp from 1 to 2 adds about 0.001 per frame.
            int frames = channels > 0 ? data.Length / channels : data.Length;
            if (frames <= 0)
            {
                return;
            }

            float step = (target - from) / frames;
            int index = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                from += step;
                for (int channel = 0; channel < channels; channel++)
                {
                    data[index] = SoftLimit(data[index] * from);
                    index++;
                }
            }

            // The next chunk ramps from here, so the gain never jumps at chunk boundaries.
            _applied = target;
        }

        // Linear up to the knee, then a tanh soft knee that stays below the +-1 ceiling.
        private const float LimiterKnee = 0.8f;

        private static float SoftLimit(float x)
        {
            float magnitude = Math.Abs(x);
            if (magnitude <= LimiterKnee)
            {
                return x;
            }

            // Example: 1.2 maps to 0.8 + 0.2*tanh(2), about 0.993; the output never reaches 1.
            const float HeadRoom = 1f - LimiterKnee;
            float limited = LimiterKnee
                + HeadRoom * (float)Math.Tanh((magnitude - LimiterKnee) / HeadRoom);
            return x < 0f ? -limited : limited;
        }
    }
}
