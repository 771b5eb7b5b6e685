/*
 * Turns grime decals into DecalProjector objects or baked atlas cells, and switches both on and
 * off around the viewer. Place filters each decal by per-tile quota, door overlap, position
 * thinning and coverage. While _bakeGroups is set, Place files default-depth decals with a known
 * source by plane; otherwise it creates a projector at once. FinishBakes takes and clears those
 * groups, projects the sparse ones and queues dense cells on one background thread. That thread
 * runs PaintCell and BC3-encodes the pixels, and each result goes to _results tagged with the
 * epoch it was queued under. Raycast helpers test which surfaces count, and ApplyPhase, Cull and
 * CullPlain switch decals and geometry clones with distance hysteresis.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace BiasedFeatures.FlavorfulGraphics;

// Surface sensing, decal placement, baking of dense decal cells into atlas pages, and decal culling.
internal sealed partial class FlavorGrime
{
    /// <summary>
    /// Starts the single baking thread on first use; later calls return at once. Being a background
    /// thread, it does not keep the process alive.
    /// </summary>
    private void EnsureWorker()
    {
        if (_worker != null) return;
        _worker = new System.Threading.Thread(() =>
        {
            // Runs queued jobs in order. A throwing job is swallowed so the loop keeps serving
            // later jobs.
            foreach (Action job in _jobs.GetConsumingEnumerable())
                try { job(); } catch (Exception) { }
        })
        { Name = "BiasedFeatures decal baking", IsBackground = true,
          Priority = System.Threading.ThreadPriority.BelowNormal };
        _worker.Start();
    }

    // Planes with few decals keep plain projectors. Larger planes are split into 12 m cells; a cell
    // with enough decals is baked on the worker, the rest stay projectors.
    private void FinishBakes(DunGen.Tile tile, List<GameObject> made, in QualityPlan plan)
    {
        // Taking the dictionary and nulling the field ends grouping, so later Place calls create
        // projectors directly until the field is set again; a second call returns immediately.
        Dictionary<(int, int, int, int), PlaneGroup> groups = _bakeGroups;
        _bakeGroups = null;
        if (groups == null) return;
        float distance = plan.DecalDistance;
        foreach (PlaneGroup group in groups.Values)
        {
            if (group.Records.Count < MinBakeGroup)
            {
                foreach (DecalRecord record in group.Records)
                    CreateProjector(tile, made, record.Material, record.Center, record.Rotation, record.Size,
                                    distance, record.Opacity, .3f, .09f);
                continue;
            }
            Vector3 normal = group.Normal;
            // Forward is set into the face and the U/V axes span the plane. Near-horizontal faces
            // (|y| > 0.9) use forward as the up hint, because an up almost parallel to the look
            // direction would give a degenerate basis.
            Quaternion rotation = Quaternion.LookRotation(-normal, Mathf.Abs(normal.y) > .9f ? Vector3.forward : Vector3.up);
            Vector3 axisU = rotation * Vector3.right, axisV = rotation * Vector3.up;
            // Group keys round the plane offset to 0.12 m steps, so members differ slightly; the
            // mean offset places the baked quad.
            float plane = group.PlaneSum / group.Records.Count;
            var cells = new Dictionary<(int, int), List<DecalRecord>>();
            foreach (DecalRecord record in group.Records)
            {
                float cu = Vector3.Dot(record.Center, axisU), cv = Vector3.Dot(record.Center, axisV);
                // Half-extents of the rotated decal rectangle along U and V. Example: a 2×1 decal
                // turned 90° has Right on V and Up on U, so eu = 0.5·(0·2 + 1·1) = 0.5 and ev = 1.
                float eu = 0.5f * (Mathf.Abs(Vector3.Dot(record.Right, axisU)) * record.Size.x
                                 + Mathf.Abs(Vector3.Dot(record.Up, axisU)) * record.Size.y);
                float ev = 0.5f * (Mathf.Abs(Vector3.Dot(record.Right, axisV)) * record.Size.x
                                 + Mathf.Abs(Vector3.Dot(record.Up, axisV)) * record.Size.y);
                // A decal crossing a cell border is filed in every cell it overlaps. If CellSize
                // is 12, then cu = 11.5 with eu = 1 gives uFrom = 0 and uTo = 1.
                int uFrom = Mathf.FloorToInt((cu - eu) / CellSize), uTo = Mathf.FloorToInt((cu + eu) / CellSize);
                int vFrom = Mathf.FloorToInt((cv - ev) / CellSize), vTo = Mathf.FloorToInt((cv + ev) / CellSize);
                for (int cellU = uFrom; cellU <= uTo; cellU++)
                    for (int cellV = vFrom; cellV <= vTo; cellV++)
                    {
                        if (!cells.TryGetValue((cellU, cellV), out List<DecalRecord> list))
                        {
                            list = new List<DecalRecord>();
                            cells[(cellU, cellV)] = list;
                        }
                        list.Add(record);
                    }
            }
            // Records painted into a baked cell are not projected again from a sparse neighbour.
            HashSet<DecalRecord> baked = null;
            // First pass: every record in any dense cell is marked, so the second pass never also
            // projects it from a sparse cell it overlaps.
            foreach (KeyValuePair<(int, int), List<DecalRecord>> cell in cells)
                if (cell.Value.Count >= MinCellDecals)
                {
                    baked ??= new HashSet<DecalRecord>();
                    foreach (DecalRecord record in cell.Value) baked.Add(record);
                }
            foreach (KeyValuePair<(int, int), List<DecalRecord>> cell in cells)
            {
                if (cell.Value.Count < MinCellDecals)
                {
                    // For sparse cells the same set also records projected decals, so a decal
                    // overlapping two sparse cells gets one projector, not two.
                    baked ??= new HashSet<DecalRecord>();
                    foreach (DecalRecord record in cell.Value)
                        if (baked.Add(record))
                            CreateProjector(tile, made, record.Material, record.Center, record.Rotation, record.Size,
                                            distance, record.Opacity, .3f, .09f);
                    continue;
                }
                // Cell origin in plane coordinates. Position is the cell centre lifted onto the
                // averaged plane along the normal.
                float u0 = cell.Key.Item1 * CellSize, v0 = cell.Key.Item2 * CellSize;
                List<DecalRecord> records = cell.Value;
                var result = new BakeResult
                {
                    Tile = tile, Made = made, Epoch = _epoch,
                    Position = axisU * (u0 + CellSize / 2f) + axisV * (v0 + CellSize / 2f) + normal * plane,
                    Rotation = rotation, Distance = distance
                };
                EnsureWorker();
                // The count rises before the job is queued and falls only after its result is
                // queued, so it covers the whole time a cell is in flight.
                System.Threading.Interlocked.Increment(ref _pending);
                // The lambda captures result, records, u0 and v0, which are declared inside the
                // loop body, so each job sees its own cell.
                _jobs.Add(() =>
                {
                    try
                    {
                        // A job whose epoch no longer matches skips painting. It still posts its
                        // result, and a failure nulls AlbedoData, so one result arrives per job
                        // either way.
                        if (result.Epoch == _epoch) PaintCell(result, records, axisU, axisV, u0, v0);
                    }
                    catch (Exception) { result.AlbedoData = null; }
                    _results.Enqueue(result);
                    System.Threading.Interlocked.Decrement(ref _pending);
                });
            }
        }
    }

    // Albedo and normal pixels for one cell. Runs on the worker.
    private static void PaintCell(BakeResult result, List<DecalRecord> records,
                                  Vector3 axisU, Vector3 axisV, float u0, float v0)
    {
        // Albedo starts neutral with alpha 0, so untouched pixels stay transparent. Normals start
        // flat at (128,128,255), the tangent-space up direction.
        Color32[] albedo = new Color32[CellPixels * CellPixels], normal = new Color32[CellPixels * CellPixels];
        for (int i = 0; i < albedo.Length; i++)
        {
            albedo[i] = new Color32(90, 85, 80, 0);
            normal[i] = new Color32(128, 128, 255, 255);
        }
        bool any = false, anyNormal = false;

        foreach (DecalRecord d in records)
        {
            Source s = d.Source;
            if (s.Normal[0] != null) anyNormal = true;
            // Decal centre relative to the cell origin in metres, and its Right/Up axes expressed
            // in the plane basis as a 2D rotation.
            float cu = Vector3.Dot(d.Center, axisU) - u0, cv = Vector3.Dot(d.Center, axisV) - v0;
            float rx = Vector3.Dot(d.Right, axisU), ry = Vector3.Dot(d.Right, axisV);
            float ux = Vector3.Dot(d.Up, axisU), uy = Vector3.Dot(d.Up, axisV);
            // This keeps the u and v divisors at least 0.01 for very thin decals.
            float hu = Mathf.Max(0.01f, d.Size.x), hv = Mathf.Max(0.01f, d.Size.y);
            float eu = 0.5f * (Mathf.Abs(rx) * hu + Mathf.Abs(ux) * hv);
            float ev = 0.5f * (Mathf.Abs(ry) * hu + Mathf.Abs(uy) * hv);
            // The pixel rectangle covering the decal's rotated extent, clamped to the cell.
            int x0 = Mathf.Max(0, Mathf.FloorToInt((cu - eu) * CellPixelsPerMetre)), x1 = Mathf.Min(CellPixels - 1, Mathf.CeilToInt((cu + eu) * CellPixelsPerMetre));
            int y0 = Mathf.Max(0, Mathf.FloorToInt((cv - ev) * CellPixelsPerMetre)), y1 = Mathf.Min(CellPixels - 1, Mathf.CeilToInt((cv + ev) * CellPixelsPerMetre));
            // The smallest mip that still gives at least 96 texels per metre.
            int level = 0; float density = s.Widths[0] / hu;
            while (level + 1 < s.Levels && density / (1 << (level + 1)) >= CellPixelsPerMetre) level++;
            int width = s.Widths[level], height = s.Heights[level];
            Color32[] sa = s.Albedo[level], sn = s.Normal[level];
            for (int y = y0; y <= y1; y++)
            {
                float pv = (y + 0.5f) / CellPixelsPerMetre - cv;
                for (int x = x0; x <= x1; x++)
                {
                    float pu = (x + 0.5f) / CellPixelsPerMetre - cu;
                    // Inverse rotation: the pixel offset is projected onto Right and Up, divided
                    // by size and shifted to 0–1. Pixels outside the decal rectangle are dropped
                    // on the next line.
                    float u = (pu * rx + pv * ry) / hu + 0.5f, v = (pu * ux + pv * uy) / hv + 0.5f;
                    if (u < 0f || u >= 1f || v < 0f || v >= 1f) continue;
                    // Nearest-texel sample, with rows indexed by v.
                    Color32 t = sa[(int)(v * height) * width + (int)(u * width)];
                    // Texel alpha is scaled by decal opacity. Anything under about 1/255 is
                    // skipped, so it neither paints nor sets any.
                    float a = t.a * d.Opacity / 255f;
                    if (a < .004f) continue;
                    any = true;
                    int i = y * CellPixels + x; Color32 base_ = albedo[i];
                    // Over-compositing onto the existing pixel, divided by outAlpha to keep
                    // straight colour. Example: a = 0.5 onto alpha 0 gives keep 0, colour = t,
                    // alpha 128. outAlpha is never 0 here because a ≥ .004.
                    float bAlpha = base_.a / 255f, outAlpha = a + bAlpha * (1f - a);
                    float keep = bAlpha * (1f - a);
                    albedo[i] = new Color32(
                        (byte)((t.r * a + base_.r * keep) / outAlpha),
                        (byte)((t.g * a + base_.g * keep) / outAlpha),
                        (byte)((t.b * a + base_.b * keep) / outAlpha),
                        (byte)(outAlpha * 255f + .5f));
                    Color32 n0 = normal[i];
                    // With a normal map the normal lerps toward the sample by a. Without one it
                    // eases 30% of a back toward flat, softening earlier normal detail.
                    if (sn != null)
                    {
                        Color32 n = sn[(int)(v * height) * width + (int)(u * width)];
                        normal[i] = new Color32(
                            (byte)(n0.r + (n.r - n0.r) * a), (byte)(n0.g + (n.g - n0.g) * a),
                            (byte)(n0.b + (n.b - n0.b) * a), 255);
                    }
                    else
                    {
                        float f = a * 0.3f;
                        normal[i] = new Color32(
                            (byte)(n0.r + (128 - n0.r) * f), (byte)(n0.g + (128 - n0.g) * f),
                            (byte)(n0.b + (255 - n0.b) * f), 255);
                    }
                }
            }
        }
        // With no painted pixel, nothing is encoded and AlbedoData stays unset. The normal map is
        // encoded if any decal had a normal source, even one that painted nothing.
        if (!any) return;
        result.AlbedoData = FlavorBc3.Encode(albedo, CellPixels, CellMips);
        result.HasNormal = anyNormal;
        if (anyNormal) result.NormalData = FlavorBc3.Encode(normal, CellPixels, CellMips);
    }

    // A wall hit in a random horizontal direction within 7 m.
    private static bool HitWall(Vector3 from, System.Random random, out RaycastHit hit)
    {
        // Uniform yaw in degrees. Only hits whose normal is nearly horizontal (|y| < 0.3) count as
        // walls.
        float angle = (float)random.NextDouble() * 360f;
        Vector3 direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
        return Physics.Raycast(from, direction, out hit, 7f, SurfaceMask, QueryTriggerInteraction.Ignore)
            && Mathf.Abs(hit.normal.y) < 0.3f;
    }

    // How far along a wall, in 0.3 m steps, the same flat fixed face continues; with a support,
    // the face beside the probe offset must continue too.
    private static float Reach(Vector3 joint, Vector3 direction, Vector3 wallNormal, Vector3 probeOffset,
                               DunGen.Tile tile, float max, float support = 0f)
    {
        // Each step casts from 0.3 m in front of the wall back toward it. The hit must face the
        // same way (dot ≥ 0.9), lie 0.3 ± 0.08 m away so it is the same plane, and pass Fixed. The
        // first failing step stops the walk, so 0 means even 0.3 m failed.
        float reached = 0f;
        Vector3 back = -probeOffset.normalized;
        for (float step = 0.3f; step <= max; step += 0.3f)
        {
            if (!Physics.Raycast(joint + direction * step + wallNormal * 0.3f + probeOffset, -wallNormal,
                                 out RaycastHit wall, 0.7f, SurfaceMask, QueryTriggerInteraction.Ignore)
                || Vector3.Dot(wall.normal, wallNormal) < 0.9f
                || Mathf.Abs(wall.distance - 0.3f) > 0.08f
                || !Fixed(wall, tile))
                break;
            // The support check casts from support metres off the wall back along the probe
            // offset. It needs a face pointing toward the probe at the offset's length ± 0.08 m,
            // which means an edge face still runs beside the strip.
            if (support > 0f
                && (!Physics.Raycast(joint + direction * step + wallNormal * support + probeOffset, back,
                                     out RaycastHit edge, 0.5f, SurfaceMask, QueryTriggerInteraction.Ignore)
                    || Vector3.Dot(edge.normal, -back) < 0.8f
                    || Mathf.Abs(edge.distance - probeOffset.magnitude) > 0.08f
                    || !Fixed(edge, tile)))
                break;
            reached = step;
        }
        return reached;
    }

    // How far up or down from a corner, in 0.3 m steps, a fixed face continues.
    private static float ReachVertical(Vector3 corner, float sign, Vector3 outward, DunGen.Tile tile, float max)
    {
        // Casts from 0.4 m outward back at the face and accepts 0.4 ± 0.12 m. Unlike Reach, the
        // hit normal is not checked.
        float reached = 0f;
        for (float step = 0.3f; step <= max; step += 0.3f)
        {
            if (!Physics.Raycast(corner + Vector3.up * (sign * step) + outward * 0.4f, -outward,
                                 out RaycastHit hit, 0.9f, SurfaceMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(hit.distance - 0.4f) > 0.12f
                || !Fixed(hit, tile))
                break;
            reached = step;
        }
        return reached;
    }

    // A hit counts only on static geometry of this tile: nothing animated, no doors, entrances,
    // items, enemies or players.
    private static bool Fixed(RaycastHit hit, DunGen.Tile tile)
    {
        Collider collider = hit.collider;
        // Colliders on rigidbodies are rejected. The nearest parent Tile must be this exact tile,
        // so hits on neighbouring rooms fail.
        if (collider == null || collider.attachedRigidbody != null) return false;
        if (collider.GetComponentInParent<DunGen.Tile>() != tile) return false;
        return collider.GetComponentInParent<Animator>() == null
            && collider.GetComponentInParent<DoorLock>() == null
            && collider.GetComponentInParent<EntranceTeleport>() == null
            && collider.GetComponentInParent<GrabbableObject>() == null
            && collider.GetComponentInParent<EnemyAI>() == null
            && collider.GetComponentInParent<PlayerControllerB>() == null;
    }

    // Whether the decal's box, padded by 0.1 m, overlaps any door's bounds.
    private bool TouchesDoor(UnityEngine.Vector3 center, UnityEngine.Quaternion rotation,
                             UnityEngine.Vector2 size, float reach)
    {
        // Each door AABB is moved into decal space by its 8 corners and re-boxed there. The result
        // is conservative: a rotated box's local AABB is larger than the box, so near misses can
        // count as touching.
        if (_doors.Count == 0) return false;
        UnityEngine.Quaternion inverse = UnityEngine.Quaternion.Inverse(rotation);
        UnityEngine.Vector3 half = new UnityEngine.Vector3(
            size.x * 0.5f + 0.1f, size.y * 0.5f + 0.1f, reach + 0.1f);
        foreach (UnityEngine.Bounds door in _doors)
        {
            UnityEngine.Vector3 lo = new UnityEngine.Vector3(
                float.MaxValue, float.MaxValue, float.MaxValue), hi = new UnityEngine.Vector3(
                float.MinValue, float.MinValue, float.MinValue);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick the sign of the x, y and z extent.
                UnityEngine.Vector3 world = door.center + UnityEngine.Vector3.Scale(
                    door.extents, new UnityEngine.Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                UnityEngine.Vector3 local = inverse * (world - center);
                lo = UnityEngine.Vector3.Min(lo, local);
                hi = UnityEngine.Vector3.Max(hi, local);
            }
            // Overlap uses strict inequalities, so boxes that only meet at a face do not count.
            // The z half-depth is reach + 0.1 on both sides of the centre.
            if (lo.x < half.x && hi.x > -half.x && lo.y < half.y && hi.y > -half.y
                && lo.z < half.z && hi.z > -half.z) return true;
        }
        return false;
    }

    private bool NearDoor(UnityEngine.Vector3 point, float distance)
    {
        // SqrDistance is 0 inside the bounds, and comparing squares avoids a square root.
        foreach (UnityEngine.Bounds door in _doors)
            if (door.SqrDistance(point) < distance * distance) return true;
        return false;
    }

    private void PlaceOnFace(DunGen.Tile tile, List<GameObject> made, UnityEngine.Material material,
                             UnityEngine.Vector3 centre, UnityEngine.Vector3 faceNormal,
                             float sizeX, float sizeY, in QualityPlan plan, float opacity,
                             System.Random random)
    {
        // Forward points into the face.
        UnityEngine.Vector3 up = Mathf.Abs(faceNormal.y) > .9f ? UnityEngine.Vector3.forward : UnityEngine.Vector3.up;
        // The random roll about the face normal varies the decal orientation between placements.
        UnityEngine.Quaternion rotation =
            UnityEngine.Quaternion.LookRotation(-faceNormal, up) *
            UnityEngine.Quaternion.Euler(0, 0, Range(random, 0f, 360f));
        Place(tile, made, material, centre, rotation,
              new UnityEngine.Vector2(sizeX, sizeY), plan, opacity);
    }

    private void Place(DunGen.Tile tile, List<GameObject> made, UnityEngine.Material material,
                       UnityEngine.Vector3 center, UnityEngine.Quaternion rotation,
                       UnityEngine.Vector2 size, in QualityPlan plan, float opacity,
                       float depth = .3f, float outset = .09f)
    {
        // The quota counts decals filed for baking as well as projectors.
        if (material == null || _decalsThisTile >= plan.MaxDecals) return;
        if (TouchesDoor(center, rotation, size, depth + outset)) return;
        float square = size.x * size.y;
        if (square <= BigDecalArea)
        {
            // A position hash thins small coverage decals, and any cell that has taken its share of
            // paint stops admitting more.
            float salt = Mathf.Sin(center.x * 12.9898f + center.y * 37.719f + center.z * 78.233f) * 43758.5453f;
            if (Mathf.Abs(salt) % 1f < DecalThinning) return;
            // Coverage is tallied per CoverageCell cube. Each small decal adds area/2.25, capped
            // at 1: a 1×1 adds 0.44 and a 1.5×1.5 adds 1. The check runs before the add, so a cell
            // can end up to 1 over MaxLayers. Big decals skip thinning and coverage.
            var key = (Mathf.FloorToInt(center.x / CoverageCell),
                       Mathf.FloorToInt(center.y / CoverageCell),
                       Mathf.FloorToInt(center.z / CoverageCell));
            _coverage.TryGetValue(key, out float covered);
            if (covered >= MaxLayers) return;
            _coverage[key] = covered + Mathf.Min(1f, square / 2.25f);
        }
        // Default-depth decals with a known source are grouped by plane for baking; the rest
        // become projectors right away.
        if (_bakeGroups != null && depth == .3f && Mathf.Approximately(outset, .09f)
            && _sources.TryGetValue(material, out Source source))
        {
            // The outward face normal, the reverse of the rotation's forward.
            Vector3 faceNormal = rotation * Vector3.back;
            // Key is the normal rounded to 0.1 steps plus the plane offset in 0.12 m steps.
            // Example: normal (0,0,1) at z = 3.05 gives (0,0,10,25).
            var key = (Mathf.RoundToInt(faceNormal.x * 10f), Mathf.RoundToInt(faceNormal.y * 10f),
                       Mathf.RoundToInt(faceNormal.z * 10f), Mathf.RoundToInt(Vector3.Dot(center, faceNormal) / .12f));
            if (!_bakeGroups.TryGetValue(key, out PlaneGroup group))
            {
                group = new PlaneGroup { Normal = faceNormal.normalized };
                _bakeGroups[key] = group;
            }
            group.PlaneSum += Vector3.Dot(center, faceNormal);
            // Right and Up are stored so the worker needs no rotations. Opacity is clamped here,
            // before painting.
            group.Records.Add(new DecalRecord
            {
                Material = material, Source = source, Center = center, Rotation = rotation,
                Right = rotation * Vector3.right, Up = rotation * Vector3.up, Size = size,
                Opacity = Mathf.Clamp01(opacity)
            });
            _decalsThisTile++;
            return;
        }
        CreateProjector(tile, made, material, center, rotation, size,
                        plan.DecalDistance, opacity, depth, outset);
        _decalsThisTile++;
    }

    private void CreateProjector(DunGen.Tile tile, List<GameObject> made, UnityEngine.Material material,
                                 UnityEngine.Vector3 center, UnityEngine.Quaternion rotation,
                                 UnityEngine.Vector2 size, float distance, float opacity,
                                 float depth, float outset)
    {
        GameObject decal = new GameObject("FlavorDecal") { hideFlags = HideFlags.HideAndDontSave };
        decal.transform.SetParent(tile.transform, true);
        UnityEngine.Vector3 forward = rotation * UnityEngine.Vector3.back;
        // Outset lifts the object off the surface along the outward normal. The pivot shift makes
        // the box run depth metres into it: with .09 and .3 it spans 0.09 m in front to 0.21 m
        // behind.
        decal.transform.SetPositionAndRotation(center + forward * outset, rotation);
        // Undo the room's lossy scale so the box keeps its size.
        UnityEngine.Vector3 scale = tile.transform.lossyScale;
        // A zero scale component is left at 1 instead of dividing by zero.
        decal.transform.localScale = new UnityEngine.Vector3(
            scale.x != 0f ? 1f / scale.x : 1f,
            scale.y != 0f ? 1f / scale.y : 1f,
            scale.z != 0f ? 1f / scale.z : 1f);
        DecalProjector projector = decal.AddComponent<DecalProjector>();
        projector.material = material;
        projector.size = new UnityEngine.Vector3(size.x, size.y, depth);
        projector.pivot = new UnityEngine.Vector3(0, 0, depth / 2f);
        // Small decals are capped at SmallDecalDistance. The chosen value is stored in _plain so
        // CullPlain uses the same distance.
        float drawDistance = size.x * size.y <= BigDecalArea ? Mathf.Min(distance, SmallDecalDistance) : distance;
        projector.drawDistance = drawDistance;
        projector.fadeScale = .85f;
        projector.fadeFactor = Mathf.Clamp01(opacity);
        projector.decalLayerMask = DecalLayerEnum.DecalLayerDefault;
        made.Add(decal);
        _plain[decal] = (tile, drawDistance);
    }

    private void TrimPages()
    {
        // Runs at most every 5 s of unscaled time.
        if (Time.unscaledTime < _nextTrim) return;
        _nextTrim = Time.unscaledTime + 5f;
        int spare = 0;
        // Walking backwards keeps RemoveAt from shifting pages still to visit. The first two fully
        // unused pages met, nearest the list end, are kept as spares and the rest are destroyed.
        for (int i = _pages.Count - 1; i >= 0; i--)
        {
            AtlasPage page = _pages[i];
            if (Array.IndexOf(page.Used, true) >= 0) continue;
            if (++spare <= 2) continue;
            if (page.Material != null) UnityEngine.Object.Destroy(page.Material);
            if (page.Albedo != null) UnityEngine.Object.Destroy(page.Albedo);
            if (page.Normal != null) UnityEngine.Object.Destroy(page.Normal);
            _pages.RemoveAt(i);
        }
    }

    private int PageMegabytes()
    {
        int total = 0;
        // A fixed per-page estimate, not a measurement: 21 for albedo only, doubled with a normal
        // page.
        foreach (AtlasPage page in _pages)
            total += page.WithNormal ? 42 : 21;
        return total;
    }

    private AtlasPage FindPage(bool withNormal, out int slot)
    {
        foreach (AtlasPage page in _pages)
        {
            if (page.WithNormal != withNormal) continue;
            // A negative slot means the page is full, so the search moves on. Pages of the other
            // kind are never shared.
            slot = page.Take();
            if (slot >= 0) return page;
        }
        var created = new AtlasPage { WithNormal = withNormal };
        created.Albedo = NewPageTexture(false);
        if (withNormal) created.Normal = NewPageTexture(true);
        created.Material = MakeMaterial(created.Albedo, withNormal ? created.Normal : null, true, false);
        _pages.Add(created);
        slot = created.Take();
        return created;
    }

    private static Texture2D NewPageTexture(bool linear)
    {
        // Normal pages are linear and albedo pages sRGB, and both are DXT5 with CellMips levels.
        var texture = new Texture2D(PageSize, PageSize, TextureFormat.DXT5, CellMips, linear)
        { name = linear ? "BiasedFeatures.FlavorPageNormal" : "BiasedFeatures.FlavorPage", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave };
        // Blank until a bake copies encoded mips into its cells.
        texture.Apply(false, true);
        return texture;
    }

    private static void CopyCell(byte[] data, bool linear, AtlasPage page, int slot)
    {
        var cell = new Texture2D(CellPixels, CellPixels, TextureFormat.DXT5, CellMips, linear) { hideFlags = HideFlags.HideAndDontSave };
        // The raw data must be BC3 blocks for CellPixels with CellMips levels, as PaintCell's
        // encode produces.
        cell.LoadRawTextureData(data); cell.Apply(false, true);
        // Slot to grid position. Example: slot 5 with 4 per row is column 1, row 1; at mip 1 the x
        // offset is CellPixels >> 1.
        int column = slot % SlotsPerRow, row = slot / SlotsPerRow; Texture2D destination = linear ? page.Normal : page.Albedo;
        for (int level = 0; level < CellMips; level++) // cell mips are square, so the copies pack into the page mips
            Graphics.CopyTexture(cell, 0, level, 0, 0, CellPixels >> level, CellPixels >> level,
                                 destination, 0, level, (column * CellPixels) >> level, (row * CellPixels) >> level);
        UnityEngine.Object.Destroy(cell);
    }

    public void SetGeometryVisible(DunGen.Tile tile, bool visible)
    {
        // Unknown tiles and destroyed clones are ignored.
        if (tile == null || !_geometry.TryGetValue(tile, out GameObject clone) || clone == null) return;
        if (clone.activeSelf != visible) clone.SetActive(visible);
    }

    private void ApplyPhase(int phase)
    {
        if (phase == _appliedPhase) return;
        _appliedPhase = phase;
        // Phase 0 shows both, 1 only geometry, 2 only decals, and 3 or 4 neither, matching the
        // properties below. This method only deactivates objects; the cull passes turn decals back
        // on.
        bool wantsDecals = phase == 0 || phase == 2;
        bool wantsGeometry = phase == 0 || phase == 1;
        if (!wantsDecals)
        {
            foreach (GameObject decal in _plain.Keys)
                if (decal != null) decal.SetActive(false);
            foreach (GameObject decal in _baked.Keys)
                if (decal != null) decal.SetActive(false);
        }
        if (!wantsGeometry)
        {
            foreach (GameObject clone in _geometry.Values)
                if (clone != null) clone.SetActive(false);
        }
        _nextCull = 0f; _nextPlainCull = 0f; // re-enable promptly when a phase turns back on
    }

    public bool DecalsOff => _appliedPhase is 1 or 3 or 4;
    public bool OriginalSurfaces => _appliedPhase == 4;

    public bool GeometryOff => _appliedPhase is 2 or 3 or 4;

    public void Cull(Transform viewer, float distance)
    {
        // Throttled to every 0.25 s and skipped entirely while decals are off.
        if (viewer == null || Time.unscaledTime < _nextCull || DecalsOff) return;
        _nextCull = Time.unscaledTime + 0.25f;
        Vector3 position = viewer.position;
        // Baked cells enable within distance + 10 m and disable beyond distance + 14 m.
        float enableSq = (distance + 10f) * (distance + 10f), disableSq = (distance + 14f) * (distance + 14f);
        foreach (KeyValuePair<GameObject, (AtlasPage page, int slot, DunGen.Tile tile)> entry in _baked)
        {
            GameObject decal = entry.Key;
            if (decal == null) continue;
            // A hidden tile turns its cells off regardless of distance.
            bool hidden = entry.Value.tile != null && _decalsHidden.Contains(entry.Value.tile);
            float sqr = (decal.transform.position - position).sqrMagnitude;
            if (decal.activeSelf) { if (hidden || sqr > disableSq) decal.SetActive(false); }
            else if (!hidden && sqr < enableSq) decal.SetActive(true);
        }
        CullPlain(position);
    }

    private void CullPlain(Vector3 position)
    {
        // Throttled to every 0.5 s. It runs from Cull, so it stops too while decals are off.
        if (Time.unscaledTime < _nextPlainCull) return;
        _nextPlainCull = Time.unscaledTime + 0.5f;
        // Removing entries mid-enumeration breaks the enumerator: collect first.
        _deadPlain.Clear();
        foreach (KeyValuePair<GameObject, (DunGen.Tile tile, float distance)> entry in _plain)
        {
            GameObject decal = entry.Key;
            // Unity's == treats destroyed objects as null. Their entries are removed by reference
            // after the loop.
            if (decal == null) { _deadPlain.Add(decal); continue; }
            // Objects also in _baked are left to Cull.
            if (_baked.ContainsKey(decal)) continue;
            bool hidden = entry.Value.tile != null && _decalsHidden.Contains(entry.Value.tile);
            float distance = entry.Value.distance;
            // Enable within the draw distance + 3 m, disable beyond + 6 m, so edge decals do not flicker.
            float sqr = (decal.transform.position - position).sqrMagnitude;
            if (decal.activeSelf)
            {
                float disable = distance + 6f;
                if (hidden || sqr > disable * disable) decal.SetActive(false);
            }
            else
            {
                // Example: draw distance 18 turns a projector on inside 21 m and off beyond 24 m.
                float enable = distance + 3f;
                if (!hidden && sqr < enable * enable) decal.SetActive(true);
            }
        }
        foreach (GameObject dead in _deadPlain) _plain.Remove(dead);
    }

    public bool DecalsHidden(DunGen.Tile tile) => _decalsHidden.Contains(tile);

    public void SetDecalsHidden(DunGen.Tile tile, bool hidden)
    {
        // Only records the flag; the next cull pass applies it.
        if (hidden) { _decalsHidden.Add(tile); return; }
        _decalsHidden.Remove(tile);
    }

    private void Dispose(GameObject item)
    {
        // ReferenceEquals lets a destroyed but still-referenced object have its entries removed
        // too.
        if (!ReferenceEquals(item, null)) _plain.Remove(item);
        if (!ReferenceEquals(item, null) && _baked.TryGetValue(item, out (AtlasPage page, int slot, DunGen.Tile tile) baked))
        {
            // Freeing the slot lets Take reuse it and lets TrimPages reclaim a page once all its
            // slots are free.
            baked.page.Used[baked.slot] = false;
            _baked.Remove(item);
        }
        FlavorGeometry.Destroy(item);
    }
}
