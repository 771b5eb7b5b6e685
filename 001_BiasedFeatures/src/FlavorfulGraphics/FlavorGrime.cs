/*
 * Dresses the tiles of a generated level with dirt fillets, rubble, hanging plaster, corner breaks
 * and floor pieces, working on one tile at a time. Decorate resets the per-tile state, seeds a
 * Random from the tile and stores a DecorateSteps iterator in _job. Step then advances that
 * iterator in short time slices until it ends. The iterator runs a fixed sequence of passes: floor
 * sweep, joints, moulds, drips, waters, roof, cracks, reliefs, tendrils, veins, bakes, and finally
 * building one mesh per material and combining them. Remove, Prune and Clear dispose of what was
 * made, and adjust the _objects, _decalCounts and _geometry maps that every pass shares.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BiasedFeatures;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// The dirt, rubble and damage dressed onto the surfaces of a level's tiles, one tile at a time.
    ///
    /// <para>
    /// Each tile is worked on by a job that <see cref="Step" /> runs in short slices between frames.
    /// Small pieces are gathered per material in a <see cref="FlavorGrime.Pile" />, built into one
    /// mesh per material, and combined under one object for the tile.
    /// </para>
    /// </summary>
    internal sealed partial class FlavorGrime
    {
        /// <summary>
        /// Layer mask used by the physics queries below; the walls, floors and ceilings found here
        /// are only those on the layers it selects.
        /// </summary>
        private const int SurfaceMask = 2304;

        private const float Depth = 0.3f;

        private const float SurfaceOffset = 0.3f;
        private const float Headroom = 1.85f;

        private UnityEngine.Material _template;
        private bool _resourcesTried;
        private bool _unavailable;

        private int _total;
        private int _decalsThisTile;
        private int _jointsThisTile;
        private int _cornerBreaksThisTile;
        private int _filletsThisTile;
        private FlavorMaterials _surfaceMaterials;
        private Pile _pile;
        private List<(Mesh Shape, Material TakenFrom)> _building;
        private Tile _tile;

        private IEnumerator _job;
        private long _sliceStart;
        /// <summary>
        /// 0.6 ms. SliceUp compares against this, measured from the moment Step last resumed the
        /// job, so the loops inside passes yield roughly every 0.6 ms.
        /// </summary>
        private const double SliceSeconds = 0.0006;
        private UnityEngine.RaycastHit _groundHit;

        private const double DripShare = 0.1;

        /// <summary>The chance that a dressed ceiling edge also gets a corner break.</summary>
        private const double MidCeilingShare = 0.35;

        private const float MidCeilingReach = 1.6f;

        private const float Buried = 0.01f;

        private Vector3 _holeCentre;
        private Outline _holeOutline;
        private const float SmallDecalDistance = 24f;
        private const float CellSize = 12f;
        private const int CellPixelsPerMetre = 96;
        /// <summary>
        /// Equals CellSize times CellPixelsPerMetre: 12 × 96 = 1152.
        /// </summary>
        private const int CellPixels = 1152;
        private const int MinBakeGroup = 6;
        private const float CoverageCell = 1.5f;
        private const float MaxLayers = 1.75f;
        private const float DecalThinning = 0.35f;
        private const float BigDecalArea = 4f;
        private const int MinCellDecals = 16;
        private Dictionary<(int, int, int, int), PlaneGroup> _bakeGroups;
        private const int PageSize = 4096;
        /// <summary>
        /// Three slots of CellPixels span 3 × 1152 = 3456 pixels, which is within PageSize.
        /// </summary>
        private const int SlotsPerRow = 3;
        private const int CellMips = 5;
        private float _nextTrim;
        private int _epoch;
        private int _pending;
        private int _bakedCells;
        private Thread _worker;
        private float _nextCull;
        private int _appliedPhase;
        private float _nextPlainCull;
        private IEnumerator _warm;

        /// <summary>
        /// False once resources have been marked unavailable; Clear(true) resets it.
        /// </summary>
        public bool Available => !_unavailable;

        /// <summary>What is in the scene right now: decals and combined meshes.</summary>
        public (int Decals, int Meshes) Counts() => (_total + _decalsThisTile, _geometry.Count);

        /// <summary>How many plain and baked decals and combined meshes are registered, and how many of them are active.</summary>
        public (int SmallRegistered, int SmallActive, int PlanesRegistered, int PlanesActive, int PlaneDecals) Stats()
        {
            var plain = 0;
            // Entries are null-checked because destroyed Unity objects compare equal to null while
            // their keys stay in the maps.
            foreach (var decal in _plain.Keys)
            {
                if (decal != null && decal.activeSelf)
                {
                    plain += 1;
                }
            }

            foreach (var decal in _baked.Keys)
            {
                if (decal != null && decal.activeSelf)
                {
                    plain += 1;
                }
            }

            var geometry = 0;
            foreach (var group in _geometry.Values)
            {
                if (group != null && group.activeSelf)
                {
                    geometry += 1;
                }
            }

            return (_plain.Count + _baked.Count, plain, _baked.Count, _geometry.Count, geometry);
        }

        /// <summary>
        /// Starts decorating a tile. The plan is scaled up with the tile's floor area, and the work
        /// itself is run by <see cref="Step" />.
        /// </summary>
        public void Decorate(Tile tile, Bounds bounds, in QualityPlan reference, FlavorMaterials surfaceMaterials)
        {
            // The floor area over 500 m² sets the scale, clamped to 1–3: a 20 × 30 m tile gives
            // 1.2, a 10 × 10 m tile is raised to 1, and a 40 × 50 m tile is capped at 3.
            var plan = reference.Scaled(Mathf.Clamp(bounds.size.x * bounds.size.z / 500f, 1f, 3f));
            // A tile already in _objects is skipped even when its earlier job failed, because
            // AbortJob leaves that entry in place; only Remove, Prune or Clear make the tile
            // eligible again.
            if (_job != null || _unavailable || tile == null || _objects.ContainsKey(tile))
            {
                // Busy, or this exact tile was handed to us already.
                return;
            }

            if (_unavailable || _warm != null || !_resourcesTried)
            {
                // Resources are not ready yet.
                return;
            }

            // The tile is registered before any work starts, so that Remove and Prune can find and
            // dispose of whatever the job adds to this list.
            var made = new List<GameObject>();
            _objects[tile] = made;
            _decalCounts[tile] = 0;
            _decalsThisTile = 0;
            // Coverage, claims and the spot lists only guard against crowding within one tile, so
            // each new tile starts with them empty.
            _coverage.Clear();
            _jointsThisTile = 0;
            _cornerBreaksThisTile = 0;
            _filletsThisTile = 0;
            _surfaceMaterials = surfaceMaterials;
            _pile = new Pile();
            _tile = tile;
            _claims.Clear();
            _moldSpots.Clear();
            _moldRadii.Clear();
            FlavorDoors.Collect(bounds, _doors);
            _reliefSpots.Clear();
            _tendrilSpots.Clear();
            _veinSpots.Clear();
            _bakeGroups = new Dictionary<(int, int, int, int), PlaneGroup>();
            // Seeding from the tile rather than from time makes the same tile at the same place
            // decorate the same way every time.
            var random = new Random(TileSeed(tile));
            _job = DecorateSteps(tile, bounds, plan, made, random);
        }

        private static int TileSeed(Tile tile)
        {
            // FNV-1a constants. The loop xors each character into the hash and then multiplies,
            // and the multiplications wrap around in C#'s default unchecked context.
            const int FnvOffset = unchecked((int)2166136261);
            const int FnvPrime = 16777619;
            var hash = FnvOffset;
            // Dropping Unity's "(Clone)" suffix lets an instantiated tile hash the same as the
            // prefab name it came from.
            var id = tile.name.Replace("(Clone)", string.Empty).Trim();
            for (var i = 0; i < id.Length; i++)
            {
                hash = (hash ^ id[i]) * FnvPrime;
            }

            var position = tile.transform.position;
            var rotation = tile.transform.eulerAngles.y;
            // Positions are taken to a tenth of a metre and rotation to a whole degree, so tiny
            // float drift does not change the seed; x = 12.34 hashes as 123, and a yaw of 90.4°
            // hashes as 90.
            hash = (hash ^ Mathf.RoundToInt(position.x * 10f)) * FnvPrime;
            hash = (hash ^ Mathf.RoundToInt(position.y * 10f)) * FnvPrime;
            hash = (hash ^ Mathf.RoundToInt(position.z * 10f)) * FnvPrime;
            hash = (hash ^ Mathf.RoundToInt(rotation)) * FnvPrime;
            return hash;
        }

        /// <summary>
        /// True while a job runs, while warming is pending, or before resource loading has been
        /// tried; Clear(true) resets _resourcesTried and so makes this true again.
        /// </summary>
        public bool Busy => _job != null || _warm != null || !_resourcesTried;

        /// <summary>Whether this tile's job has used up its slice of the frame.</summary>
        private bool SliceUp()
        {
            // Converts the Stopwatch tick difference to seconds by dividing by
            // Stopwatch.Frequency.
            return (Stopwatch.GetTimestamp() - _sliceStart) / (double)Stopwatch.Frequency > SliceSeconds;
        }

        /// <summary>
        /// Runs the current tile's job for up to <paramref name="budgetSeconds" />; a job that throws
        /// is dropped.
        /// </summary>
        public void Step(float budgetSeconds)
        {
            if (_job == null)
            {
                return;
            }

            var start = Stopwatch.GetTimestamp();
            try
            {
                while (_job != null)
                {
                    // Resetting the slice start before every MoveNext gives each resume its own
                    // 0.6 ms for SliceUp, separate from the larger frame budget checked below.
                    _sliceStart = Stopwatch.GetTimestamp();
                    if (!_job.MoveNext())
                    {
                        _job = null;
                        return;
                    }

                    // The budget is only checked between resumes, so one resume can overrun it by
                    // as much as a single slice plus whatever non-sliced step runs next.
                    if ((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency > budgetSeconds)
                    {
                        return;
                    }
                }
            }
            catch (Exception error)
            {
                BiasedFeatures.Logger.LogWarning($"Flavorful Graphics: decorating a piece failed and was dropped: {error.Message}");
                // Meshes built but not yet combined are destroyed, while objects already added to
                // the tile's list stay registered under the tile.
                AbortJob();
            }
        }

        /// <summary>Throws away whatever the running piece had built, so the next one starts clean.</summary>
        private void AbortJob()
        {
            // _building holds per-material meshes between their creation and the combine step;
            // once combined, it is set to null so these meshes are not destroyed here.
            if (_building != null)
            {
                foreach (var entry in _building)
                {
                    if (entry.Shape != null)
                    {
                        UnityEngine.Object.Destroy(entry.Shape);
                    }
                }

                _building = null;
            }

            _job = null;
            _pile = null;
            _tile = null;
            _meshData.Clear();
            _surfaceMaterials = null;
        }

        /// <summary>One tile, stepped between frames by Step.</summary>
        private IEnumerator DecorateSteps(Tile tile, Bounds bounds, QualityPlan plan, List<GameObject> made, Random random)
        {
            // Attempts bound the random search: with 20 decals and 5 joints per tile, that is 60 +
            // 50 = 110 tries, and many of them miss geometry.
            var attempts = plan.DecalsPerTile * 3 + plan.JointsPerTile * 10;
            _stage = "Sweep";
            var passSweep = Sweep(tile, bounds, random, made, plan);
            // Every yield inside a sub-pass is passed up as one yield here, so Step's budget also
            // covers the nested passes.
            while (passSweep.MoveNext())
            {
                yield return null;
            }

            yield return null;
            _stage = "Joints";
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                if (SliceUp())
                {
                    yield return null;
                }

                if (_jointsThisTile >= plan.JointsPerTile)
                {
                    break;
                }

                // Height is kept 0.4 m off the floor and ceiling; the Max keeps the upper limit at
                // least 0.1 m above the lower one on very short bounds.
                var point = new Vector3(
                    Mathf.Lerp(bounds.min.x, bounds.max.x, (float)random.NextDouble()),
                    Mathf.Lerp(bounds.min.y + 0.4f, Mathf.Max(bounds.min.y + 0.5f, bounds.max.y - 0.4f), (float)random.NextDouble()),
                    Mathf.Lerp(bounds.min.z, bounds.max.z, (float)random.NextDouble()));
                // Points inside solid geometry are rejected, so that rays start in open space.
                if (Physics.CheckSphere(point, 0.2f, SurfaceMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // Scaling by 0.58 splits the picks into roughly 52% baseboards (0.30), 17% ceiling
                // edges (0.10), 21% inside corners (0.12) and 10% outside corners (0.06).
                var kind = random.NextDouble() * 0.58;

                if (_jointsThisTile < plan.JointsPerTile)
                {
                    if (kind < 0.30)
                    {
                        Baseboard(tile, point, random, made, plan);
                    }
                    else if (kind < 0.40)
                    {
                        CeilingEdge(tile, point, random, made, plan);
                    }
                    else if (kind < 0.52)
                    {
                        Corner(tile, point, random, made, plan, false);
                    }
                    else
                    {
                        Corner(tile, point, random, made, plan, true);
                    }
                }
            }

            _stage = "Moulds";
            var passMoulds = Moulds(tile, bounds, random, made, plan);
            while (passMoulds.MoveNext())
            {
                yield return null;
            }

            yield return null;
            _stage = "Drips";
            var passDrips = Drips(tile, bounds, random, plan);
            while (passDrips.MoveNext())
            {
                yield return null;
            }

            yield return null;
            _stage = "Waters";
            var passWaters = Waters(tile, bounds, random, plan);
            while (passWaters.MoveNext())
            {
                yield return null;
            }

            yield return null;
            _stage = "Roof";
            var passRoof = Roof(tile, bounds, random, made, plan);
            while (passRoof.MoveNext())
            {
                yield return null;
            }

            yield return null;
            _stage = "Cracks";
            var passCracks = Cracks(tile, bounds, random, made, plan);
            while (passCracks.MoveNext())
            {
                yield return null;
            }

            yield return null;
            _stage = "Reliefs";
            var reliefs = Reliefs(bounds, random, plan);
            while (reliefs.MoveNext())
            {
                yield return null;
            }

            _stage = "Tendrils";
            var tendrils = Tendrils(bounds, random, plan);
            while (tendrils.MoveNext())
            {
                yield return null;
            }

            _stage = "Veins";
            var veins = Veins(bounds, random, plan);
            while (veins.MoveNext())
            {
                yield return null;
            }

            _stage = "Bakes";
            FinishBakes(tile, made, plan);
            yield return null;

            // A Unity tile destroyed during the earlier passes compares equal to null here, and
            // its work is then thrown away.
            if (tile == null)
            {
                AbortJob();
                yield break;
            }

            // One mesh per material rather than one per part, and them all under one object.
            _stage = "Meshes";
            var building = new List<(Mesh Shape, Material TakenFrom)>();
            // Published to the field as the list fills, so that AbortJob can destroy these meshes
            // if a later step throws or the tile is removed.
            _building = building;
            foreach (var group in _pile.Parts)
            {
                var time = FlavorDiagnostics.Begin();
                var built = group.Value.BuildMesh();
                FlavorDiagnostics.End(FlavorPhase.PartMesh, time);
                if (built != null)
                {
                    building.Add((built, group.Key));
                }

                // One material's mesh is built per resume, since each build can be costly.
                yield return null;
            }

            if (tile == null)
            {
                AbortJob();
                yield break;
            }

            var combineStart = FlavorDiagnostics.Begin();
            var combined = FlavorGeometry.BuildCombined(tile.transform, building);
            FlavorDiagnostics.End(FlavorPhase.Combine, combineStart);
            _building = null;
            if (combined != null)
            {
                made.Add(combined);
                // Recorded so that Remove and Prune can drop the combined object when the tile
                // goes.
                _geometry[tile] = combined;
            }

            yield return null;
            _pile = null;
            _tile = null;
            _meshData.Clear();
            // The tile's count is kept so that Remove and Prune can subtract it from _total later.
            _total += _decalsThisTile;
            _decalCounts[tile] = _decalsThisTile;
            _surfaceMaterials = null;
        }

        /// <summary>
        /// Removes every decal and piece made for every tile; with <paramref name="everything" />,
        /// also the atlas pages, materials and textures.
        /// </summary>
        public void Clear(bool everything)
        {
            // Stops any running job first, so it cannot add objects after the maps are emptied.
            AbortJob();
            foreach (var objects in _objects.Values)
            {
                foreach (var decal in objects)
                {
                    Dispose(decal);
                }
            }

            _objects.Clear();
            _decalCounts.Clear();
            _geometry.Clear();
            _plain.Clear();
            _total = 0;
            // The epoch is bumped and queued results are drained, so that nothing computed before
            // this Clear is applied afterwards.
            _epoch++;
            _decalsHidden.Clear();
            while (_results.TryDequeue(out _))
            {
            }

            // Without everything, loaded resources and atlas pages are kept for reuse by the next
            // tiles.
            if (!everything)
            {
                return;
            }

            foreach (var page in _pages)
            {
                if (page.Material != null)
                {
                    UnityEngine.Object.Destroy(page.Material);
                }

                if (page.Albedo != null)
                {
                    UnityEngine.Object.Destroy(page.Albedo);
                }

                if (page.Normal != null)
                {
                    UnityEngine.Object.Destroy(page.Normal);
                }
            }

            _pages.Clear();
            foreach (var material in _materials)
            {
                if (material != null)
                {
                    UnityEngine.Object.Destroy(material);
                }
            }

            foreach (var texture in _textures)
            {
                if (texture != null)
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            _materials.Clear();
            _sources.Clear();
            _textures.Clear();
            _cracks.Clear();
            _molds.Clear();
            _cinderWide.Clear();
            _cinderTall.Clear();
            _corrodes.Clear();
            _traffic.Clear();
            // Forces resources to be loaded again before Decorate will accept another tile.
            _resourcesTried = false;
            _warm = null;
            _unavailable = false;
            _template = null;
        }

        /// <summary>Drops everything kept for tiles that have been destroyed.</summary>
        public void Prune()
        {
            // Destroyed tiles are gathered first, since the dictionary cannot be changed while it
            // is being enumerated.
            List<Tile> removed = null;
            foreach (var pair in _objects)
            {
                if (pair.Key == null)
                {
                    removed ??= new List<Tile>();
                    removed.Add(pair.Key);
                }
            }

            if (removed == null)
            {
                return;
            }

            // The traffic map is emptied whenever at least one tile has gone.
            _traffic.Clear();
            foreach (var tile in removed)
            {
                foreach (var decal in _objects[tile])
                {
                    Dispose(decal);
                }

                if (_decalCounts.TryGetValue(tile, out var count))
                {
                    _total -= count;
                }

                _objects.Remove(tile);
                _decalCounts.Remove(tile);
                _geometry.Remove(tile);
            }

            // Clamped in case the per-tile counts and the total ever disagree.
            _total = Mathf.Max(0, _total);

            // Tiles that were destroyed always go out of this.
            _decalsHidden.RemoveWhere(tile => tile == null);
        }

        /// <summary>Hands every tile of the level to the traffic map.</summary>
        public void Prepare(Tile[] tiles)
        {
            _traffic.Prepare(tiles);
        }

        /// <summary>
        /// Takes away everything made for one tile, stopping the running job first if it is
        /// working on that tile.
        /// </summary>
        public void Remove(Tile tile)
        {
            if (!_objects.TryGetValue(tile, out var decals))
            {
                return;
            }

            // Aborting first stops the job from adding more objects to a tile whose list is about
            // to be disposed of.
            if (_job != null && ReferenceEquals(_tile, tile))
            {
                AbortJob();
            }

            foreach (var decal in decals)
            {
                Dispose(decal);
            }

            if (_decalCounts.TryGetValue(tile, out var count))
            {
                _total = Mathf.Max(0, _total - count);
            }

            _objects.Remove(tile);
            _decalCounts.Remove(tile);
            _geometry.Remove(tile);
            _decalsHidden.Remove(tile);
        }

        /// <summary>The joint between the floor and a wall, dressed along its length.</summary>
        private void Baseboard(Tile tile, Vector3 point, Random random, List<GameObject> made, in QualityPlan plan)
        {
            // The floor must be found within 6 m below and be close to level, with a normal.y of
            // at least 0.8, which is within about 37° of up.
            if (!UnityEngine.Physics.Raycast(point, UnityEngine.Vector3.down, out var ground, 6f, SurfaceMask, QueryTriggerInteraction.Ignore)
                || ground.normal.y < 0.8f
                || !Fixed(ground, tile))
            {
                return;
            }

            // The wall is searched 0.25 m above the floor, so the ray does not graze the floor
            // itself.
            if (!HitWall(ground.point + (UnityEngine.Vector3.up * 0.25f), random, out var horizontal) || !Fixed(horizontal, tile))
            {
                return;
            }

            var normal = Horizontal(horizontal.normal);
            var floor = new UnityEngine.Vector3(horizontal.point.x, ground.point.y, horizontal.point.z);
            // Up crossed with the wall normal gives a horizontal direction along the wall face.
            var tangent = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, normal);
            var radius = Range(random, 0.08f, 0.26f);
            // A larger fillet needs more clearance: a radius of 0.2 gives a standoff of 0.2 × 1.4
            // + 0.08 = 0.36 m from obstacles at each end.
            var standoff = (radius * 1.4f) + 0.08f;
            var back = Reach(floor, -tangent, normal, UnityEngine.Vector3.up * 0.25f, tile, 4f, standoff);
            var forward = Reach(floor, tangent, normal, UnityEngine.Vector3.up * 0.25f, tile, 4f, standoff);
            // The run spans the reach in both directions, each capped at 4 m, so it is at most 8 m
            // long; runs under 0.7 m are not worth dressing.
            var length = back + forward;
            if (length < 0.7f)
            {
                return;
            }

            // The run starts at the back end and extends forward by length, matching what Claim
            // and Dress expect.
            var start = floor - (tangent * back);
            if (!Claim(start, tangent, length))
            {
                return;
            }

            // Counted only after the claim succeeds, so rejected attempts do not use up the tile's
            // joint quota.
            _jointsThisTile++;
            Dress(ground.collider, start, tangent, length, normal, UnityEngine.Vector3.up, radius, FlavorGrime.JointKind.Floor, random, in plan);
        }

        private void CeilingEdge(Tile tile, Vector3 point, Random random, List<GameObject> made, in QualityPlan plan)
        {
            // The ceiling must lie within 8 m above and face down (normal.y of at most −0.8); the
            // wall is then searched 0.25 m below it.
            if (!Physics.Raycast(point, Vector3.up, out var headroom, 8f, SurfaceMask, QueryTriggerInteraction.Ignore)
                || headroom.normal.y > -0.8f
                || !Fixed(headroom, tile)
                || !HitWall(headroom.point + (Vector3.down * 0.25f), random, out var horizontal)
                || !Fixed(horizontal, tile))
            {
                return;
            }

            var normal = Horizontal(horizontal.normal);
            var floor = new Vector3(horizontal.point.x, headroom.point.y, horizontal.point.z);
            var tangent = Vector3.Cross(Vector3.up, normal);
            // Ceiling fillets are thinner than floor ones: 0.06–0.18 against 0.08–0.26.
            var radius = Range(random, 0.06f, 0.18f);
            var standoff = (radius * 1.4f) + 0.08f;
            var back = Reach(floor, -tangent, normal, Vector3.down * 0.25f, tile, 4f, standoff);
            var forward = Reach(floor, tangent, normal, Vector3.down * 0.25f, tile, 4f, standoff);
            var length = back + forward;
            if (length < 0.7f)
            {
                return;
            }

            var start = floor - (tangent * back);
            if (!Claim(start, tangent, length))
            {
                return;
            }

            _jointsThisTile++;
            Dress(
                headroom.collider,
                start,
                tangent,
                length,
                normal,
                Vector3.down,
                radius,
                JointKind.Ceiling,
                random,
                in plan);

            // Corner breaks are capped at a third of the damage quota, with at least one: a
            // DamagePerTile of 7 allows 2, and a DamagePerTile of 2 still allows 1; each dressed
            // edge has a 35% chance.
            if (Has(FlavorFeature.CornerBreaks) && _cornerBreaksThisTile < Mathf.Max(1, plan.DamagePerTile / 3) && random.NextDouble() < 0.35)
            {
                _stage = "Corner break";
                CornerBreak(floor, tangent, normal, back, forward, Supply(headroom.collider), random);
            }
        }

        private void Corner(Tile tile, Vector3 point, Random random, List<GameObject> made, in QualityPlan plan, bool convex)
        {
            if (!HitWall(point, random, out var first) || !Fixed(first, tile))
            {
                return;
            }

            var normalA = Horizontal(first.normal);
            var run = Vector3.Cross(Vector3.up, normalA);
            // A coin flip picks which way along the wall to look for the corner.
            if (random.NextDouble() < 0.5)
            {
                run = -run;
            }

            Vector3 corner;
            Vector3 normalB;
            if (!convex)
            {
                // Inside corner: a ray runs along the wall, 0.25 m off its face, up to 8 m, and
                // must hit a near-vertical surface (|normal.y| of at most 0.3).
                if (!Physics.Raycast(first.point + (normalA * 0.25f), run, out var far, 8f, SurfaceMask, QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(far.normal.y) > 0.3f
                    || !Fixed(far, tile))
                {
                    return;
                }

                normalB = Horizontal(far.normal);
                corner = far.point;

                // Facing the same way means this is a step or a panel set back into a wall, not a joint.
                if (Vector3.Dot(normalB, run) > -0.5f)
                {
                    return;
                }
            }
            else
            {
                // Outside corner: the wall is probed every 0.4 m along the run, and across records
                // the last step where the face was still found 0.2 m away and facing the same way.
                var across = 0f;
                var found = false;
                for (var step = 0.4f; step <= 6f; step += 0.4f)
                {
                    if (Physics.Raycast(
                            first.point + (run * step) + (normalA * 0.2f),
                            -normalA,
                            out var probe,
                            0.6f,
                            SurfaceMask,
                            QueryTriggerInteraction.Ignore)
                        && Mathf.Abs(probe.distance - 0.2f) < 0.08f
                        && Vector3.Dot(Horizontal(probe.normal), normalA) > 0.9f)
                    {
                        across = step;
                    }
                    else
                    {
                        // The first miss marks the wall's end; a wall that continues for the full
                        // 6 m never sets found, and the attempt is dropped.
                        found = true;
                        break;
                    }
                }

                // across stays 0 when the very first probe at 0.4 m misses, and that is refused
                // here.
                if (!found || across < 0.2f)
                {
                    return;
                }

                // From 0.6 m past the last good step and 0.1 m behind the wall plane, a ray cast
                // back along −run looks for the side face that turns the corner.
                if (!Physics.Raycast(
                        first.point + (run * (across + 0.6f)) - (normalA * 0.1f),
                        -run,
                        out var end,
                        1.4f,
                        SurfaceMask,
                        QueryTriggerInteraction.Ignore)
                    || Mathf.Abs(end.normal.y) > 0.3f
                    || !Fixed(end, tile))
                {
                    return;
                }

                normalB = Horizontal(end.normal);
                corner = end.point;
                // The side face of an outside corner must point roughly along run, with a dot
                // product of at least 0.6.
                if (Vector3.Dot(normalB, run) < 0.6f)
                {
                    return;
                }
            }

            // The two faces must be close to perpendicular, with |dot| of at most 0.35, or about
            // 70°–110° apart.
            if (Mathf.Abs(Vector3.Dot(normalA, normalB)) > 0.35f)
            {
                return;
            }

            var denominator = Vector3.Dot(run, normalB);
            if (Mathf.Abs(denominator) < 0.2f)
            {
                return;
            }

            // Intersects the line from first.point along run with the plane through corner that
            // has normalB as its normal. With run = +x, normalB = −x and corner at x = 3 from
            // first at x = 0, this is −3 / −1 = 3 m.
            var distance = Vector3.Dot(corner - first.point, normalB) / denominator;
            if (distance < 0.05f || distance > 8f)
            {
                return;
            }

            var start = first.point + (run * distance);
            // The sum of the two face normals points out along the corner's bisector; for
            // perpendicular unit normals its squared length is 2, so the 0.3 limit rejects faces
            // that nearly oppose each other.
            var normal = normalA + normalB;
            if (normal.sqrMagnitude < 0.3f)
            {
                return;
            }

            normal.Normalize();
            // The vertical run reaches up to 2.4 m each way, and the run is kept only when the
            // total is at least 0.7 m.
            var below = ReachVertical(start, -1f, normal, tile, 2.4f);
            var above = ReachVertical(start, 1f, normal, tile, 2.4f);
            var length = below + above;
            var real = length >= 0.7f;
            // The run starts at the lowest point reached and extends up by length.
            var top = start - (Vector3.up * below);
            if (real && !Claim(top, Vector3.up, length))
            {
                return;
            }

            if (!real)
            {
                return;
            }

            // Outside corners count toward the joint quota and hold their claim, but get no
            // dressing.
            _jointsThisTile++;
            if (convex)
            {
                return;
            }

            Dress(
                first.collider,
                top,
                Vector3.up,
                length,
                normalA,
                normalB,
                Range(random, 0.06f, 0.20f),
                JointKind.Corner,
                random,
                in plan);

            // Rubble looks for floor below a point 0.3 m out from the corner along the bisector.
            if (Has(FlavorFeature.Rubble)
                && Physics.Raycast(start + (normal * 0.3f), Vector3.down, out var landing, 6f, SurfaceMask, QueryTriggerInteraction.Ignore)
                && landing.normal.y > 0.8f
                && Fixed(landing, tile))
            {
                var supplies = Supply(landing.collider);
                // Each of the two litter runs gets half of a roll between ClutterPerJoint/2 and
                // ClutterPerJoint, with a minimum of 2; a ClutterPerJoint of 8 rolls 4–8 and gives
                // 2–4.
                var per = Mathf.Max(2, random.Next(plan.ClutterPerJoint / 2, plan.ClutterPerJoint + 1) / 2);
                // One run goes back along the first wall and one out along the second, both
                // starting from the floor point found in front of the corner.
                Litter(landing.point, -run, Range(random, 0.8f, 1.8f), normalA, Vector3.up, per, in supplies, random);
                Litter(landing.point, normalA, Range(random, 0.8f, 1.8f), normalB, Vector3.up, per, in supplies, random);
            }
        }

        /// <summary>Reserves a run along a joint, or refuses one that overlaps a run already claimed on this tile.</summary>
        private bool Claim(Vector3 start, Vector3 axis, float length)
        {
            var half = length * 0.5f;
            var centre = start + (axis * half);
            foreach (var claim in _claims)
            {
                // Only runs within about 18° of parallel (|dot| ≥ 0.95) can conflict; crossing
                // runs are always allowed.
                if (Mathf.Abs(Vector3.Dot(claim.Axis, axis)) < 0.95f)
                {
                    continue;
                }

                var apart = centre - claim.Start;
                // The length of the cross product is the centre's distance from the claimed line;
                // runs more than 0.3 m off it are separate.
                if (Vector3.Cross(apart, axis).magnitude > 0.3f)
                {
                    continue;
                }

                // The stored length is a half-length. With an existing 2 m run (half 1) and a new
                // 2 m run, centres 1.2 m apart are refused (1.2 < 2 × 0.7 = 1.4), while centres
                // 1.5 m apart are allowed, overlapping by 0.5 m.
                if (Mathf.Abs(Vector3.Dot(apart, axis)) < (half + claim.Length) * 0.7f)
                {
                    return false;
                }
            }

            // The centre and half-length are stored, not the start, and the check above relies on
            // that.
            _claims.Add((centre, axis, half));
            return true;
        }

        /// <summary>
        /// Walks the tile's footprint on a grid and tries a floor piece at every point that is
        /// clear of geometry.
        /// </summary>
        private IEnumerator Sweep(Tile tile, Bounds bounds, Random random, List<GameObject> made, QualityPlan plan)
        {
            if (!Has(FlavorFeature.BrokenFloors))
            {
                yield break;
            }

            // Grid points start half a spacing in from the minimum corner: a footprint from 0 to
            // 10 m gives x = 1.25, 3.75, 6.25 and 8.75.
            const float Spacing = 2.5f;
            // Probing 1.3 m above the bounds' floor keeps the probes above low clutter while still
            // in reach of the 4 m floor ray.
            var y = bounds.min.y + 1.3f;
            for (var x = bounds.min.x + 1.25f; x < bounds.max.x; x += Spacing)
            {
                for (var z = bounds.min.z + 1.25f; z < bounds.max.z; z += Spacing)
                {
                    if (SliceUp())
                    {
                        yield return null;
                    }

                    var origin = new Vector3(x, y, z);
                    // Points inside geometry are skipped, so the downward ray starts in open
                    // space.
                    if (!Physics.CheckSphere(origin, 0.25f, SurfaceMask, QueryTriggerInteraction.Ignore))
                    {
                        SweepFloor(tile, origin, random, made, plan);
                    }
                }
            }
        }

        /// <summary>A floor piece and debris near one grid point, on floors that are neither concrete nor unknown.</summary>
        private void SweepFloor(Tile tile, Vector3 origin, Random random, List<GameObject> made, in QualityPlan plan)
        {
            if (!Has(FlavorFeature.BrokenFloors))
            {
                return;
            }

            // Unlike the joint passes, this ray uses FloorMask, and the floor must be nearly
            // level, with a normal.y of at least 0.9.
            if (!Physics.Raycast(origin, UnityEngine.Vector3.down, out var ground, 4f, FloorMask, QueryTriggerInteraction.Ignore)
                || ground.normal.y < 0.9f
                || !Fixed(ground, tile))
            {
                return;
            }

            var floor = FloorOf(ground);
            // Concrete and unrecognised floors are skipped, and 40% of the remaining points are
            // dropped at random, to thin the grid.
            if (floor is FloorKind.Concrete or FloorKind.Other || random.NextDouble() < 0.4)
            {
                return;
            }

            // Jitter of up to ±0.9 m keeps the pieces off a visible 2.5 m grid.
            var point = new Vector3(
                origin.x + Range(random, -0.9f, 0.9f),
                ground.point.y,
                origin.z + Range(random, -0.9f, 0.9f));
            FloorPiece(tile, made, floor, point, random.NextDouble() < 0.5, random, in plan);
            Debris(floor, ground.collider, point, random, in plan);
        }

        private static bool Has(FlavorFeature feature)
        {
            return FlavorFeatures.Has(feature);
        }

        /// <summary>Whether <paramref name="point" /> lies within <paramref name="gap" /> of a spot already used.</summary>
        private static bool Crowded(List<Vector3> spots, Vector3 point, float gap)
        {
            // Squared distances are compared, so no square root is needed.
            var limit = gap * gap;
            foreach (var spot in spots)
            {
                if ((spot - point).sqrMagnitude < limit)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>How far apart <paramref name="count" /> features sit when spread over the tile's walls.</summary>
        private static float Spacing(Bounds bounds, int count)
        {
            // Wall area is the perimeter times the height, with the height raised to at least 2 m.
            // For a tile 10 × 10 × 3 m that is 120 m².
            var wallArea = 2f * (bounds.size.x + bounds.size.z) * Mathf.Max(2f, bounds.size.y);
            // Each feature gets an equal share of wall area, and 0.8 × its side length is clamped
            // to 2–9 m. Ten features on 120 m² give 0.8 × √12 ≈ 2.77 m; a count of 0 is treated as
            // 1.
            return Mathf.Clamp(0.8f * Mathf.Sqrt(wallArea / Mathf.Max(1, count)), 2f, 9f);
        }

        private Supplies Supply(Collider? source)
        {
            var renderer = source != null ? source.GetComponentInParent<Renderer>() : null;
            // Without a renderer or the tile's material set, the default Supplies is returned, and
            // callers check Any before using it.
            if (renderer == null || _surfaceMaterials == null)
            {
                return default;
            }

            // The first material with a dirt variant decides the look for the whole piece.
            foreach (var sharedMaterial in renderer.sharedMaterials)
            {
                var dirt = _surfaceMaterials.Dirt(sharedMaterial);
                if (dirt != null)
                {
                    return new Supplies(dirt, _surfaceMaterials.Rocks(sharedMaterial), _surfaceMaterials.Trash(sharedMaterial), _surfaceMaterials.Growth(sharedMaterial));
                }
            }

            return default;
        }

        /// <summary>
        /// A fillet of dirt along the joint, then rubble along a floor joint or hanging plaster along
        /// a ceiling joint.
        /// </summary>
        private void Dress(Collider? source, Vector3 start, Vector3 axis, float length, Vector3 first, Vector3 second, float radius, JointKind kind, Random random, in QualityPlan plan)
        {
            // _pile is null after AbortJob or once a tile finishes, so calls made at those times
            // add nothing.
            if (_pile == null || source == null)
            {
                return;
            }

            var supplies = Supply(source);
            if (!supplies.Any)
            {
                return;
            }

            // Fillets are capped per tile by FilletsPerTile, separately from the joint count.
            if (supplies.Dirt != null && _filletsThisTile < plan.FilletsPerTile && Has(FlavorFeature.Fillets))
            {
                _pile.For(supplies.Dirt).AddFillet(start, axis, length, first, second, radius, random);
                _filletsThisTile++;
            }

            // The amount of clutter follows the length of the run.
            var clutter = Mathf.RoundToInt(random.Next(plan.ClutterPerJoint / 2, plan.ClutterPerJoint + 1) * Mathf.Clamp(length / 3f, 0.5f, 1.6f));
            if (clutter <= 0)
            {
                return;
            }

            // Floor joints get rubble, and ceiling joints get hanging plaster; corner joints get
            // only the fillet above.
            if (kind == JointKind.Floor && Has(FlavorFeature.Rubble))
            {
                Litter(start, axis, length, first, second, clutter, supplies, random);
                return;
            }

            if (kind == JointKind.Ceiling && Has(FlavorFeature.HangingPlaster))
            {
                Hanging(start, axis, length, first, second, clutter, supplies, random);
            }
        }
    }
}
