/*
 * Keeps the grime state for each tile and turns finished background bakes into decal projectors.
 * WarmUp is called repeatedly and advances ResourceSteps by one slice per call: it first finds an
 * HDRP decal material to use as a template, then builds three mold, wide cinder, tall cinder and
 * corrosion materials through MakeMaterial. MakeMaterial clones that template and, for painted
 * materials it tracks, keeps a Source holding CPU copies of the texture pixels at a few sizes.
 * Pump takes one queued BakeResult per call and discards it if it is stale. It copies the pixels
 * into a free atlas cell and adds a projector whose UV scale and bias select that cell, then moves
 * the object from the plain set to the baked set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Random = System.Random;

namespace BiasedFeatures.FlavorfulGraphics;

/// <summary>
/// Grime decals and piles: dirt, mold, cinders and rusty patches.
/// </summary>
internal sealed partial class FlavorGrime
{
    /// <summary>
    /// Each tile's list of spawned objects. Pump compares a bake's Made list to this by reference,
    /// so if a tile's list is replaced, every bake still running for it is discarded.
    /// </summary>
    private readonly Dictionary<Tile, List<GameObject>> _objects = new();
    private readonly Dictionary<Tile, int> _decalCounts = new();
    private readonly List<Material> _materials = new();
    private readonly List<Texture2D> _textures = new();
    private readonly List<Material> _cracks = new();
    private readonly List<Material> _molds = new();
    private readonly List<Material> _cinderWide = new();
    private readonly List<Material> _cinderTall = new();
    private readonly List<Material> _corrodes = new();
    private readonly FlavorTraffic _traffic = new();
    private readonly Dictionary<(int, int, int), float> _coverage = new();
    private string _stage = "";
    private readonly Dictionary<Tile, GameObject> _geometry = new();
    private readonly List<(Vector3 Start, Vector3 Axis, float Length)> _claims = new();
    private readonly List<Vector3> _moldSpots = new();
    private readonly List<float> _moldRadii = new();
    private readonly List<Bounds> _doors = new();
    private readonly List<Vector3> _reliefSpots = new();
    private readonly List<Vector3> _tendrilSpots = new();
    private readonly List<Vector3> _veinSpots = new();
    private readonly HashSet<string> _untextured = new();
    private readonly Dictionary<Mesh, (Vector3[], int[], Vector2[])> _meshData = new();
    private readonly Dictionary<GameObject, (Tile, float)> _plain = new();
    /// <summary>
    /// Filled only by MakeMaterial, and only for materials that are both tracked and painted.
    /// </summary>
    private readonly Dictionary<Material, Source> _sources = new();
    /// <summary>
    /// A concurrent queue, so bake results can be added from other threads while Pump removes them
    /// on the calling thread.
    /// </summary>
    private readonly ConcurrentQueue<BakeResult> _results = new();
    /// <summary>
    /// Spawned object mapped to the atlas page, cell index and tile its baked texture occupies.
    /// </summary>
    private readonly Dictionary<GameObject, (AtlasPage, int, Tile)> _baked = new();
    private readonly HashSet<Tile> _decalsHidden = new();
    private readonly List<AtlasPage> _pages = new();
    private readonly BlockingCollection<Action> _jobs = new();
    private readonly List<GameObject> _deadPlain = new();

    /// <summary>
    /// Static, so all instances share this table.
    /// </summary>
    private static readonly Dictionary<string, FloorKind> SoundKinds = new();

    public void Pump()
    {
        ApplyPhase(FlavorDiagnostics.ComparePhase);
        TrimPages();
        // The summary is logged only when nothing is queued, cells were baked since the last
        // report and no bakes are pending. Resetting the counter afterwards prints one line per
        // batch.
        if (_results.IsEmpty)
        {
            if (_bakedCells > 0 && Volatile.Read(ref _pending) == 0)
            {
                BiasedFeatures.Logger.LogInfo($"Flavorful Graphics: finished baking {_bakedCells} decal textures " +
                    $"({_baked.Count} alive, {_pages.Count} atlas pages, about " +
                    $"{PageMegabytes()} MB of video memory).");
                _bakedCells = 0;
            }

            return;
        }

        // Results are left in the queue, not dequeued, so they are applied once warm-up has found
        // a template.
        if (_template == null)
        {
            return; // still warming up
        }

        BakeResult result;
        List<GameObject> parts;
        AtlasPage page;
        int cell;
        // Drops unusable results until one fits in a free cell or the queue is empty, so at most
        // one result is applied per call.
        while (true)
        {
            if (!_results.TryDequeue(out result))
            {
                return;
            }

            // A result whose pixel buffers are missing cannot be copied, so it is skipped.
            if (result.AlbedoData == null || (result.HasNormal && result.NormalData == null))
            {
                continue;
            }

            // The result is stale if the epoch has moved on, its tile is gone, or the tile's
            // object list is no longer the same list instance the bake started with.
            if (result.Epoch != _epoch || result.Tile == null
                || !_objects.TryGetValue(result.Tile, out parts)
                || !ReferenceEquals(parts, result.Made))
            {
                continue;
            }

            page = FindPage(result.HasNormal, out cell);
            if (page != null && cell >= 0)
            {
                break;
            }

            // No atlas cell is free: this result is dropped and the splat
            // keeps its plain decal.
        }

        // The albedo and normal pixels go into the same cell index, so a single UV bias serves
        // both textures.
        CopyCell(result.AlbedoData, false, page, cell);
        if (result.HasNormal)
        {
            CopyCell(result.NormalData, true, page, cell);
        }

        // The count is taken before CreateProjector runs, so parts[retired] is the object it
        // appends to the end of the list.
        int retired = parts.Count;
        CreateProjector(result.Tile, parts, page.Material, result.Position,
            result.Rotation, new Vector2(CellSize, CellSize), result.Distance, 1f,
            0.3f, 0.09f);

        DecalProjector created = parts[retired].GetComponent<DecalProjector>();
        // The cell index is laid out row by row, as index = row * SlotsPerRow + column. This is
        // the same order AtlasPage.Used uses.
        int column = cell % SlotsPerRow;
        int row = cell / SlotsPerRow;
        created.uvScale = new Vector2(0.28076172f, 0.28076172f);
        // The bias starts one pixel inside the cell and is expressed as a fraction of the page.
        // For example, column 2 starts at 2 * CellPixels + 1 pixels, divided by PageSize.
        created.uvBias = new Vector2((column * CellPixels + 1f) / PageSize,
            (row * CellPixels + 1f) / PageSize);

        // The object is now counted as baked, so it leaves the plain set.
        _plain.Remove(parts[retired]);
        _baked[parts[retired]] = (page, cell, result.Tile);
        _bakedCells++;
    }

    public void WarmUp()
    {
        // The flag is set before the enumerator is created, so the resource search runs once even
        // if it fails.
        if (!_resourcesTried)
        {
            _resourcesTried = true;
            _warm = ResourceSteps();
        }

        // Each call advances the enumerator by one step. Once it is exhausted it is cleared, and
        // later calls do nothing.
        if (_warm != null && !_warm.MoveNext())
        {
            _warm = null;
        }
    }

    /// <summary>One slice per call, so that no single frame does all of the
    /// searching and texture generation.</summary>
    private System.Collections.IEnumerator ResourceSteps()
    {
        // If no template is found, no decal materials are built. _unavailable records that decals
        // are skipped.
        _template = FindDecalTemplate();
        if (_template == null)
        {
            _unavailable = true;
            BiasedFeatures.Logger.LogWarning("Flavorful Graphics: no HDRP decal material was found, so the grime " +
                "decals are skipped. Everything else still works.");
            yield break;
        }

        yield return null;

        // Each kind gets three variants with seeds stepping by i; mold uses 173, 202 and 231.
        // Yielding after every texture spreads the generation over separate calls.
        for (int i = 0; i < 3; i++)
        {
            _molds.Add(MakeMaterial(FlavorTextures.Mold(173 + i * 29), null));
            yield return null;

            // The wide and tall lists differ only in the flag passed to Cinder and in their seeds.
            Texture2D cinder = FlavorTextures.Cinder(191 + i * 37, true, out Texture2D cinderNormal);
            _cinderWide.Add(MakeMaterial(cinder, cinderNormal));
            yield return null;

            Texture2D tall = FlavorTextures.Cinder(211 + i * 41, false, out Texture2D tallNormal);
            _cinderTall.Add(MakeMaterial(tall, tallNormal));
            yield return null;

            Texture2D corroded = FlavorTextures.Corrode(317 + i * 37, out Texture2D corrodeNormal);
            _corrodes.Add(MakeMaterial(corroded, corrodeNormal));
            yield return null;
        }
    }

    /// <summary>
    /// Every property is set through helpers that skip names the template lacks. With track on, the
    /// textures and material are recorded, and painted ones also get a Source, which reads the
    /// albedo pixels on the CPU. With paint off, the albedo is neither affected nor masked in.
    /// </summary>
    private Material MakeMaterial(Texture2D albedo, Texture2D normal, bool paint = true, bool track = true) {
        if (track) { _textures.Add(albedo); if (normal != null) _textures.Add(normal); }
        Material material = new(_template)
        {
            name = "BiasedFeatures.FlavorDecalMaterial", hideFlags = HideFlags.HideAndDontSave
        };

        bool hasNormal = normal != null;
        SetTexture(material, "_BaseColorMap", albedo);
        SetColor(material, "_BaseColor", Color.white);
        SetTexture(material, "_NormalMap", normal);
        SetTexture(material, "_MaskMap", null);
        SetFloat(material, "_AffectAlbedo", paint ? 1f : 0f);
        SetFloat(material, "_AffectNormal", hasNormal ? 1f : 0f);
        SetFloat(material, "_AffectMetal", 0f);
        SetFloat(material, "_AffectAO", 0f);
        SetFloat(material, "_AffectSmoothness", 0f);
        SetFloat(material, "_AffectEmission", 0f);
        // 15 has all four low bits set, which enables all four channels of that mask. Zero
        // disables them.
        SetFloat(material, "_DecalColorMask0", paint ? 15f : 0f);
        SetFloat(material, "_DecalColorMask1", hasNormal ? 15f : 0f);
        SetFloat(material, "_DecalColorMask2", 0f);
        SetFloat(material, "_DecalColorMask3", 0f);
        SetFloat(material, "_NormalBlendSrc", 0f);
        SetFloat(material, "_MaskBlendSrc", 0f);

        // The normal-map keyword follows whether a normal texture was given, matching
        // _AffectNormal above.
        if (hasNormal)
        {
            material.EnableKeyword("_NORMALMAP");
        }
        else
        {
            material.DisableKeyword("_NORMALMAP");
        }

        // The mask map is always cleared above, so its keyword is always off.
        material.DisableKeyword("_MASKMAP");

        if (track)
        {
            _materials.Add(material);
            if (paint)
            {
                _sources[material] = new Source(albedo, normal);
            }
        }

        return material;
    }

    /// <summary>
    /// Tries three sources in order and returns the first usable one: the players' slime-on-face
    /// decals, then any loaded DecalProjector, then a new material on the HDRP/Decal shader. It
    /// returns null if that shader is not found.
    /// </summary>
    private static Material FindDecalTemplate()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round != null && round.allPlayerScripts != null)
        {
            foreach (PlayerControllerB controller in round.allPlayerScripts)
            {
                if (controller == null || controller.slimeOnFaceDecals == null)
                {
                    continue;
                }

                foreach (DecalProjector decal in controller.slimeOnFaceDecals)
                {
                    if (decal != null && IsUsable(decal.material))
                    {
                        return decal.material;
                    }
                }
            }
        }

        foreach (DecalProjector decal in Resources.FindObjectsOfTypeAll<DecalProjector>())
        {
            if (decal != null && IsUsable(decal.material))
            {
                return decal.material;
            }
        }

        Shader fallback = Shader.Find("HDRP/Decal");
        return fallback == null
            ? null
            : new Material(fallback) { hideFlags = HideFlags.HideAndDontSave };
    }

    private static bool IsUsable(Material material)
    {
        // MakeMaterial writes the albedo to _BaseColorMap, so a material without that property
        // cannot carry grime.
        return material != null && material.HasProperty("_BaseColorMap");
    }

    private static void SetTexture(Material material, string name, Texture texture)
    {
        if (material.HasProperty(name))
        {
            material.SetTexture(name, texture);
        }
    }

    private static void SetColor(Material material, string name, Color color)
    {
        if (material.HasProperty(name))
        {
            material.SetColor(name, color);
        }
    }

    private static void SetFloat(Material material, string name, float value)
    {
        if (material.HasProperty(name))
        {
            material.SetFloat(name, value);
        }
    }

    /// <summary>
    /// Returns null for an empty list; otherwise every entry is equally likely.
    /// </summary>
    private static Material Pick(List<Material> list, Random random)
    {
        return list.Count == 0 ? null : list[random.Next(0, list.Count)];
    }

    private static float Range(Random random, float min, float max)
    {
        // Linear mapping of NextDouble. For example, Range(r, 0.5f, 1.1f) with a draw of 0.5 gives
        // 0.8.
        return min + ((max - min) * (float)random.NextDouble());
    }

    private static Vector3 Horizontal(Vector3 normal)
    {
        // Drops the vertical part of the vector. If almost nothing remains (horizontal length
        // under 0.01), it falls back to Vector3.forward so normalizing does not divide by near
        // zero.
        normal.y = 0f;
        return normal.sqrMagnitude < 0.0001f ? Vector3.forward : normal.normalized;
    }

    /// <summary>Geometry gathered per material.</summary>
    private sealed class Pile
    {
        private readonly Dictionary<Material, FlavorGeometry> _parts = new();

        public IEnumerable<KeyValuePair<Material, FlavorGeometry>> Parts => _parts;

        public FlavorGeometry For(Material material)
        {
            if (!_parts.TryGetValue(material, out FlavorGeometry geometry))
            {
                geometry = new FlavorGeometry();
                _parts[material] = geometry;
            }

            return geometry;
        }
    }

    private readonly struct Supplies
    {
        public readonly Material Dirt;
        public readonly Material[] Rocks;
        public readonly Material[] Trash;
        public readonly Material[] Growth;

        public Supplies(Material dirt, Material[] rocks, Material[] trash, Material[] growth)
        {
            Dirt = dirt;
            Rocks = rocks;
            Trash = trash;
            Growth = growth;
        }

        /// <summary>
        /// Growth is not checked, so supplies holding only growth materials count as empty.
        /// </summary>
        public bool Any => Dirt != null || Rocks != null || Trash != null;
    }

    /// <summary>An irregular closed outline: a radius for every angle.</summary>
    private sealed class Outline
    {
        private readonly float[] _angles;
        private readonly float[] _radii;
        public readonly float Max;

        public Outline(Random random)
        {
            // The upper bound of Next is exclusive, so the outline has between 5 and 10 points.
            int count = random.Next(5, 11);
            _angles = new float[count];
            _radii = new float[count];
            float step = Mathf.PI * 2f / count;
            float start = Range(random, -Mathf.PI, Mathf.PI);

            for (int i = 0; i < count; i++)
            {
                // Points are spaced evenly from a random start, each shifted by up to 0.38 of a
                // step, so neighbouring points cannot swap order before wrapping.
                _angles[i] = start + (i + Range(random, -0.38f, 0.38f)) * step;
                _radii[i] = Range(random, 0.5f, 1.1f);
            }

            // Half of the outlines get one or two enlarged lobes (1.7 to 2.3 times). The same
            // point can be picked twice and grow further.
            if (random.NextDouble() < 0.5)
            {
                for (int lobes = random.Next(1, 3); lobes > 0; lobes--)
                {
                    _radii[random.Next(0, count)] *= Range(random, 1.7f, 2.3f);
                }
            }

            // 40% of the outlines get one dent of 0.3 to 0.5 times.
            if (random.NextDouble() < 0.4)
            {
                _radii[random.Next(0, count)] *= Range(random, 0.3f, 0.5f);
            }

            // The mean radius is computed after the lobes and dents, so dividing by it makes the
            // final mean radius exactly 1.
            float mean = 0f;
            foreach (float radius in _radii)
            {
                mean += radius / count;
            }

            for (int i = 0; i < count; i++)
            {
                // Wraps each angle into [-π, π). For example, 4 becomes 4 + π = 7.14, then Repeat
                // by 2π gives 0.86, and subtracting π gives about -2.28.
                _angles[i] = Mathf.Repeat(_angles[i] + Mathf.PI, Mathf.PI * 2f) - Mathf.PI;
                _radii[i] /= mean;
                // Max is the largest radius after dividing by the mean.
                Max = Mathf.Max(Max, _radii[i]);
            }

            // Sorting the angles also reorders the radii with them, which At needs for its search.
            Array.Sort(_angles, _radii);
        }

        /// <summary>
        /// Finds the first stored angle above the query and interpolates linearly from the one
        /// before it. Below the first or above the last angle, the pair wraps across ±π by adding
        /// 2π. For example, a query below _angles[0] gives low = count - 1 and high = 0, and both
        /// the upper angle and the query are shifted by 2π.
        /// </summary>
        public float At(float angle)
        {
            int count = _angles.Length;
            int next = 0;
            while (next < count && _angles[next] <= angle)
            {
                next++;
            }

            int low = (next + count - 1) % count;
            int high = next % count;
            float from = _angles[low];
            float to = _angles[high];
            if (to <= from)
            {
                to += Mathf.PI * 2f;
            }

            float at = angle < from ? angle + Mathf.PI * 2f : angle;
            return Mathf.Lerp(_radii[low], _radii[high], Mathf.Clamp01((at - from) / (to - from)));
        }
    }

    private sealed class DecalRecord
    {
        public Material Material;
        public Source Source;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Right;
        public Vector3 Up;
        public Vector2 Size;
        public float Opacity;
    }

    private sealed class PlaneGroup
    {
        public Vector3 Normal;
        public float PlaneSum;
        public readonly List<DecalRecord> Records = new();
    }

    /// <summary>Pixels of a decal texture and a few smaller copies of it.</summary>
    private sealed class Source
    {
        /// <summary>
        /// Level 0 is the full texture. Halving continues while both sides are at least 64 and
        /// fewer than four levels exist. So 256×256 gives 256, 128, 64 and 32, while 100×100 gives
        /// only 100 and 50.
        /// </summary>
        public readonly int Levels;
        public readonly int[] Widths;
        public readonly int[] Heights;
        public readonly Color32[][] Albedo;
        /// <summary>
        /// Each entry is null when the material has no normal texture.
        /// </summary>
        public readonly Color32[][] Normal;

        public Source(Texture2D albedo, Texture2D normal)
        {
            List<Color32[]> albedoLevels = new() { albedo.GetPixels32() };
            List<Color32[]> normalLevels = new() { normal != null ? normal.GetPixels32() : null };
            List<int> widths = new() { albedo.width };
            List<int> heights = new() { albedo.height };

            while (widths[widths.Count - 1] >= 64 && heights[heights.Count - 1] >= 64 && widths.Count < 4)
            {
                int last = widths.Count - 1;
                albedoLevels.Add(Halve(albedoLevels[last], widths[last], heights[last]));
                Color32[] lastNormal = normalLevels[last];
                normalLevels.Add(lastNormal != null ? Halve(lastNormal, widths[last], heights[last]) : null);
                widths.Add(widths[last] / 2);
                heights.Add(heights[last] / 2);
            }

            Levels = albedoLevels.Count;
            Widths = widths.ToArray();
            Heights = heights.ToArray();
            Albedo = albedoLevels.ToArray();
            Normal = normalLevels.ToArray();
        }

        /// <summary>Averages each 2x2 block, weighting the colour by its alpha.</summary>
        private static Color32[] Halve(Color32[] pixels, int width, int height)
        {
            // Integer halving means an odd last row or column is dropped.
            int halfWidth = width / 2;
            int halfHeight = height / 2;
            Color32[] halved = new Color32[halfWidth * halfHeight];

            for (int y = 0; y < halfHeight; y++)
            {
                int top = y * 2 * width;
                int bottom = (y * 2 + 1) * width;
                for (int x = 0; x < halfWidth; x++)
                {
                    Color32 p0 = pixels[top + x * 2];
                    Color32 p1 = pixels[top + x * 2 + 1];
                    Color32 p2 = pixels[bottom + x * 2];
                    Color32 p3 = pixels[bottom + x * 2 + 1];
                    int alpha = p0.a + p1.a + p2.a + p3.a;

                    // A fully transparent block gets a plain average with zero alpha, which avoids
                    // dividing by zero.
                    if (alpha == 0)
                    {
                        halved[y * halfWidth + x] = new Color32(
                            (byte)((p0.r + p1.r + p2.r + p3.r) / 4),
                            (byte)((p0.g + p1.g + p2.g + p3.g) / 4),
                            (byte)((p0.b + p1.b + p2.b + p3.b) / 4),
                            0);
                    }
                    else
                    {
                        // Colours are weighted by alpha, so transparent pixels do not darken the
                        // result. For example, one opaque red pixel and three clear ones give pure
                        // red with alpha 63.
                        halved[y * halfWidth + x] = new Color32(
                            (byte)((p0.r * p0.a + p1.r * p1.a + p2.r * p2.a + p3.r * p3.a) / alpha),
                            (byte)((p0.g * p0.a + p1.g * p1.a + p2.g * p2.a + p3.g * p3.a) / alpha),
                            (byte)((p0.b * p0.a + p1.b * p1.a + p2.b * p2.a + p3.b * p3.a) / alpha),
                            (byte)(alpha / 4));
                    }
                }
            }

            return halved;
        }
    }

    /// <summary>
    /// Made and Epoch identify the spawn state a bake belongs to, and Pump checks both before
    /// applying it.
    /// </summary>
    private sealed class BakeResult
    {
        public Tile Tile;
        public List<GameObject> Made;
        public int Epoch;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Distance;
        public byte[] AlbedoData;
        public byte[] NormalData;
        public bool HasNormal;
    }

    private sealed class AtlasPage
    {
        public Texture2D Albedo;
        public Texture2D Normal;
        public Material Material;
        public bool WithNormal;
        /// <summary>
        /// One flag per cell, indexed row by row to match the UV bias Pump computes.
        /// </summary>
        public readonly bool[] Used = new bool[SlotsPerRow * SlotsPerRow];

        /// <summary>Claims the first free cell, or returns -1 when the page is full.</summary>
        public int Take()
        {
            // A linear scan, so the lowest-numbered free cell is filled first.
            for (int i = 0; i < Used.Length; i++)
            {
                if (!Used[i])
                {
                    Used[i] = true;
                    return i;
                }
            }

            return -1;
        }
    }

    private enum FloorKind
    {
        Concrete = 0,
        Wood = 1,
        Metal = 2,
        Carpet = 3,
        Tile = 4,
        Rock = 5,
        Other = 6,
    }

    private enum JointKind
    {
        Floor = 0,
        Ceiling = 1,
        Corner = 2,
    }
}
