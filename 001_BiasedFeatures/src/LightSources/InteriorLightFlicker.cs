using System.Collections.Generic;
using BepInEx.Logging;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BiasedFeatures.LightSources
{
    /// <summary>Makes a few of the lights inside the facility flicker.</summary>
    ///
    /// <remarks>
    /// A share of the fixtures is drawn from the map seed for each period of the day. Drawn fixtures are
    /// spaced apart and kept away from the entrance.
    ///
    /// Each drawn fixture runs a schedule of quiet stretches and bursts of flicker. The schedule is seeded
    /// from the map, the fixture and the shared clock, so every player sees the same thing.
    /// </remarks>
    internal static class InteriorLightFlicker
    {
        private static readonly int On = Animator.StringToHash("on");
        private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        private static readonly List<Animator> Witnesses = new List<Animator>();
        private const float Spacing = 12.0f;
        private const float SelectSpacing = 22.0f;
        private const float SelectShare = 0.12f;
        private const int NeighbourTiles = 3;
        private const float EntranceRadius = 40.0f;
        private const double ReliefMinSeconds = 6.0;
        private const double ReliefMaxSeconds = 8.0;
        private const double FlickerMinSeconds = 3.0;
        private const double FlickerMaxSeconds = 5.0;
        private const float FastShare = 0.15f;
        private const float ShuffleAfternoonMinutes = 900f;
        private const float ShuffleNightMinutes = 1320f;
        private const float RetireSeconds = 0.4f;
        private const float FastDarkLevel = 0.5f;
        private const float SlowOutChance = 0.5f;
        private const float SlowDarkLevel = 0.25f;
        private const float SpreadStart = 0.3f;
        private const double BlockSeconds = 120.0;

        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly List<Entry> Outs = new List<Entry>(); // The fixtures currently dimmed.
        private static readonly HashSet<int> Known = new HashSet<int>();
        private static readonly List<Light> Scratch = new List<Light>();
        private static readonly HashSet<int> Taken = new HashSet<int>();
        private static readonly List<Entry> All = new List<Entry>(); // Every known fixture.
        private static readonly List<Entry> Retiring = new List<Entry>(); // Fixtures no longer drawn that are still fading back in.
        private static int _epoch = -1;
        private static float _nextPower;
        private static bool _power = true;
        private static Vector3? _entrance; // Where the players come back inside.
        private static Vector3? _arrival; // Where they arrive through the door.
        private const float EntranceWaitSeconds = 20.0f;
        private const float RescanSeconds = 2.0f;
        private const float SteadyRescanSeconds = 15.0f;
        private const float LampReach = 4.0f;
        private const float BulbReach = 1.2f;

        /// <summary>
        /// One light of a fixture, with the values captured when the fixture started dimming.
        /// </summary>
        private sealed class Member
        {
            public Light Light = null!;
            public HDAdditionalLightData Data = null!;
            public float Baseline;
            public float VolumetricBaseline;
            public float RangeBaseline;
        }

        /// <summary>
        /// Lights within 1.6 m of a fixture's first light, dimmed together, along with their
        /// schedule state.
        /// </summary>
        private sealed class Entry
        {
            public readonly List<Member> Members = new List<Member>();
            public Vector3 Position;
            public int Key;
            public int Rank;

            public System.Random? Rng;
            public long TimeBlock = -1;
            public double Until;
            public bool Dark;
            /// <summary>
            /// Each segment holds its end on the shared clock, whether it is an outage, and its
            /// length weight.
            /// </summary>
            public readonly List<(double until, bool dark, double weight)> Segments = new List<(double until, bool dark, double weight)>();
            public double CycleStart;
            public double FlickerStart;
            public double CycleEnd;
            public bool CycleReady;
            public int Segment;
            public bool Flicking;
            public float FadeOutSeconds = 0.08f;
            public float FadeInSeconds = 0.15f;
            /// <summary>
            /// 1 is full brightness. DarkLevel is the lowest the fade goes.
            /// </summary>
            public float Fade = 1f;
            public float DarkLevel;
            public Tile Tile = null!;
            public bool Out;
            public List<(Renderer renderer, int slot, Color color)>? Bulbs;
            public bool Gone => Members.Count == 0;

            /// <summary>
            /// A fixture counts as switched on while any member light is enabled and active.
            /// </summary>
            public bool Switched()
            {
                foreach (var member in Members)
                {
                    if (member.Light != null && member.Light.enabled && member.Light.gameObject.activeInHierarchy)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Destroyed Unity objects compare equal to null, so lights removed with the level drop
            /// out here.
            /// </summary>
            public void Prune()
            {
                for (int m = Members.Count - 1; m >= 0; m--)
                {
                    if (Members[m].Light == null || Members[m].Data == null)
                    {
                        Members.RemoveAt(m);
                    }
                }
            }

            public void Show(float fade, float floor = 0f)
            {
                // The range shrinks with the fade, eased, and less so the shallower the dark level.
                float drain = floor < 1f ? Mathf.Clamp01((fade - floor) / (1f - floor)) : 1f, drainEase = drain * drain * (3f - 2f * drain);
                // The range shrinks least for shallow dims. Floor 0 at fade 0 gives 0.3, floor
                // 0.25 at fade 0.25 gives 0.475, and floor 0.5 at fade 0.5 gives 0.65.
                float range = Mathf.Lerp(Mathf.Lerp(SpreadStart, 1f, drainEase), 1f, floor);
                if (fade >= 1f)
                {
                    if (Out)
                    {
                        Release();
                    }
                    return;
                }
                if (!Out)
                {
                    foreach (var member in Members)
                    {
                        // Baselines are taken only when the fixture starts dimming, so each frame
                        // scales the original values and not values already dimmed. Any change
                        // made to these values while dimmed is overwritten on release.
                        member.Baseline = member.Data.lightDimmer;
                        member.VolumetricBaseline = member.Data.volumetricDimmer;
                        member.RangeBaseline = member.Light.range;
                    }
                    // The glowing surfaces of the fixture dim along with the light.
                    FindBulbs();
                    Out = true;
                }
                foreach (var member in Members)
                {
                    if (member.Data == null)
                    {
                        continue;
                    }
                    member.Data.lightDimmer = member.Baseline * fade;
                    member.Data.volumetricDimmer = member.VolumetricBaseline * fade;
                    if (member.Light != null && member.RangeBaseline > 0f)
                    {
                        member.Light.range = member.RangeBaseline * range;
                    }
                }
                // And the bulb follows the cone, so what goes out is the whole fixture.
                if (Bulbs != null)
                {
                    foreach (var bulb in Bulbs)
                    {
                        var mesh = bulb.renderer;
                        int slot = bulb.slot;
                        var color = bulb.color;
                        if (mesh == null)
                        {
                            continue;
                        }
                        Block.Clear();
                        // Reading the renderer's block first keeps the slot's other overrides.
                        // Only the emissive colour is replaced.
                        mesh.GetPropertyBlock(Block, slot);
                        // The colour is the one read from the shared material when the fixture
                        // started dimming, scaled by the fade.
                        Block.SetColor(EmissiveColor, color * fade);
                        mesh.SetPropertyBlock(Block, slot);
                    }
                }
            }

            public void Release()
            {
                Out = false;
                foreach (var member in Members)
                {
                    if (member.Data == null)
                    {
                        continue;
                    }
                    member.Data.lightDimmer = member.Baseline;
                    member.Data.volumetricDimmer = member.VolumetricBaseline;
                    if (member.Light != null && member.RangeBaseline > 0f)
                    {
                        member.Light.range = member.RangeBaseline;
                    }
                }
                if (Bulbs == null)
                {
                    return;
                }
                foreach (var bulb in Bulbs)
                {
                    var mesh = bulb.renderer;
                    int slot = bulb.slot;
                    if (mesh != null)
                    {
                        // Passing null drops the whole block on that slot, not just the emissive
                        // override.
                        mesh.SetPropertyBlock(null, slot);
                    }
                }
            }

            // The emissive surfaces near each light of this fixture. A small prop with few lights is searched
            // whole with a wider reach; otherwise only the light's own parent is searched, unless that is the tile.
            private void FindBulbs()
            {
                Bulbs = new List<(Renderer, int, Color)>();
                foreach (var member in Members)
                {
                    if (member.Light == null)
                    {
                        continue;
                    }
                    var origin = member.Light.transform.position;
                    var prop = member.Light.GetComponentInParent<Animator>();
                    float reach = BulbReach;
                    Transform scope;
                    const int ClusterLimit = 4; // The lamps in a row share one prop.
                    // A lamp prop is searched whole only when its animator is not on the tile and
                    // it holds at most four lights, counting inactive ones.
                    bool lean = prop != null
                        && prop.GetComponent<Tile>() == null
                        && prop.GetComponentsInChildren<Light>(true).Length <= ClusterLimit;
                    if (lean)
                    {
                        scope = prop!.transform;
                        reach = LampReach;
                    }
                    else
                    {
                        var parent = member.Light.transform.parent;
                        // The emitter can sit loose at the root of the prefab, where its parent is the tile and
                        // not the lamp; taking that root would put the whole tile in scope.
                        scope = parent != null && parent.GetComponent<Tile>() == null
                            ? parent : member.Light.transform;
                    }
                    // Only active renderers are taken.
                    foreach (var renderer in scope.GetComponentsInChildren<Renderer>(false))
                    {
                        if (renderer == null || renderer is ParticleSystemRenderer)
                        {
                            continue; // Particles are not part of the lamp.
                        }
                        // Only renderers within reach of the light itself.
                        if ((renderer.bounds.ClosestPoint(origin) - origin).sqrMagnitude > reach * reach)
                        {
                            continue;
                        }
                        var materials = renderer.sharedMaterials;
                        for (int slot = 0; slot < materials.Length; slot++)
                        {
                            var material = materials[slot];
                            if (material == null || !material.HasProperty(EmissiveColor))
                            {
                                continue;
                            }
                            var color = material.GetColor(EmissiveColor);
                            // Slots with near-black emission are skipped, as they have next to no
                            // glow to dim.
                            if (color.maxColorComponent > 0.05f)
                            {
                                Bulbs.Add((renderer, slot, color));
                            }
                        }
                    }
                }
            }
        }

        public static void Enable()
        {
            // Only one runner is ever created, and later calls do nothing.
            if (_runner != null) { return; }

            _runner = new GameObject("BiasedFeatures.LightSources") { hideFlags = HideFlags.HideAndDontSave };
            // HideAndDontSave together with DontDestroyOnLoad keeps the runner alive across scene
            // loads.
            Object.DontDestroyOnLoad(_runner);
            _runner.AddComponent<InteriorLightFlickerRunner>();
            BiasedFeatures.Logger.LogDebug("Light Sources: runner created.");
        }

        internal static void Tick()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Run();
            }
            catch (System.Exception ex)
            {
                // The flag is static and never cleared, so one exception turns the feature off
                // until the game restarts. Restore is still tried, to give dimmed lights back
                // their values.
                _failed = true;
                BiasedFeatures.Logger.LogError($"Flicker Interior Lights failed and has been switched off until the game is restarted: {ex}");
                try { Restore(); } catch (System.Exception cleanup) { BiasedFeatures.Logger.LogError("Flicker Interior Lights could not clean up completely: " + cleanup.Message); }
            }
        }

        private static void Run()
        {
            var settings = BiasedFeatures.Settings;
            if (settings == null || !settings.FlickerInteriorLights.Value)
            {
                // Restore runs once when the option is turned off. With nothing held, it is
                // skipped every frame.
                if (Entries.Count > 0 || Outs.Count > 0 || All.Count > 0)
                {
                    Restore();
                }
                return;
            }
            // The level is looked at again now and then for tiles not seen yet.
            float now = Time.time;
            if (now >= _nextRescan)
            {
                Rescan(now);
                // Every 2 s while no fixture is drawn, every 15 s once some are.
                _nextRescan = now + (Entries.Count > 0 ? SteadyRescanSeconds : RescanSeconds);
            }
            // The fixtures that flicker change with the time of day.
            if (All.Count > 0)
            {
                int epoch = CurrentEpoch();
                if (epoch != _epoch)
                {
                    _epoch = epoch;
                    Reselect();
                    BiasedFeatures.Logger.LogInfo($"Flicker Interior Lights: the fixtures that flicker have been drawn again for the {(epoch == 0 ? "morning" : epoch == 1 ? "afternoon (after 3 PM)" : "night (after 10 PM)")}: {Entries.Count} of {All.Count}.");
                }
            }
            // Fixtures no longer drawn fade back to full brightness.
            for (int i = Retiring.Count - 1; i >= 0; i--)
            {
                var entry = Retiring[i];
                entry.Prune();
                // A retiring fixture leaves the list once it is gone or back at full brightness.
                if (entry.Gone || !entry.Out)
                {
                    Retiring.RemoveAt(i);
                    Outs.Remove(entry);
                    continue;
                }
                // A full swing takes 0.4 s. Starting from 0.25, the fade is back to full in 0.3 s.
                entry.Fade = Mathf.Min(1f, entry.Fade + Time.deltaTime / RetireSeconds);
                entry.Show(entry.Fade, entry.DarkLevel);
                if (!entry.Out)
                {
                    Retiring.RemoveAt(i);
                    Outs.Remove(entry);
                }
            }
            if (Entries.Count == 0)
            {
                return;
            }

            // One clock for everyone: a late joiner draws the same cut the rest of the room is on.
            double time = Clock();
            bool power = PowerOn(now);

            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var entry = Entries[i];
                entry.Prune();
                if (entry.Gone)
                {
                    if (entry.Out)
                    {
                        Outs.Remove(entry);
                    }
                    Entries.RemoveAt(i);
                    continue;
                }

                bool lit = power && entry.Switched() && IsDark(entry, time);
                // The fade snaps to full, so Show releases the fixture in the same frame.
                if (!power || !entry.Switched())
                {
                    // With the power off or the lamp switched off, nothing is dimmed.
                    entry.Fade = 1f;
                }
                else if (lit)
                {
                    // The fade falls at 1 / FadeOutSeconds per second and stops at DarkLevel. With
                    // 0.08 s and a 16 ms frame, that is 0.2 per frame.
                    entry.Fade = Mathf.Max(entry.DarkLevel, entry.Fade - Time.deltaTime / entry.FadeOutSeconds);
                }
                else
                {
                    entry.Fade = Mathf.Min(1f, entry.Fade + Time.deltaTime / entry.FadeInSeconds);
                }
                // Outs has to follow Out exactly, because Restore only releases what Outs holds.
                bool wasOut = entry.Out;
                entry.Show(entry.Fade, entry.DarkLevel);
                if (entry.Out && !wasOut)
                {
                    Outs.Add(entry);
                }
                else if (!entry.Out && wasOut)
                {
                    Outs.Remove(entry);
                }
            }
        }

        // One clock for the whole room: a player who joins late reads the same cut of the pattern as everyone else.
        private static double Clock()
        {
            var net = NetworkManager.Singleton;
            if (net != null && net.IsListening)
            {
                // Server time is used only while networking is running. Otherwise the local clock
                // is used.
                return net.ServerTime.Time;
            }
            return Time.timeAsDouble;
        }

        // A fixed mix, so the same inputs give the same number in every build and on every machine.
        private static int Mix(int a, int b, int c)
        {
            // The products overflow and wrap, and the wrapped value is what is mixed.
            int h = a * 73856093 ^ b * 19349663 ^ c * 83492791;
            int x = (h ^ (h >> 15)) * 739982445;
            return x ^ (x >> 12);
        }

        // The facility's own number for this day, on both sides of the room.
        private static int Seed => StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;

        // Whether this light is out right now. The offset comes from the fixture, and the schedule is seeded
        // per time block, so lights picked up in the middle of a run reach the same answer.
        private static bool IsDark(Entry entry, double time)
        {
            // The offset is the low 16 bits of the key taken as a share of the block, so each
            // fixture's blocks begin at their own point. With those bits at 32768 the offset is 60
            // s. At time 250 that gives block floor(310 / 120) = 2 and an anchor of 180.
            double offset = (entry.Key & 0xFFFF) / 65536.0 * BlockSeconds;
            long block = (long)System.Math.Floor((time + offset) / BlockSeconds);
            double anchor = block * BlockSeconds - offset;
            if (entry.TimeBlock != block || entry.Rng == null)
            {
                entry.TimeBlock = block;
                // The block is passed as its low 31 bits and the bits above them, so a block
                // number beyond int range still changes the seed. Seed + Key is allowed to wrap.
                entry.Rng = new System.Random(Mix(Seed + entry.Key, (int)(block & 0x7FFFFFFF), (int)(block >> 31)));
                entry.CycleReady = false;
                entry.CycleStart = anchor;
            }
            // Cycles are built forward until one covers the current time.
            for (int guard = 0; (!entry.CycleReady || time >= entry.CycleEnd) && guard < 64; guard++)
            {
                if (entry.CycleReady)
                {
                    PlayBurst(entry, entry.CycleEnd);
                    entry.CycleStart = entry.CycleEnd;
                }
                NewCycle(entry);
            }
            // Before the burst starts the light stays lit and the burst state is reset, so the
            // next burst starts again from its first stage.
            if (time < entry.FlickerStart)
            {
                entry.Flicking = false;
                entry.Dark = false;
                return false;
            }
            PlayBurst(entry, time);
            return entry.Dark;
        }

        // Draws the burst's stages up to the given time. At a cycle's end it draws the rest of them,
        // so the stream enters the next cycle in the same state for everyone.
        private static void PlayBurst(Entry entry, double time)
        {
            if (!entry.Flicking)
            {
                entry.Flicking = true;
                entry.Segment = 0;
                entry.Dark = false;
                // The first stage is a lit one, so the first toggle turns the light dark.
                entry.Until = entry.FlickerStart + Stage(entry, entry.FlickerStart, false);
            }
            // Each step flips between lit and dark and adds that stage's length. No stage is
            // shorter than 8 ms, so a 5 s burst needs at most about 625 steps, far below the
            // ceiling.
            for (int guard = 0; entry.Until <= time && guard < 4000; guard++)
            {
                entry.Dark = !entry.Dark;
                entry.Until += Stage(entry, entry.Until, entry.Dark);
            }
        }

        // A quiet stretch, then a burst of two or three slow dims and one or more fast outages in shuffled
        // order, each given its weighted share of the burst.
        private static void NewCycle(Entry entry)
        {
            var random = entry.Rng!;
            double flicking = Range(random, FlickerMinSeconds, FlickerMaxSeconds);
            entry.FlickerStart = entry.CycleStart + Range(random, ReliefMinSeconds, ReliefMaxSeconds);
            entry.CycleEnd = entry.FlickerStart + flicking;
            entry.CycleReady = true;
            entry.Flicking = false;
            entry.Segment = 0;
            entry.Segments.Clear();
            // Next excludes its upper bound. This gives two or three slow dims and between one
            // outage and as many outages as slow dims.
            int flicks = random.Next(2, 4), outages = random.Next(1, flicks + 1);
            // Slow dims share 85% of the burst and outages the other 15%. In a 4 s burst with two
            // outages, those outages get 0.6 s together.
            double[] relief = Split(random, flicks, 1.0 - FastShare);
            double[] output = Split(random, outages, FastShare);
            var order = new List<bool>(); // false: a slow dim, true: an outage
            for (int i = 0; i < flicks; i++) { order.Add(false); }
            for (int i = 0; i < outages; i++) { order.Add(true); }
            for (int i = order.Count - 1; i > 0; i--)
            {
                int swap = random.Next(0, i + 1);
                (order[i], order[swap]) = (order[swap], order[i]);
            }
            double until = entry.FlickerStart;
            int ri = 0, oi = 0;
            foreach (bool outage in order)
            {
                // Segment ends are running sums from the start of the burst, so the last one falls
                // on CycleEnd.
                until += flicking * (outage ? output[oi++] : relief[ri++]);
                // The third value, 0.6 to 1.6, scales every stage length drawn inside this
                // segment.
                entry.Segments.Add((until, outage, Range(random, 0.6, 1.6)));
            }
        }

        // Gaps of different widths, squeezed or stretched to fit the stretch they are given.
        private static double[] Split(System.Random random, int parts, double total)
        {
            var weights = new double[parts];
            double sum = 0.0;
            for (int i = 0; i < parts; i++)
            {
                weights[i] = Range(random, 0.5, 1.5);
                sum += weights[i];
            }
            for (int i = 0; i < parts; i++)
            {
                // Weights of 0.5 to 1.5 are scaled to sum to total: 0.5 and 1.5 with a total of
                // 0.85 become 0.2125 and 0.6375.
                weights[i] = weights[i] / sum * total;
            }
            return weights;
        }

        // How long this cut runs on, with the depth and the fade in and out that this stage calls for.
        // Gaps are drawn from the one stream as their own cuts reach, so a late light reads the same numbers.
        private static double Stage(Entry entry, double at, bool dark)
        {
            var random = entry.Rng!;
            // The segment only moves forward. Past the last segment's end, the last segment keeps
            // applying.
            while (entry.Segment < entry.Segments.Count - 1 && entry.Segments[entry.Segment].until <= at)
            {
                entry.Segment++;
            }
            var (_, outage, weight) = entry.Segments.Count > 0
                ? entry.Segments[entry.Segment] : (0.0, false, 1.0);
            // DarkLevel is the floor the fade stops at in Run and the floor Show eases the range
            // against. An outage only drops to half brightness and a slow dim to a quarter, but
            // half of the slow dark stages go fully out.
            entry.DarkLevel = outage ? FastDarkLevel : SlowDarkLevel;
            if (outage)
            {
                entry.FadeOutSeconds = (float)Range(random, 0.025, 0.08);
                entry.FadeInSeconds = (float)Range(random, 0.04, 0.12);
                // The 8 ms floor keeps every stage positive, so the toggle loop in IsDark always
                // moves forward.
                return System.Math.Max(0.008, (dark ? Range(random, 0.010, 0.05) : Range(random, 0.010, 0.040)) * weight);
            }
            entry.FadeOutSeconds = (float)Range(random, 0.05, 0.16);
            entry.FadeInSeconds = (float)Range(random, 0.10, 0.40);
            if (dark)
            {
                if (random.NextDouble() < SlowOutChance)
                {
                    entry.DarkLevel = 0f;
                }
                // 8% of slow dark stages are long ones of 0.6 to 1.2 s.
                return (random.NextDouble() < 0.08 ? Range(random, 0.6, 1.2) : Range(random, 0.10, 0.40)) * weight;
            }
            return Range(random, 0.15, 0.80) * weight;
        }

        private static double Range(System.Random random, double min, double max)
        {
            return min + (max - min) * random.NextDouble();
        }

        // The power counts as off when more of the watched switches are off than on.
        private static bool PowerOn(float now)
        {
            // The switches are read at most every 0.25 s. Between reads the last answer is
            // returned.
            if (now < _nextPower)
            {
                return _power;
            }
            _nextPower = now + 0.25f;
            int switched = 0;
            int out_ = 0;
            for (int i = Witnesses.Count - 1; i >= 0; i--)
            {
                var animator = Witnesses[i];
                if (animator == null)
                {
                    Witnesses.RemoveAt(i);
                    continue;
                }
                if (animator.GetBool(On))
                {
                    switched++;
                }
                else
                {
                    out_++;
                }
            }
            // No witnesses at all, or a tie, counts as power on.
            _power = switched + out_ == 0 || switched >= out_;
            return _power;
        }

        private static Animator? PowerSwitch(Light light)
        {
            var animator = light.GetComponentInParent<Animator>();
            // Only an active animator with a controller and a bool parameter named "on" counts as
            // a switch.
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
            {
                return null;
            }
            foreach (var parameter in animator.parameters)
            {
                if (parameter.nameHash == On && parameter.type == AnimatorControllerParameterType.Bool)
                {
                    return animator;
                }
            }
            return null;
        }

        private static Vector3? FindInteriorEntrance()
        {
            Vector3? found = null;
            var points = Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None);
            foreach (var point in points)
            {
                // Only points with entranceId 0 that are not isEntranceToBuilding are considered.
                if (point == null || point.entranceId != 0 || point.isEntranceToBuilding)
                {
                    continue;
                }
                // Positions are compared in whole centimetres, so tiny float differences cannot
                // change the winner.
                var position = point.transform.position;
                // Two doors would give two different answers, so the lowest by x and then by z wins, the same every time.
                if (!found.HasValue || Mathf.RoundToInt(position.x * 100f) < Mathf.RoundToInt(found.Value.x * 100f)
                    || (Mathf.RoundToInt(position.x * 100f) == Mathf.RoundToInt(found.Value.x * 100f)
                    && Mathf.RoundToInt(position.z * 100f) < Mathf.RoundToInt(found.Value.z * 100f)))
                {
                    found = position;
                    // Where they stand having come through: behind the door, somewhere close, and not at the point itself.
                    _arrival = point.entrancePoint != null ? point.entrancePoint.position : null;
                }
            }
            return found;
        }

        // Only tiles not seen before are examined, so fixtures already known keep their place.
        private static void Rescan(float now)
        {
            var found = Object.FindObjectsByType<Tile>(FindObjectsSortMode.None);
            if (found.Length == 0)
            {
                // Nothing generated yet, or the scene moved on: everything held so far is released.
                if (Entries.Count > 0 || Witnesses.Count > 0 || All.Count > 0)
                {
                    Restore();
                }
                // Clearing Known lets the tiles of the next level be scanned from scratch.
                Known.Clear();
                return;
            }
            // Nothing is taken before the dungeon has finished generating.
            var manager = RoundManager.Instance;
            if (manager == null || !manager.dungeonCompletedGenerating)
            {
                return;
            }

            // The stored entrance is reused only while tiles are known. Otherwise it is looked up
            // again.
            var entrance = _entrance.HasValue && Known.Count > 0 ? _entrance : FindInteriorEntrance();
            if (!entrance.HasValue && _entranceWaitStart < 0f)
            {
                _entranceWaitStart = now;
            }
            // Scanning waits up to 20 s for an entrance. After that it goes on with none, and no
            // fixture is kept away from the entrance.
            if (!entrance.HasValue && now - _entranceWaitStart < EntranceWaitSeconds)
            {
                return;
            }
            _entrance = entrance;

            var seen = new List<(Light light, HDAdditionalLightData data)>();
            foreach (var tile in found)
            {
                // Known.Add is false for a tile seen before, so that tile's lights are never
                // collected twice.
                if (tile == null || !Known.Add(tile.GetInstanceID()))
                {
                    continue;
                }
                Scratch.Clear();
                tile.GetComponentsInChildren(true, Scratch);
                foreach (var light in Scratch)
                {
                    // Inactive lights are included. Directional lights and lights without HD light
                    // data are not.
                    if (light == null || light.type == LightType.Directional || !light.TryGetComponent(out HDAdditionalLightData data))
                    {
                        continue;
                    }
                    seen.Add((light, data));
                }
            }
            // GetComponentsInChildren order changes between builds, which would change which lamps are picked.
            seen.Sort((a, b) =>
            {
                var pa = a.light.transform.position;
                var pb = b.light.transform.position;
                int c = Mathf.RoundToInt(pa.x * 100f).CompareTo(Mathf.RoundToInt(pb.x * 100f));
                if (c == 0) { c = Mathf.RoundToInt(pa.z * 100f).CompareTo(Mathf.RoundToInt(pb.z * 100f)); }
                if (c == 0) { c = Mathf.RoundToInt(pa.y * 100f).CompareTo(Mathf.RoundToInt(pb.y * 100f)); }
                return c;
            });

            // Lights close together form one fixture and switch together.
            var fixtures = new List<Entry>();
            foreach (var (light, data) in seen)
            {
                var position = light.transform.position;
                Entry? entry = null;
                foreach (var existing in fixtures)
                {
                    // A light joins the first fixture whose first light lies within 1.6 m.
                    // Grouping therefore follows the sorted order and does not chain from light to
                    // light.
                    if ((existing.Position - position).sqrMagnitude < FixtureReach * FixtureReach)
                    {
                        entry = existing;
                        break;
                    }
                }
                if (entry == null)
                {
                    entry = new Entry
                    {
                        Position = position,
                        Tile = light.GetComponentInParent<Tile>()!,
                        Key = Mix(Mathf.RoundToInt(position.x * 100f), Mathf.RoundToInt(position.y * 100f), Mathf.RoundToInt(position.z * 100f)),
                    };
                    fixtures.Add(entry);
                }
                entry.Members.Add(new Member { Light = light, Data = data });
            }
            if (fixtures.Count == 0)
            {
                return;
            }
            // New fixtures join the ones already known and the draw is made again over all of
            // them, so a later scan can change which fixtures flicker.
            All.AddRange(fixtures);
            _epoch = CurrentEpoch();
            Reselect();
        }

        // Three periods of the day: the morning's lamps, then fresh ones in the afternoon and again at night.
        private static int CurrentEpoch()
        {
            var clock = TimeOfDay.Instance;
            if (clock == null)
            {
                // Without a clock the last period is kept, or the morning if there is none yet.
                return System.Math.Max(0, _epoch);
            }
            // Minutes since midnight, with the day starting at 6:00: 900 is 3 PM and 1320 is 10
            // PM. With 18 hours and half the day gone, 0.5 * 60 * 18 + 360 = 900, which is the
            // afternoon.
            float minutes = clock.normalizedTimeOfDay * 60f * clock.numberOfHours + 360f;
            if (minutes >= ShuffleNightMinutes)
            {
                return 2;
            }
            return minutes >= ShuffleAfternoonMinutes ? 1 : 0;
        }

        // Draws the fixtures for the current period; the fixtures not drawn watch the power switches.
        private static void Reselect()
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                All[i].Prune();
                if (All[i].Gone)
                {
                    if (All[i].Out)
                    {
                        Outs.Remove(All[i]);
                    }
                    All.RemoveAt(i);
                }
            }
            var previous = new List<Entry>(Entries);
            Witnesses.Clear();
            Draw(_epoch);
            foreach (var entry in Entries)
            {
                // Fixtures drawn again leave Retiring, so only one loop drives each fixture.
                Retiring.Remove(entry);
            }
            // A fixture no longer drawn forgets its schedule and fades back in if it is still dimmed.
            foreach (var entry in previous)
            {
                if (Entries.Contains(entry))
                {
                    continue;
                }
                entry.Dark = false;
                // Without its stream, a fixture drawn again later is seeded afresh by IsDark.
                entry.Rng = null;
                entry.TimeBlock = -1;
                entry.CycleReady = false;
                entry.Flicking = false;
                if (entry.Out && !Retiring.Contains(entry))
                {
                    Retiring.Add(entry);
                }
            }
            foreach (var entry in All)
            {
                if (Entries.Contains(entry))
                {
                    continue;
                }
                // Each undrawn fixture gives one vote through its first light's animator. A prop
                // shared by several fixtures therefore votes several times.
                var animator = entry.Members.Count > 0 ? PowerSwitch(entry.Members[0].Light) : null;
                if (animator != null)
                {
                    Witnesses.Add(animator);
                }
            }
        }

        private static void Draw(int epoch)
        {
            Entries.Clear();
            Taken.Clear();
            HashSet<Entry>? avoid = null;
            if (epoch > 0)
            {
                // The previous period is drawn first only so its picks can be sorted to the end.
                // Only the period just before is avoided, and its picks are still taken if nothing
                // else fits.
                Draw(epoch - 1);
                avoid = new HashSet<Entry>(Entries);
                Entries.Clear();
                Taken.Clear();
            }
            foreach (var entry in All)
            {
                // Ranks are written after the recursive call, which has already put its own ranks
                // into the same field.
                entry.Rank = Mix(Seed, entry.Key, 7 + epoch * 1013);
            }
            var candidates = new List<Entry>(All);
            candidates.Sort((a, b) =>
            {
                int fa = avoid != null && avoid.Contains(a) ? 1 : 0, fb = avoid != null && avoid.Contains(b) ? 1 : 0;
                // Equal ranks fall back to the key, so the order never depends on list order.
                return fa != fb ? fa.CompareTo(fb) : a.Rank == b.Rank ? a.Key.CompareTo(b.Key) : a.Rank.CompareTo(b.Rank);
            });
            // At least one, otherwise 12% rounded up: 40 fixtures give ceil(4.8) = 5. Fewer are
            // drawn when the entrance, tile and spacing rules leave too few.
            int target = Mathf.Max(1, Mathf.CeilToInt(candidates.Count * SelectShare));
            foreach (var candidate in candidates)
            {
                if (Entries.Count >= target)
                {
                    break;
                }
                if (Chosen(candidate))
                {
                    Entries.Add(candidate);
                    Claim(candidate.Tile);
                }
            }
        }

        private static bool Chosen(Entry entry)
        {
            // Fixtures within 40 m of the entrance or of the arrival point are never drawn.
            if (_entrance.HasValue && (entry.Position - _entrance.Value).sqrMagnitude < EntranceRadius * EntranceRadius)
            {
                return false;
            }
            if (_arrival.HasValue && (entry.Position - _arrival.Value).sqrMagnitude < EntranceRadius * EntranceRadius)
            {
                return false;
            }
            if (entry.Tile != null && Taken.Contains(entry.Tile.GetInstanceID()))
            {
                return false;
            }
            // Drawn fixtures are at least 22 m apart.
            float spacing = SelectSpacing * SelectSpacing;
            foreach (var chosen in Entries)
            {
                if ((chosen.Position - entry.Position).sqrMagnitude < spacing)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Claim(Tile? tile)
        {
            if (tile == null)
            {
                return;
            }
            var frontier = new List<Tile> { tile };
            Taken.Add(tile.GetInstanceID());
            // The search goes breadth-first out to three doorway steps. The tile and its
            // neighbours within that distance are then closed to further draws.
            for (int step = 0; step < NeighbourTiles && frontier.Count > 0; step++)
            {
                var next = new List<Tile>();
                foreach (var current in frontier)
                {
                    if (current == null)
                    {
                        continue;
                    }
                    foreach (var doorway in current.UsedDoorways)
                    {
                        var connected = doorway != null && doorway.ConnectedDoorway != null ? doorway.ConnectedDoorway.Tile : null;
                        // Taken.Add is false for a claimed tile, so no tile is visited twice.
                        if (connected != null && Taken.Add(connected.GetInstanceID()))
                        {
                            next.Add(connected);
                        }
                    }
                }
                frontier = next;
            }
        }

        private static void Restore()
        {
            // Dimmed fixtures are released before the lists are cleared, so their lights get back
            // the values captured when they dimmed.
            foreach (var entry in Outs)
            {
                entry.Release();
            }
            Outs.Clear();
            Entries.Clear();
            All.Clear();
            Retiring.Clear();
            _epoch = -1;
            Taken.Clear();
            Witnesses.Clear();
            _entrance = null;
            _arrival = null;
            // Resetting the wait gives the next level its own 20 s to find an entrance.
            _entranceWaitStart = -1f;
            Known.Clear();
        }

        private static float _entranceWaitStart = -1f;
        private static float _nextRescan;
        private const float FixtureReach = 1.6f;
        private static GameObject? _runner;
        private static bool _failed;
    }
}
