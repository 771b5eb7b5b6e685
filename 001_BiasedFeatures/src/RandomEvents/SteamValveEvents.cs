using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BiasedFeatures.RandomEvents
{
    /// <summary>
    /// Optional steam-valve events.
    ///
    /// A steam valve may burst when a player walks up to it inside the facility. The chance stays at 0
    /// until noon and then grows as the deadline runs down. The burst is started by setting the valve's
    /// own crack and burst times, so the game's own burst code does the rest.
    ///
    /// The valve's "valveHasBurst" and "valveHasBeenRepaired" flags are private, so they are read by
    /// name. A valve that has already burst or been repaired is left alone.
    /// </summary>
    internal static class SteamValveEvents
    {
        /// <summary>
        /// A player must come within 2 m to get a roll. They must then move more than 3.5 m away
        /// before another approach counts. Between the two radii nothing changes.
        /// </summary>
        private const float TriggerRadius = 2f;
        private const float LeaveRadius = 3.5f;
        private const float TickSeconds = 0.1f;
        /// <summary>
        /// Valves that appear after a scan are picked up only at the next one, up to 5 s later.
        /// </summary>
        private const float RescanSeconds = 5f;
        /// <summary>
        /// Distances are measured from 1 m above the player's position rather than from the feet.
        /// </summary>
        private const float BodyHeight = 1f;

        // The day's progress is minutes since midnight; noon is halfway through it.
        private const float NoonMinutes = 720f;
        private const float MidnightMinutes = 1440f;
        /// <summary>
        /// Clock minutes are the minutes elapsed in the day plus this start time.
        /// </summary>
        private const float DayStartMinutes = 360f;
        private const float EarlyBurstTime = 0.0001f;

        private static GameObject _runner;
        private static bool _failed;
        private static bool _resolved;
        private static FieldInfo _hasBurst;
        private static FieldInfo _hasBeenRepaired;
        private static float _nextTick;
        private static float _nextRescan;

        private static readonly List<SteamValveHazard> Valves = new List<SteamValveHazard>();

        /// <summary>
        /// Player/valve pairs that are close together and have already had their chance on this
        /// approach, so standing next to a valve does not count as walking up to it again.
        /// </summary>
        private static readonly HashSet<long> Near = new HashSet<long>();

        /// <summary>How many separate times a player has walked up to each valve this expedition.</summary>
        private static readonly Dictionary<long, int> Approaches = new Dictionary<long, int>();
        /// <summary>
        /// Instance IDs of valves this feature has burst. They are never rolled again until Reset.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();
        /// <summary>
        /// A copy of Near, so entries can be removed from the set inside the loop.
        /// </summary>
        private static readonly List<long> Scratch = new List<long>();

        public static void Enable()
        {
            if (_runner != null)
            {
                return;
            }
            _runner = new GameObject("BiasedFeatures.RandomEvents") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.AddComponent<SteamValveEventsRunner>();
        }

        internal static void Tick()
        {
            if (_failed || Time.time < _nextTick)
            {
                return;
            }
            // The next tick is scheduled from now, so a slow frame delays it instead of causing
            // extra ticks.
            _nextTick = Time.time + TickSeconds;
            try
            {
                Run();
            }
            catch (Exception e)
            {
                // Any exception switches the feature off for the session. Reset does not clear
                // this flag.
                _failed = true;
                BiasedFeatures.Logger.LogError($"Random Events (steam valves) failed and has been switched off until the game is restarted: {e}");
            }
        }

        private static void Run()
        {
            BiasedConfig settings = BiasedFeatures.Settings;
            StartOfRound round = StartOfRound.Instance;
            TimeOfDay time = TimeOfDay.Instance;

            if (settings == null || !settings.SteamValvesExplodesNearPlayer.Value || round == null || time == null
                || round.inShipPhase || round.allPlayerScripts == null)
            {
                // Leaving the round or switching the setting off clears all counts, so the next
                // expedition starts fresh.
                if (Valves.Count > 0)
                {
                    Reset();
                }
                return;
            }
            // Resolve looks the fields up only once, so its warning is logged at most once.
            if (!Resolve())
            {
                return;
            }
            if (Time.time >= _nextRescan)
            {
                _nextRescan = Time.time + RescanSeconds;
                Valves.Clear();
                Valves.AddRange(UnityEngine.Object.FindObjectsByType<SteamValveHazard>(FindObjectsSortMode.None));
            }
            if (Valves.Count == 0)
            {
                return;
            }

            float chance = ChanceAt(time);
            // The roll depends only on map seed, valve position, player and approach number. The
            // same approach on the same map always rolls the same.
            int seed = round.randomMapSeed;

            foreach (SteamValveHazard valve in Valves)
            {
                if (valve == null || !valve.isActiveAndEnabled || Done.Contains(valve.GetInstanceID()))
                {
                    continue;
                }
                // The vanilla burst already began, or the valve is already repaired.
                if (Flagged(valve, _hasBurst) || Flagged(valve, _hasBeenRepaired))
                {
                    continue;
                }

                long prefix = (long)valve.GetInstanceID() << 8;
                Vector3 valvePosition = valve.transform.position;

                foreach (GameNetcodeStuff.PlayerControllerB player in round.allPlayerScripts)
                {
                    if (player == null || !player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory)
                    {
                        continue;
                    }
                    // The valve instance ID sits in the upper bits and the client ID in the low 8
                    // bits, so IDs 5 and 2 give 0x502. Only the low 8 bits of the client ID are
                    // kept.
                    long key = prefix | ((long)player.playerClientId & 0xFF);
                    float distance = (player.transform.position + Vector3.up * BodyHeight - valvePosition).magnitude;

                    // Going beyond 3.5 m ends the approach, so coming back within 2 m counts as a
                    // new one.
                    if (distance > LeaveRadius)
                    {
                        Near.Remove(key);
                        continue;
                    }
                    // Add returns false when the pair is already near, so there is no second roll
                    // on the same approach.
                    if (distance > TriggerRadius || !Near.Add(key))
                    {
                        continue;
                    }
                    // One chance per approach, not one per tick spent standing there.
                    Approaches.TryGetValue(key, out int count);
                    // count is the number of earlier approaches, 0 on the first, so each approach
                    // gets its own roll.
                    Approaches[key] = count + 1;
                    float roll = Roll(seed, valvePosition, player.playerClientId, count);
                    if (roll < chance)
                    {
                        Burst(valve, player, chance, roll);
                        // Once the valve bursts, no other player is rolled for it.
                        break;
                    }
                }
            }

            // Drop area bookkeeping for valves that have gone.
            if (Near.Count > 64)
            {
                Scratch.Clear();
                Scratch.AddRange(Near);
                foreach (long pair in Scratch)
                {
                    if (!Valves.Exists(v => v != null && (((long)v.GetInstanceID() << 8) == (pair & ~0xFFL))))
                    {
                        Near.Remove(pair);
                    }
                }
            }
        }

        /// <summary>The probability at any moment: 0 until noon, rising to 1 by midnight.</summary>
        private static float ChanceAt(TimeOfDay time)
        {
            float minutesPerDay = 60f * time.numberOfHours;
            // With 18 hours, normalized time 0.5 is 540 + 360 = 900 minutes, giving (900 - 720) /
            // 720 = 0.25. Any time before noon comes out negative and clamps to 0.
            return Mathf.Clamp01((time.normalizedTimeOfDay * minutesPerDay + DayStartMinutes - NoonMinutes) / NoonMinutes);
        }

        private static void Burst(SteamValveHazard valve, GameNetcodeStuff.PlayerControllerB player, float chance, float roll)
        {
            // Recorded before the timers change, so the valve is not rolled again before the game
            // sets its burst flag.
            Done.Add(valve.GetInstanceID());
            valve.valveCrackTime = 0f;
            // The next frame the vanilla timer sees a burst in the past and plays it out.
            valve.valveBurstTime = EarlyBurstTime;
            BiasedFeatures.Logger.LogInfo($"Random Events: a steam valve burst as {player.playerUsername} came within {TriggerRadius:0} m of it (chance {chance:P0}, roll {roll:P0}).");
        }

        // --- fields we read by name ------------------------------------------------------------------

        private static bool Flagged(SteamValveHazard valve, FieldInfo flag)
        {
            // A missing field reads as not set.
            if (flag == null)
            {
                return false;
            }
            object value = flag.GetValue(valve);
            // A value that is not a bool also counts as not set.
            return value is bool b && b;
        }

        // --- the roll --------------------------------------------------------------------------------

        private static float Roll(int seed, Vector3 place, ulong player, int count)
        {
            ulong value = (uint)seed * 0x9E3779B97F4A7C15UL;
            // Positions are rounded to centimetres, so differences smaller than that do not change
            // the roll.
            value ^= (uint)Mathf.RoundToInt(place.x * 100f);
            value = Mix(value);
            value ^= (uint)Mathf.RoundToInt(place.y * 100f);
            value = Mix(value);
            value ^= (uint)Mathf.RoundToInt(place.z * 100f);
            value = Mix(value);
            value ^= player + 1UL;
            value = Mix(value);
            value ^= (uint)(count + 1);
            value = Mix(value);
            // The top 24 bits over 2^24 give a value in [0, 1) that a float holds exactly;
            // 0x800000 gives 0.5. A chance of 1 therefore always bursts, and 0 never does.
            return (value >> 40) / 16777216f;
        }

        private static ulong Mix(ulong z)
        {
            z += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        // --- fields we read by name --------------------------------------------------------------

        private static bool Resolve()
        {
            if (_resolved)
            {
                return _hasBurst != null && _hasBeenRepaired != null;
            }
            _resolved = true;
            _hasBurst = typeof(SteamValveHazard).GetField("valveHasBurst", BindingFlags.Instance | BindingFlags.NonPublic);
            _hasBeenRepaired = typeof(SteamValveHazard).GetField("valveHasBeenRepaired", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_hasBurst == null || _hasBeenRepaired == null)
            {
                BiasedFeatures.Logger.LogWarning("Random Events: the game's steam valve no longer has valveHasBurst and valveHasBeenRepaired, so SteamValvesExplodesNearPlayer does nothing.");
                return false;
            }
            return true;
        }

        private static void Reset()
        {
            Valves.Clear();
            Near.Clear();
            Approaches.Clear();
            Done.Clear();
            // Zero makes the next active tick rescan at once.
            _nextRescan = 0;
        }
    }

    internal sealed class SteamValveEventsRunner : MonoBehaviour
    {
        private void LateUpdate() => SteamValveEvents.Tick();
    }
}
