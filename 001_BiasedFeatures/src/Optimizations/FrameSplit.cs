/*
 * Inserts timestamp markers into Unity's player loop so that each top-level system and each of its
 * subsystems is timed per frame, and reports the per-frame averages. Install rewrites the loop
 * once; every marker calls Stamp with its own index, and the final marker, which runs last, turns
 * that frame's stamps into sums per segment. Frames longer than SlowMs from one loop start to the
 * next are tallied separately. Report averages these tallies over the frames since the last report
 * and then resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine.LowLevel;

namespace BiasedFeatures.Optimizations
{
    /// <summary>
    /// Splits the frame into the parts of Unity's player loop, and the subsystems inside each, so a report
    /// names what the milliseconds are spent on. Frames over a threshold are also tallied, with the time
    /// inside and outside the loop and the biggest part in each.
    ///
    /// The boundaries are markers inserted into the loop, so a part's time is the gap between two stamps.
    /// </summary>
    internal static class FrameSplit
    {
        /// <summary>
        /// A timed span between two marker indices; Top marks a top-level system, and Sum
        /// accumulates milliseconds across frames until Report resets it.
        /// </summary>
        private sealed class Segment
        {
            public string Name = "";
            public int Start;
            public int End;
            public bool Top;
            public double Sum;
        }

        private static readonly List<Segment> Segments = new();
        /// <summary>
        /// Index of the marker added after the last top-level system, so it runs last in each
        /// frame.
        /// </summary>
        private static int _final;
        /// <summary>
        /// One timestamp per marker, indexed by marker index; a zero means that marker has not run
        /// yet this frame.
        /// </summary>
        private static long[] _stamps = Array.Empty<long>();
        private static int _frames;

        private const double SlowMs = 25;
        /// <summary>
        /// These fields describe the previous frame, because its full length is only known when the
        /// next loop starts.
        /// </summary>
        private static long _prevStart;
        private static double _prevLoopMs;
        private static double _prevBigMs;
        private static int _slowCount;
        private static double _slowLoopSum;
        private static double _slowOutsideSum;
        private static string _prevBigName = "";
        private static readonly Dictionary<string, (int Frames, double Ms)> SlowParts = new();
        private static bool _installed;

        public static void Install()
        {
            // The flag is set before the try, so an attempt that throws is not repeated.
            if (_installed) return;
            _installed = true;
            try
            {
                PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
                if (root.subSystemList == null) return;

                var systems = new List<PlayerLoopSystem>();
                var tops = new List<Segment>();
                int index = 0;
                foreach (PlayerLoopSystem top in root.subSystemList)
                {
                    var segment = new Segment { Name = NameOf(top), Start = index, Top = true };
                    tops.Add(segment);
                    Segments.Add(segment);
                    systems.Add(Mark(index++));

                    // A top-level system with subsystems gets a marker before each of them and one after the last.
                    PlayerLoopSystem replacement = top;
                    if (top.subSystemList != null && top.subSystemList.Length > 0)
                    {
                        var inner = new List<PlayerLoopSystem>();
                        Segment last = null;
                        foreach (PlayerLoopSystem sub in top.subSystemList)
                        {
                            var part = new Segment { Name = segment.Name + "." + NameOf(sub), Start = index };
                            if (last != null) last.End = index;
                            last = part;
                            Segments.Add(part);
                            inner.Add(Mark(index++));
                            inner.Add(sub);
                        }
                        last.End = index;
                        inner.Add(Mark(index++));
                        replacement.subSystemList = inner.ToArray();
                    }
                    systems.Add(replacement);
                }
                _final = index;
                systems.Add(Mark(index++));
                // Each top-level span ends where the next one starts, and the last one ends at the
                // final marker. With two tops, A having two subsystems and B none, the markers are
                // 0 A, 1 A.x, 2 A.y, 3 after A.y, 4 B and 5 final, so A spans 0–4, A.x 1–2, A.y
                // 2–3 and B 4–5.
                for (int i = 0; i < tops.Count; i++) tops[i].End = i + 1 < tops.Count ? tops[i + 1].Start : _final;

                _stamps = new long[index];
                root.subSystemList = systems.ToArray();
                PlayerLoop.SetPlayerLoop(root);
            }
            catch (Exception e)
            {
                // With no segments left, Report returns null.
                Segments.Clear();
                BiasedFeatures.Logger.LogInfo("Optimizations: the frame could not be split into parts (" + e.Message + ").");
            }
        }

        private static string NameOf(PlayerLoopSystem system) => system.type != null ? system.type.Name : "?";

        /// <summary>
        /// Each marker's delegate captures its own index, which is how Stamp knows which slot to
        /// fill.
        /// </summary>
        private static PlayerLoopSystem Mark(int index) => new()
        {
            type = typeof(FrameSplit),
            updateDelegate = () => Stamp(index),
        };

        private static void Stamp(int index)
        {
            _stamps[index] = Stopwatch.GetTimestamp();
            // Only the final marker runs the per-frame tally.
            if (index != _final) return;

            string big = "";
            double bigMs = 0;
            foreach (Segment part in Segments)
            {
                long started = _stamps[part.Start], ended = _stamps[part.End];
                // A span is skipped if its start marker did not run this frame, or if its end
                // stamp is earlier than its start.
                if (started == 0 || ended < started) continue;
                // Converts Stopwatch ticks to milliseconds.
                double ms = (ended - started) * 1000.0 / Stopwatch.Frequency;
                part.Sum += ms;
                // The biggest part is chosen from subsystems only. If none took positive time, it
                // stays an empty string.
                if (!part.Top && ms > bigMs) { bigMs = ms; big = part.Name; }
            }

            // A frame's length is the gap between two loop starts; the previous frame's time inside the loop
            // and the rest of it outside are tallied separately.
            long start = _stamps[0];
            // Skipped on the first frame, when there is no previous start to measure from.
            if (_prevStart != 0 && start > _prevStart)
            {
                double frame = (start - _prevStart) * 1000.0 / Stopwatch.Frequency;
                if (frame > SlowMs)
                {
                    _slowCount++;
                    _slowLoopSum += _prevLoopMs;
                    // Clamped at zero in case the loop time exceeds the gap between loop starts.
                    _slowOutsideSum += Math.Max(0, frame - _prevLoopMs);
                    // When the name has no entry yet, the tally is the default (0, 0).
                    SlowParts.TryGetValue(_prevBigName, out var tally);
                    SlowParts[_prevBigName] = (tally.Frames + 1, tally.Ms + _prevBigMs);
                }
            }
            _prevStart = start;
            _prevLoopMs = (_stamps[_final] - start) * 1000.0 / Stopwatch.Frequency;
            _prevBigName = big;
            _prevBigMs = bigMs;

            _frames++;
            // Clearing makes the zero test above work in the next frame.
            Array.Clear(_stamps, 0, _stamps.Length);
        }

        public static string Report(out double loopMs, out string parts, out string slow)
        {
            loopMs = 0;
            parts = "";
            slow = "";
            // Returns null before any frame has been tallied, or after a failed Install.
            if (_frames == 0 || Segments.Count == 0) return null;
            double frames = _frames;

            var split = new StringBuilder();
            foreach (Segment part in Segments.Where(s => s.Top))
            {
                double ms = part.Sum / frames;
                loopMs += ms;
                // Top parts under 0.05 ms are left out of the text but still counted in loopMs.
                if (ms >= 0.05) split.Append(split.Length > 0 ? ", " : "").Append(part.Name).Append(' ').Append(ms.ToString("0.00"));
            }
            parts = string.Join(", ", Segments.Where(s => !s.Top).OrderByDescending(s => s.Sum)
                .Take(8).Select(s => $"{s.Name} {s.Sum / frames:0.00}"));

            if (_slowCount > 0)
                slow = $"{_slowCount} frames over {SlowMs:0} ms: inside Unity's update loop {_slowLoopSum / _slowCount:0.0} ms on average, " +
                       $"outside it {_slowOutsideSum / _slowCount:0.0} ms; " +
                       "the biggest part in them: " + string.Join(", ", SlowParts.OrderByDescending(p => p.Value.Frames).Take(4)
                           .Select(p => $"{(p.Key.Length > 0 ? p.Key : "-")} in {p.Value.Frames} of them ({p.Value.Ms / p.Value.Frames:0.0} ms)"));
            // The slow-frame tallies are reset with every report. The previous-frame fields are
            // not reset, so the next frame can still be compared with the last one.
            _slowCount = 0;
            _slowLoopSum = _slowOutsideSum = 0;
            SlowParts.Clear();

            foreach (Segment part in Segments) part.Sum = 0;
            _frames = 0;
            return split.ToString();
        }
    }
}
