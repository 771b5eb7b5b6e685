using System.Collections.Generic;
using DunGen;
using UnityEngine;
using UnityEngine.AI;

namespace BiasedFeatures.FlavorfulGraphics
{
    // Estimates how busy each part of a level is from the routes the AI navmesh gives from the
    // main entrance to every tile. The routes are worked out once per level.
    //
    // Each sample remembers how many routes passed through it, relative to the busiest one.
    internal sealed class FlavorTraffic
    {
        private bool _built;

        public bool HasRoutes => _routes.Count > 0;

        public void Clear()
        {
            _samples.Clear();
            _routes.Clear();
            _built = false;
            // Reset to 1 rather than 0, so the share in Collect never divides by zero.
            _max = 1;
        }

        public void Prepare(Tile[] tiles)
        {
            // _built is set before the entrance and routes are looked up, so a level with no
            // reachable entrance is tried only once until Clear runs.
            if (_built || tiles.Length == 0)
                return;
            _built = true;

            var entrance = FindEntrance();
            if (!entrance.HasValue || !NavMesh.SamplePosition(entrance.Value, out var start, 6f, NavMesh.AllAreas))
                return;

            var path = new NavMeshPath();
            foreach (var tile in tiles)
            {
                if (tile == null || !NavMesh.SamplePosition(tile.transform.position, out var end, 12f, NavMesh.AllAreas))
                    continue;
                if (!NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path))
                    continue;
                // Partial paths still count, up to the point where they stop.
                if (path.status == NavMeshPathStatus.PathInvalid)
                    continue;
                Walk(path.corners);
            }
        }

        // Walks a route in half-unit steps, counting each cell at most once per route.
        private void Walk(Vector3[] corners)
        {
            _routes.Add(corners);
            const float Step = 0.5f;
            // Per route, so a route that doubles back or crosses a shared segment corner adds only
            // one to each cell.
            var seen = new HashSet<Vector3Int>();
            for (int i = 0; i + 1 < corners.Length; i++)
            {
                var a = corners[i];
                var b = corners[i + 1];
                float distance = Vector3.Distance(a, b);
                if (distance < 0.01f)
                    continue;
                var direction = (b - a) / distance;
                // With d <= distance, a 1.2 long segment is sampled at 0, 0.5 and 1.0. Its end
                // point is picked up as the start of the next segment.
                for (float d = 0f; d <= distance; d += Step)
                {
                    var point = a + direction * d;
                    var cell = Cell(point);
                    if (!seen.Add(cell))
                        continue;
                    if (!_samples.TryGetValue(cell, out var sample))
                    {
                        // A cell keeps the position and heading of the first route that reached
                        // it.
                        sample = new Sample { Position = point, Heading = direction };
                        _samples[cell] = sample;
                    }
                    sample.Count++;
                    if (sample.Count > _max)
                        _max = sample.Count;
                }
            }
        }

        /// <summary>
        /// Half-unit cells to match the step, e.g. x = 1.3 becomes 2.6, which rounds to 3.
        /// </summary>
        private static Vector3Int Cell(Vector3 position) => new(
            Mathf.RoundToInt(position.x * 2f),
            Mathf.RoundToInt(position.y * 2f),
            Mathf.RoundToInt(position.z * 2f));

        private readonly Dictionary<Vector3Int, Sample> _samples = new();
        private readonly List<Vector3[]> _routes = new();
        private int _max = 1;

        // Returns how busy each stretch of the routes is inside an area, as runs in world space.
        // A run ends wherever a route leaves the area.
        public void Collect(Bounds area, List<List<(Vector3 position, Vector3 heading, float share)>> runs)
        {
            // Bounds.Expand grows the size on each axis by the amount, so this adds a quarter unit
            // on every side.
            area.Expand(0.5f);
            foreach (var route in _routes)
            {
                // Reset for each route, so runs from different routes are never joined.
                List<(Vector3, Vector3, float)> run = null;
                for (int i = 0; i + 1 < route.Length; i++)
                {
                    var a = route[i];
                    var b = route[i + 1];
                    float distance = Vector3.Distance(a, b);
                    if (distance < 0.01f)
                        continue;
                    var direction = (b - a) / distance;
                    const float Step = 0.5f;
                    for (float d = 0f; d <= distance; d += Step)
                    {
                        var point = a + direction * d;
                        if (!area.Contains(point))
                        {
                            run = null;
                            continue;
                        }
                        if (run == null)
                        {
                            run = new List<(Vector3, Vector3, float)>();
                            runs.Add(run);
                        }
                        // The share is relative to the busiest cell, e.g. 3 routes where the
                        // busiest has 12 gives 0.25.
                        float share = _samples.TryGetValue(Cell(point), out var sample) ? (float)sample.Count / _max : 0f;
                        run.Add((point, direction, share));
                    }
                }
            }
        }

        private static Vector3? FindEntrance()
        {
            EntranceTeleport fallback = null;
            foreach (var teleport in Object.FindObjectsByType<EntranceTeleport>(FindObjectsSortMode.None))
            {
                if (teleport == null || teleport.isEntranceToBuilding)
                    continue;
                // The main entrance is the one with the lowest id, which is why this keeps the
                // lowest rather than the first one found.
                if (fallback == null || teleport.entranceId < fallback.entranceId)
                    fallback = teleport;
            }
            // Null when no qualifying teleport exists, and Prepare then stops with no routes.
            return fallback != null ? fallback.transform.position : null;
        }

        private sealed class Sample
        {
            public Vector3 Position, Heading;
            public int Count;
        }
    }
}
