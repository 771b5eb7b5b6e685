/*
 * Replaces materials on level and creature renderers with tinted, worn copies and keeps enough
 * bookkeeping to switch back. ApplySurfaces and ApplyCreature clone eligible materials, caching
 * the clones per source, then record each renderer's array in _originals and the new one in
 * _replacements and assign whichever set _showingOriginals selects. ShowOriginals flips every
 * recorded renderer between the two arrays, and RestoreAll puts originals back and destroys each
 * clone, detail texture and murk sheet it made. HideBlockers gives thin blocker panels the
 * material of the wall beside them, queuing panels whose wall is not reskinned yet for
 * FinishWaiting to retry. Further factory methods build solid-coloured or darkened materials from
 * a donor's shader.
 */
using System;
using System.Collections.Generic;
using DunGen;
using UnityEngine;
using Random = System.Random;

namespace BiasedFeatures.FlavorfulGraphics {
    /// <summary>
    /// One instance owns every material, texture and GameObject it creates; only the property ids
    /// and word lists are static.
    /// </summary>
    internal sealed class FlavorMaterials {
        /// <summary>
        /// A render queue at or above this counts as transparent: Eligible rejects such materials
        /// and IsWater requires them.
        /// </summary>
        private const int RenderQueueTransparent = 3000;
        /// <summary>
        /// Largest emissive channel still counted as not glowing; a material with any channel above
        /// 0.05 is left alone by Eligible.
        /// </summary>
        private const float EmissiveLimit = 0.05f;
        /// <summary>
        /// _details holds DetailStyles × DetailVariants = 12 textures, indexed in AddDetail as
        /// style × 2 + variant, so DetailStyle values must stay below 6.
        /// </summary>
        private const int DetailVariants = 2;
        private const int DetailStyles = 6;
        /// <summary>
        /// Layer mask for the wall raycasts in Blend.
        /// </summary>
        private const int WallMask = 2304;
        /// <summary>
        /// Seconds a queued blocker panel may wait for its wall before FinishWaiting drops it.
        /// </summary>
        private const float WaitGiveUp = 120f;
        /// <summary>
        /// HideBlockers only considers renderers on this layer or on layer 0.
        /// </summary>
        private const int RoomLayer = 8;

        /// <summary>
        /// BaseColor and Smoothness are later written without a HasProperty check because each
        /// material reaching those writes is a clone of a source that passed Eligible; the optional
        /// properties are always checked first.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
        private static readonly int SmoothnessRemapMin = Shader.PropertyToID("_SmoothnessRemapMin");
        private static readonly int SmoothnessRemapMax = Shader.PropertyToID("_SmoothnessRemapMax");
        private static readonly int NormalScale = Shader.PropertyToID("_NormalScale");
        private static readonly int MaskMap = Shader.PropertyToID("_MaskMap");
        private static readonly int BaseColorMap = Shader.PropertyToID("_BaseColorMap");
        private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
        private static readonly int DetailMap = Shader.PropertyToID("_DetailMap");
        private static readonly int DetailAlbedoScale = Shader.PropertyToID("_DetailAlbedoScale");
        private static readonly int DetailNormalScale = Shader.PropertyToID("_DetailNormalScale");
        private static readonly int DetailSmoothnessScale = Shader.PropertyToID("_DetailSmoothnessScale");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int MetallicRemapMax = Shader.PropertyToID("_MetallicRemapMax");
        private static readonly int SpecularAAVariance = Shader.PropertyToID("_SpecularAAScreenSpaceVariance");
        private static readonly int SpecularAAThreshold = Shader.PropertyToID("_SpecularAAThreshold");

        /// <summary>
        /// Substrings matched against the lowercase material-plus-renderer name in Classify. Metal
        /// is tested before floor, ceiling and wall, so "steel floor" counts as metal.
        /// </summary>
        private static readonly string[] MetalWords = {
            "metal", "steel", "iron", "rust", "pipe", "vent", "grate", "rail", "truss", "girder", "beam", "duct",
            "scaffold", "catwalk", "pole", "sheet",
        };
        private static readonly string[] FloorWords = { "floor", "ground", "carpet" };
        private static readonly string[] CeilingWords = { "ceil", "roof" };
        private static readonly string[] WallWords = { "wall", "brick", "plaster", "paper" };

        /// <summary>
        /// Material arrays as they were before the first swap, keyed by renderer. A renderer
        /// present here is skipped by ApplySurfaces and ApplyCreature, so repeated calls on the
        /// same list do not stack variants.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _originals = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// The swapped-in arrays, kept beside _originals so ShowOriginals can flip in both
        /// directions.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _replacements = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// Variant sets per source material and surface kind; a cached set is reused only when its
        /// length matches the requested count.
        /// </summary>
        private readonly Dictionary<(Material, SurfaceKind), Material[]> _surfaceVariants =
            new Dictionary<(Material, SurfaceKind), Material[]>();
        /// <summary>
        /// One creature clone per source material, shared by every renderer that uses that
        /// material.
        /// </summary>
        private readonly Dictionary<Material, Material> _creatureVariants = new Dictionary<Material, Material>();
        /// <summary>
        /// One darkened copy per source material.
        /// </summary>
        private readonly Dictionary<Material, Material> _dirt = new Dictionary<Material, Material>();
        /// <summary>
        /// Every Material built through Clone, so RestoreAll can destroy them; the caches and
        /// palettes only hold references into this list.
        /// </summary>
        private readonly List<Material> _created = new List<Material>();
        /// <summary>
        /// Detail textures generated lazily by AddDetail and shared by every material that picks
        /// the same slot.
        /// </summary>
        private readonly Texture2D[] _details = new Texture2D[DetailStyles * DetailVariants];
        /// <summary>
        /// Water renderers that already have a murk sheet.
        /// </summary>
        private readonly HashSet<Renderer> _murked = new HashSet<Renderer>();
        private readonly FlavorCrevices _crevices = new FlavorCrevices();
        private readonly FlavorAlign _align = new FlavorAlign();
        /// <summary>
        /// Blocker panels waiting for their wall: renderer, bounds and normal captured when queued,
        /// the room centre, and the Time.time of queuing.
        /// </summary>
        private readonly List<(Renderer, Bounds, Vector3, Vector3, float)> _waiting =
            new List<(Renderer, Bounds, Vector3, Vector3, float)>();
        /// <summary>
        /// Murk sheet GameObjects, destroyed by RestoreAll.
        /// </summary>
        private readonly List<GameObject> _murkSheets = new List<GameObject>();

        /// <summary>
        /// True while originals are shown; swaps made in this state are recorded but the originals
        /// stay on screen.
        /// </summary>
        private bool _showingOriginals;
        /// <summary>
        /// Palettes built once from the first eligible donor and then returned for any later source
        /// until RestoreAll clears them.
        /// </summary>
        private Material[] _rocks;
        private Material[] _trash;
        private Material[] _growth;
        private Material[] _algae;
        /// <summary>
        /// Fresh variant sets built during the current ApplySurfaces call; GetSurfaceVariants
        /// increments it on each cache miss.
        /// </summary>
        private int _newSets;
        /// <summary>
        /// Time.time before which FinishWaiting does nothing.
        /// </summary>
        private float _nextWaiting;
        /// <summary>
        /// Single murk material shared by all murk sheets.
        /// </summary>
        private Material _murkMaterial;

        // Swaps eligible materials for toned variants, picked per half-metre position. Returns false
        // when the budget of new variant sets for this call ran out before every renderer was seen.
        public bool ApplySurfaces(List<Renderer> renderers, Bounds area, int variants, bool sheen, int newSetsAtOnce = 1) {
            // A count below one is raised to one, so the modulo pick below never divides by zero.
            variants = Mathf.Max(1, variants);
            // The budget is per call. Renderers already recorded in _originals are skipped, so
            // calling again with the same list picks up where the last call stopped.
            _newSets = 0;
            // A near-zero area (squared size up to 0.01) turns off the floor/ceiling size test in
            // Classify.
            bool hasArea = area.size.sqrMagnitude > 0.01f;
            foreach (Renderer renderer in renderers) {
                // The budget is checked before each renderer, not each material, so one renderer
                // can push _newSets past the limit: with a budget of 1, a renderer whose three
                // materials all miss the cache builds three sets, and the call returns false at
                // the next renderer.
                if (_newSets >= newSetsAtOnce) {
                    return false;
                }
                // Renderers already swapped, and those FlavorDoors.IsDoor reports as doors, are
                // left untouched.
                if (renderer == null || _originals.ContainsKey(renderer) || FlavorDoors.IsDoor(renderer)) {
                    continue;
                }
                Material[] original = renderer.sharedMaterials;
                // Array.Clone copies only the array, so slots that are not replaced keep their
                // original material.
                Material[] set = (Material[])original.Clone();
                bool changed = false;
                Vector3 position = renderer.transform.position;
                // Snaps to a half-metre grid: position (1.2, 0, 3.74) becomes cell (2, 0, 7), so
                // renderers in the same cell sharing a material get the same variant.
                Vector3Int cell = new Vector3Int(Mathf.RoundToInt(position.x * 2.0f), Mathf.RoundToInt(position.y * 2.0f),
                    Mathf.RoundToInt(position.z * 2.0f));
                for (int i = 0; i < original.Length; i++) {
                    Material material = original[i];
                    if (!Eligible(material)) {
                        continue;
                    }
                    SurfaceKind kind = Classify(renderer, material, area, hasArea);
                    Material[] choices = GetSurfaceVariants(material, kind, variants, sheen);
                    // The uint casts keep the modulo non-negative for negative hashes. The pick
                    // depends only on cell and material, never on the order renderers arrive in.
                    int pick = (int)((uint)Hash(cell.x, cell.y, cell.z, StableId(material)) % (uint)choices.Length);
                    set[i] = choices[pick];
                    changed = true;
                }
                // Only renderers that actually changed are recorded; renderers with no eligible
                // material are checked again on later calls.
                if (changed) {
                    _originals[renderer] = original;
                    _replacements[renderer] = set;
                    renderer.sharedMaterials = _showingOriginals ? original : set;
                }
            }
            return true;
        }

        // Walls, floors and ceilings get a single variant; metal and everything else may get several.
        private Material[] GetSurfaceVariants(Material source, SurfaceKind kind, int count, bool sheen) {
            bool single = kind == SurfaceKind.Wall || kind == SurfaceKind.Floor || kind == SurfaceKind.Ceiling;
            if (single) {
                count = 1;
            }
            (Material, SurfaceKind) key = (source, kind);
            // A cached set of another length, from an earlier call with a different variant count,
            // is rebuilt and replaces the old entry; the old clones stay in _created until
            // RestoreAll.
            if (_surfaceVariants.TryGetValue(key, out Material[] cached) && cached.Length == count) {
                return cached;
            }
            // Only this cache-miss path counts against the ApplySurfaces budget.
            long started = FlavorDiagnostics.Begin();
            _newSets++;
            Material[] variants = new Material[count];
            // Seeded from the material's stable id and its kind, so the same source and kind give
            // the same tones and offsets in any scene. The draws below must keep their order for
            // that to hold.
            Random random = new Random(StableId(source) * 31 + (int)kind);
            for (int i = 0; i < count; i++) {
                Material variant = Clone(source, kind.ToString() + " " + i);
                // FlavorFeature.Surfaces gates the tint, sparkle softening, normal boost, wear and
                // tiling changes; crevices and sharp angles have their own switches, so with
                // Surfaces off a wall variant can still differ from its source.
                bool surfaces = FlavorFeatures.Has(FlavorFeature.Surfaces);
                if (surfaces) {
                    Tone(variant, kind, random);
                    SoftenSparkle(variant);
                }
                if (kind == SurfaceKind.Wall) {
                    if (FlavorFeatures.Has(FlavorFeature.WallCrevices)) {
                        _crevices.Deepen(variant, source);
                    }
                    if (FlavorFeatures.Has(FlavorFeature.SharpAngles)) {
                        _crevices.Sharpen(variant);
                    }
                }
                if (kind == SurfaceKind.Wall && surfaces) {
                    // Normal scale times 1.7, clamped to 4: a scale of 1 becomes 1.7, while 3
                    // would become 4.
                    ScaleNormal(variant, 1.7f);
                }
                // Wear runs after Tone, so its random draws follow the tone draws in the shared
                // generator.
                if (sheen && surfaces) {
                    Wear(variant, kind, random);
                }
                // Only kinds that get several variants are shifted. Offset and stretch are drawn
                // even when the texture is not tiled, keeping the generator in step for the next
                // variant.
                if (surfaces && !single && variant.HasProperty(BaseColorMap) && variant.GetTexture(BaseColorMap) != null) {
                    Vector2 offset = new Vector2((float)random.NextDouble(), (float)random.NextDouble());
                    // Stretch lies between 0.92 and 1.12: a scale of (2, 2) with a draw of 0.5
                    // becomes (2.04, 2.04).
                    float stretch = Mathf.Lerp(0.92f, 1.12f, (float)random.NextDouble());
                    Vector2 scale = variant.GetTextureScale(BaseColorMap);
                    // Only textures that already repeat, unshifted, can be moved without showing a seam.
                    bool tiled = variant.GetTexture(BaseColorMap).wrapMode == TextureWrapMode.Repeat
                                 && variant.GetTextureOffset(BaseColorMap).sqrMagnitude < 0.0001f
                                 && Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y)) > 1.05f;
                    if (tiled) {
                        variant.SetTextureOffset(BaseColorMap, offset);
                        variant.SetTextureScale(BaseColorMap, scale * stretch);
                    }
                }
                variants[i] = variant;
            }
            // Overwrites any stale set of another length under the same key.
            _surfaceVariants[key] = variants;
            FlavorDiagnostics.End(FlavorPhase.Variant, started, source);
            return variants;
        }

        /// <summary>
        /// Multiplies the base colour by a brightness and a per-channel tint, keeping alpha. Walls,
        /// floors and ceilings get brightness 1 and a white tint, so their colour is unchanged;
        /// metal uses three random draws and other kinds two.
        /// </summary>
        private static void Tone(Material variant, SurfaceKind kind, Random random) {
            Color colour = variant.GetColor(BaseColor);
            float brightness;
            Color tint = Color.white;
            switch (kind) {
                case SurfaceKind.Wall:
                case SurfaceKind.Floor:
                case SurfaceKind.Ceiling:
                    brightness = 1.0f;
                    break;
                case SurfaceKind.Metal:
                    brightness = Mathf.Lerp(0.8f, 1.05f, (float)random.NextDouble());
                    float strength = Mathf.Lerp(0.5f, 1.0f, (float)random.NextDouble());
                    Color cast;
                    // Next(0, 4) returns 0 to 3, so each of the four casts is equally likely.
                    switch (random.Next(0, 4)) {
                        case 0:
                            cast = new Color(0.93f, 0.98f, 1.06f);
                            break;
                        case 1:
                            cast = new Color(1.14f, 0.95f, 0.8f);
                            break;
                        case 2:
                            cast = new Color(0.95f, 1.04f, 0.96f);
                            break;
                        default:
                            cast = new Color(0.88f, 0.88f, 0.9f);
                            break;
                    }
                    // Reflectors keep their own colour.
                    float reflective = Reflective(variant);
                    // Metallic 0.7 or above gives reflective 1, so brightness returns to 1 and the
                    // tint to white, leaving the colour as authored; metallic 0.5 gives 0.5 and
                    // halves both effects.
                    brightness = Mathf.Lerp(brightness, 1.0f, reflective);
                    tint = Color.Lerp(Color.white, cast, strength * (1.0f - reflective));
                    break;
                default:
                    brightness = Mathf.Lerp(0.92f, 1.06f, (float)random.NextDouble());
                    // Cast spans about ±0.06: a draw near 1 gives tint (1.06, 1, 0.94), warmer; a
                    // draw near 0 gives (0.94, 1, 1.06), cooler.
                    tint = CastTint((float)(random.NextDouble() - 0.5) * 0.12f);
                    break;
            }
            variant.SetColor(BaseColor, new Color(colour.r * brightness * tint.r, colour.g * brightness * tint.g,
                colour.b * brightness * tint.b, colour.a));
        }

        /// <summary>
        /// Takes the larger of _Metallic and, when a mask map is in use, _MetallicRemapMax, then
        /// maps 0.3 to 0 and 0.7 to 1 linearly, clamped; metallic 0.4 gives 0.25.
        /// </summary>
        private static float Reflective(Material material) {
            float metallic = 0.0f;
            if (material.HasProperty(Metallic)) {
                metallic = material.GetFloat(Metallic);
            }
            if (UsesMaskMap(material) && material.HasProperty(MetallicRemapMax)) {
                metallic = Mathf.Max(metallic, material.GetFloat(MetallicRemapMax));
            }
            return Mathf.Clamp01((metallic - 0.3f) / 0.4f);
        }

        private static Color CastTint(float cast) {
            return new Color(1.0f + cast, 1.0f, 1.0f - cast);
        }

        /// <summary>
        /// Lowers or nudges smoothness and adds a detail texture per kind. The AddDetail numbers
        /// are albedo, normal and smoothness strengths, then a tiling range; floor, ceiling and
        /// wall details are placed at zero offset.
        /// </summary>
        private void Wear(Material variant, SurfaceKind kind, Random random) {
            switch (kind) {
                case SurfaceKind.Metal:
                    // Reflectors stay sharper.
                    float reflective = Reflective(variant);
                    // The offset range -0.22 to 0.02 is scaled by 1 - reflective, so a fully
                    // reflective material keeps its smoothness, and its detail strengths shrink to
                    // 0.2, 0.1 and 0.
                    SetSmoothnessOffset(variant, Mathf.Lerp(-0.22f, 0.02f, (float)random.NextDouble()) * (1.0f - reflective));
                    AddDetail(variant, DetailStyle.Metal, random, Mathf.Lerp(0.9f, 0.2f, reflective),
                        Mathf.Lerp(0.25f, 0.1f, reflective), Mathf.Lerp(0.55f, 0.0f, reflective),
                        0.5f, 1.2f);
                    break;
                case SurfaceKind.Floor:
                    SetSmoothnessOffset(variant, -0.08f);
                    AddDetail(variant, DetailStyle.Floor, random, 1.0f, 1.0f, 0.5f, 1.0f, 1.0f, true);
                    break;
                case SurfaceKind.Ceiling:
                    SetSmoothnessOffset(variant, -0.1f);
                    AddDetail(variant, DetailStyle.Ceiling, random, 0.8f, 0.35f, 0.2f, 0.45f, 0.45f, true);
                    break;
                case SurfaceKind.Wall:
                    SetSmoothnessOffset(variant, -0.12f);
                    AddDetail(variant, DetailStyle.Plaster, random, 0.3f, 0.45f, 0.25f, 1.0f, 1.0f, true);
                    break;
                default:
                    SetSmoothnessOffset(variant, Mathf.Lerp(-0.12f, 0.05f, (float)random.NextDouble()));
                    AddDetail(variant, DetailStyle.Plaster, random, 0.9f, 1.0f, 0.45f, 0.8f, 1.6f);
                    break;
            }
        }

        // A designer-authored one-metre recipe needs a strongly enlarged height contribution to
        // remain legible in a wall-filling fragment.
        private static void ScaleNormal(Material material, float factor) {
            if (material.HasProperty(NormalScale)) {
                material.SetFloat(NormalScale,
                    Mathf.Clamp(material.GetFloat(NormalScale) * factor, 0.0f, 4.0f));
            }
        }

        /// <summary>
        /// Raises specular anti-aliasing variance and threshold to at least 0.25 and 0.35, never
        /// lowering a higher authored value; absent properties are skipped.
        /// </summary>
        private static void SoftenSparkle(Material material) {
            if (material.HasProperty(SpecularAAVariance)) {
                material.SetFloat(SpecularAAVariance, Mathf.Max(material.GetFloat(SpecularAAVariance), 0.25f));
            }
            if (material.HasProperty(SpecularAAThreshold)) {
                material.SetFloat(SpecularAAThreshold, Mathf.Max(material.GetFloat(SpecularAAThreshold), 0.35f));
            }
        }

        // A darker copy of the source material. Opaque so it can never change how transparent
        // things around it sort.
        public Material Dirt(Material source) {
            // Null for a null or ineligible source; otherwise one copy per source, cached.
            if (source == null || !Eligible(source)) {
                return null;
            }
            if (_dirt.TryGetValue(source, out Material cached)) {
                return cached;
            }
            Material material = Clone(source, "dirt");
            // Alpha cutoff is turned off both as a property and as a keyword, and the queue set to
            // 2000, Unity's geometry queue.
            if (material.HasProperty("_AlphaCutoffEnable")) {
                material.SetFloat("_AlphaCutoffEnable", 0.0f);
            }
            material.DisableKeyword("_ALPHATEST_ON");
            material.renderQueue = 2000;
            Color tint = material.GetColor(BaseColor);
            // Darkens by roughly 40%, taking a little more from blue: a grey of 0.5 becomes (0.31,
            // 0.30, 0.29).
            material.SetColor(BaseColor, new Color(tint.r * 0.62f, tint.g * 0.6f, tint.b * 0.58f, tint.a));
            SetSmoothnessOffset(material, -0.08f);
            // Seeded from the source's stable id, so the same source always gets the same detail
            // pick, tiling and offset.
            AddDetail(material, DetailStyle.Plaster, new Random(StableId(source)), 0.9f, 0.9f, 0.3f, 1.5f, 2.5f);
            _dirt[source] = material;
            return material;
        }

        public void HideBlockers(Tile tile, List<Renderer> renderers, Bounds area) {
            // Needs the Doorways feature and a non-empty area, because Blend uses the area centre
            // to tell which side of a panel faces the room.
            if (!FlavorFeatures.Has(FlavorFeature.Doorways) || area.size.sqrMagnitude < 0.01f) {
                return;
            }
            foreach (Renderer renderer in renderers) {
                // Only enabled, active MeshRenderers qualify.
                if (!(renderer is MeshRenderer) || !renderer.enabled || !renderer.gameObject.activeInHierarchy) {
                    continue;
                }
                int layer = renderer.gameObject.layer;
                if (layer != RoomLayer && layer != 0) {
                    continue;
                }
                // The renderer or one of its ancestors below the tile must have "blocker" in its
                // name, in any case.
                if (!InsideBlocker(renderer.transform, tile)) {
                    continue;
                }
                Vector3 size = renderer.bounds.size;
                // The smaller of the X and Z extents is taken as the thickness axis, index 0 or 2;
                // a tie picks X.
                int thin = size.x <= size.z ? 0 : 2;
                // Keeps thin, wide, tall panels: bounds (0.05, 2.5, 1.5) pass, while a 1.0-wide or
                // 2.0-tall piece is skipped. Bounds are world-aligned, so a panel turned 45°
                // reports a thickness above 0.1 and is skipped.
                if (size[thin] > 0.1f || size[2 - thin] < 1.2f || size.y < 2.2f) {
                    continue;
                }
                Vector3 normal = thin == 0 ? Vector3.right : Vector3.forward;
                // True from Blend means a matching wall exists but has not been reskinned yet, so
                // the panel is queued with its current bounds.
                if (Blend(renderer, renderer.bounds, normal, area.center)) {
                    _waiting.Add((renderer, renderer.bounds, normal, area.center, Time.time));
                }
            }
        }

        public void FinishWaiting() {
            // Scans at most every half second of game time, so calling it each frame costs little
            // while the queue is empty or between scans.
            if (_waiting.Count == 0 || Time.time < _nextWaiting) {
                return;
            }
            _nextWaiting = Time.time + 0.5f;
            // Iterates backwards so RemoveAt does not skip entries. An entry leaves when its panel
            // is destroyed, 120 seconds have passed since queuing, or Blend either applied a wall
            // material or found no usable wall.
            for (int i = _waiting.Count - 1; i >= 0; i--) {
                (Renderer panel, Bounds bounds, Vector3 normal, Vector3 centre, float since) = _waiting[i];
                if (panel == null || Time.time - since > WaitGiveUp || !Blend(panel, bounds, normal, centre)) {
                    _waiting.RemoveAt(i);
                }
            }
        }

        private static bool InsideBlocker(Transform transform, Tile tile) {
            // Walks up to, but not including, the tile's transform; if the tile is not an ancestor
            // the walk runs to the scene root.
            for (Transform current = transform; current != null && current != tile.transform; current = current.parent) {
                if (current.name.IndexOf("blocker", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }
            return false;
        }

        private bool Blend(Renderer panel, Bounds bounds, Vector3 normal, Vector3 roomCentre) {
            // Returns true only when a usable wall was found whose material still awaits the
            // surface pass; false both on success and when no probe finds a wall. pointOut is the
            // panel normal turned to face the room centre.
            Vector3 pointOut = Vector3.Dot(roomCentre - bounds.center, normal) >= 0.0f ? normal : -normal;
            // along is horizontal and perpendicular to the normal, the panel's width axis;
            // halfThickness reads half the bounds extent on that axis. For normal = right, along
            // is -Z and halfThickness is half size.z.
            Vector3 along = Vector3.Cross(Vector3.up, normal);
            float halfThickness = (Mathf.Abs(along.x) * bounds.size.x + Mathf.Abs(along.z) * bounds.size.z) * 0.5f;
            // Probes start beyond each side edge at 0.3, 0.9 and 1.6 m, left then right, and 0.7 m
            // into the room, casting back toward the wall: a panel 1.5 m wide puts its first probe
            // 1.05 m from its centre.
            foreach (float lateral in new float[] { 0.3f, 0.9f, 1.6f }) {
                for (int side = -1; side <= 1; side += 2) {
                    Vector3 origin = bounds.center + along * (side * (halfThickness + lateral)) + pointOut * 0.7f;
                    if (!Physics.Raycast(origin, -pointOut, out RaycastHit hit, 1.6f, WallMask,
                            QueryTriggerInteraction.Ignore)) {
                        continue;
                    }
                    // Accepts only hits facing the room, within about 25° of pointOut, and 0.4 to
                    // 1.0 m from the origin, which is near the panel's own plane.
                    if (Vector3.Dot(hit.normal, pointOut) < 0.9f || Mathf.Abs(hit.distance - 0.7f) > 0.3f ||
                        hit.collider == null) {
                        continue;
                    }
                    MeshRenderer wall = hit.collider.GetComponentInParent<MeshRenderer>();
                    // The hit must belong to another non-door MeshRenderer, and FlavorAlign.Frame
                    // must succeed, also giving the material slot that was hit.
                    if (wall == null || wall == panel || FlavorDoors.IsDoor(wall)
                        || !FlavorAlign.Frame(hit, wall, out FlavorAlign.WallFrame frame, out int slot)) {
                        continue;
                    }
                    Material[] wallSet = wall.sharedMaterials;
                    if (wallSet.Length == 0) {
                        continue;
                    }
                    // The slot is clamped into the array, so an out-of-range slot falls back to
                    // the first or last material.
                    Material material = wallSet[Mathf.Clamp(slot, 0, wallSet.Length - 1)];
                    if (material == null) {
                        continue;
                    }
                    // Prefers the wall's swapped-in material so the panel matches the reskinned
                    // wall. A wall whose material would be swapped but is not yet makes the panel
                    // wait instead of copying the old look.
                    if (_replacements.TryGetValue(wall, out Material[] reskinned) && reskinned.Length > 0) {
                        material = reskinned[Mathf.Clamp(slot, 0, reskinned.Length - 1)];
                    } else if (FlavorFeatures.Has(FlavorFeature.Surfaces) && Eligible(material)) {
                        return true; // the surface pass owns this wall; try again once it has run
                    }
                    // If the panel was swapped before, its recorded original is kept rather than
                    // replaced by its current swapped set.
                    Material[] original = _originals.TryGetValue(panel, out Material[] saved)
                        ? saved : panel.sharedMaterials;
                    Material[] set = new Material[original.Length];
                    for (int i = 0; i < set.Length; i++) {
                        set[i] = material;
                    }
                    // Every slot of the panel gets the single wall material.
                    _originals[panel] = original;
                    _replacements[panel] = set;
                    panel.sharedMaterials = _showingOriginals ? original : set;
                    _align.Continue(panel, frame, hit.normal.normalized, hit.point);
                    // False on success so HideBlockers does not queue the panel and FinishWaiting
                    // drops it.
                    return false;
                }
            }
            return false;
        }

        // Rule-based classification of a material *instance*. Names carry the shared
        // conventions ("wall", "floor", "metal", ...).
        private static SurfaceKind Classify(Renderer renderer, Material material, Bounds area, bool hasArea) {
            // Material and renderer names are joined and lowercased, and the word lists are tried
            // in a fixed order; the first list that matches decides.
            string name = (material.name + " " + renderer.name).ToLowerInvariant();
            if (HasAny(name, MetalWords)) {
                return SurfaceKind.Metal;
            }
            if (HasAny(name, FloorWords)) {
                return SurfaceKind.Floor;
            }
            if (HasAny(name, CeilingWords)) {
                return SurfaceKind.Ceiling;
            }
            if (HasAny(name, WallWords)) {
                return SurfaceKind.Wall;
            }
            // A material no word matched but with metallic above 0.35 counts as metal.
            if (material.HasProperty(Metallic) && material.GetFloat(Metallic) > 0.35f) {
                return SurfaceKind.Metal;
            }
            // Geometric fallbacks: thin flat pieces are floors or ceilings, tall thin
            // ones are walls. This only answers when the names did not.
            Vector3 size = renderer.bounds.size;
            float flatness = Mathf.Max(size.x, size.z);
            // Bounds 3 × 0.2 × 2 give flatness 3 and 0.2 < 0.9, so the piece is a floor below the
            // area centre and a ceiling above it; without an area the same piece becomes a wall,
            // as 3 > 2. A 1 × 2.5 × 0.2 piece also becomes a wall.
            if (hasArea && flatness > 1.5f && size.y < flatness * 0.3f) {
                return renderer.bounds.center.y < area.center.y
                    ? SurfaceKind.Floor : SurfaceKind.Ceiling;
            }
            if (Mathf.Max(flatness, size.y) > 2.0f) {
                return SurfaceKind.Wall;
            }
            return SurfaceKind.Other;
        }

        /// <summary>
        /// Plain ordinal substring test on the lowercased text, so a word also matches inside
        /// longer words.
        /// </summary>
        private static bool HasAny(string text, string[] words) {
            foreach (string word in words) {
                if (text.Contains(word)) {
                    return true;
                }
            }
            return false;
        }

        public void ApplyCreature(List<Renderer> renderers, bool sheen) {
            // Like ApplySurfaces but with one variant per source material, no position hash and no
            // budget. The sheen flag only matters the first time a source is seen, because the
            // clone is cached.
            foreach (Renderer renderer in renderers) {
                if (renderer == null || _originals.ContainsKey(renderer)) {
                    continue;
                }
                Material[] original = renderer.sharedMaterials;
                Material[] set = (Material[])original.Clone();
                bool changed = false;
                for (int i = 0; i < original.Length; i++) {
                    Material material = original[i];
                    if (!Eligible(material)) {
                        continue;
                    }
                    if (!_creatureVariants.TryGetValue(material, out Material variant)) {
                        variant = MakeCreature(material, sheen);
                        _creatureVariants[material] = variant;
                    }
                    if (variant == null) {
                        continue;
                    }
                    set[i] = variant;
                    changed = true;
                }
                if (changed) {
                    _originals[renderer] = original;
                    _replacements[renderer] = set;
                    renderer.sharedMaterials = _showingOriginals ? original : set;
                }
            }
        }

        public void ShowOriginals(bool original) {
            // Does nothing when the state is unchanged; destroyed renderers are skipped, and
            // _align.Show gets the same switch.
            if (original == _showingOriginals) {
                return;
            }
            _showingOriginals = original;
            foreach (KeyValuePair<Renderer, Material[]> entry in _originals) {
                if (entry.Key != null && _replacements.TryGetValue(entry.Key, out Material[] set)) {
                    entry.Key.sharedMaterials = original ? entry.Value : set;
                }
            }
            _align.Show(original);
        }

        public void RestoreAll() {
            // Puts each recorded original back, forgets every cache and palette, and destroys each
            // clone, murk sheet and detail texture this instance made; afterwards
            // _showingOriginals is false and the next ApplySurfaces starts from scratch.
            _waiting.Clear();
            _replacements.Clear();
            _showingOriginals = false;
            foreach (KeyValuePair<Renderer, Material[]> entry in _originals) {
                // Renderers destroyed meanwhile compare equal to null under Unity's object
                // equality and are skipped.
                if (entry.Key != null) {
                    entry.Key.sharedMaterials = entry.Value;
                }
            }
            _originals.Clear();
            _align.Clear();
            _surfaceVariants.Clear();
            _creatureVariants.Clear();
            _dirt.Clear();
            _murked.Clear();
            foreach (GameObject sheet in _murkSheets) {
                if (sheet != null) {
                    UnityEngine.Object.Destroy(sheet);
                }
            }
            _murkSheets.Clear();
            _murkMaterial = null;
            _algae = null;
            _rocks = null;
            _trash = null;
            _growth = null;
            foreach (Material material in _created) {
                if (material != null) {
                    UnityEngine.Object.Destroy(material);
                }
            }
            _created.Clear();
            _crevices.Clear();
            for (int i = 0; i < _details.Length; i++) {
                if (_details[i] != null) {
                    UnityEngine.Object.Destroy(_details[i]);
                }
                _details[i] = null;
            }
        }

        // Opaque materials with a base colour and smoothness; anything that visibly glows is left alone.
        private static bool Eligible(Material material) {
            if (material == null || material.renderQueue >= RenderQueueTransparent) {
                return false;
            }
            if (!material.HasProperty(BaseColor) || !material.HasProperty(Smoothness)) {
                return false;
            }
            // Emissive (0, 0.04, 0) still passes; (0, 0.06, 0) does not.
            if (material.HasProperty(EmissiveColor)) {
                Color glow = material.GetColor(EmissiveColor);
                if (Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b)) > EmissiveLimit) {
                    return false;
                }
            }
            return true;
        }

        public bool TryFrame(RaycastHit hit, out FlavorAlign.WallFrame frame) {
            // False when the hit has no collider or the collider has no MeshRenderer on itself or
            // a parent, leaving frame at its default; otherwise FlavorAlign.Frame decides.
            frame = default;
            MeshRenderer renderer = hit.collider != null ? hit.collider.GetComponentInParent<MeshRenderer>() : null;
            return renderer != null && FlavorAlign.Frame(hit, renderer, out frame, out _);
        }

        // Plain, double-sided green tones with no texture maps of their own.
        public Material[] Algae(Material source) {
            // Built once from whichever eligible source arrives first, then returned for every
            // later call whatever the source; null only while nothing is built and the source is
            // ineligible.
            if (_algae != null) {
                return _algae;
            }
            if (source == null || !Eligible(source)) {
                return null;
            }
            Color[] greens = new Color[] {
                new Color(0.30f, 0.37f, 0.07f), new Color(0.40f, 0.45f, 0.09f),
                new Color(0.22f, 0.30f, 0.06f), new Color(0.48f, 0.50f, 0.13f),
            };
            float[] smooth = new float[] { 0.45f, 0.40f, 0.50f, 0.35f };
            Material[] tones = new Material[greens.Length];
            for (int i = 0; i < greens.Length; i++) {
                Material tone = Plain(source, "algae " + i, greens[i], smooth[i]);
                // Fixed seeds 83 + i give each tone the same detail every run.
                AddDetail(tone, DetailStyle.Plaster, new Random(83 + i), 1.0f, 1.0f, 0.30f, 2.0f, 4.0f);
                // Double-siding is set through each property present and through the keyword, so
                // the surface renders from either side.
                if (tone.HasProperty("_DoubleSidedEnable")) {
                    tone.SetFloat("_DoubleSidedEnable", 1.0f);
                }
                if (tone.HasProperty("_CullMode")) {
                    tone.SetFloat("_CullMode", 0.0f);
                }
                if (tone.HasProperty("_CullModeForward")) {
                    tone.SetFloat("_CullModeForward", 0.0f);
                }
                tone.EnableKeyword("_DOUBLESIDED_ON");
                tones[i] = tone;
            }
            _algae = tones;
            return tones;
        }

        // Transparent, wide and flat liquid surfaces, recognised by material and shader names.
        public static bool IsWater(Renderer renderer, Material material) {
            // Needs a MeshRenderer and a transparent-queue material.
            if (material == null || !(renderer is MeshRenderer) || material.renderQueue < RenderQueueTransparent) {
                return false;
            }
            Vector3 size = renderer.bounds.size;
            // A 4 × 0.2 × 6 pool passes; a 1 × 0.1 × 8 channel fails on its 1 m width.
            if (size.x < 1.5f || size.z < 1.5f || size.y > 1.0f) {
                return false; // thin dressing quads and spray are not the surface
            }
            // Material and shader names are both searched; a name with "fall", "algae" or
            // "trigger" is rejected even when it also names water.
            string name = (material.name + " " + (material.shader != null ? material.shader.name : string.Empty)).ToLowerInvariant();
            return (name.Contains("water") || name.Contains("liquid") || name.Contains("sewage")
                    || name.Contains("sludge"))
                   && !name.Contains("fall") && !name.Contains("algae") && !name.Contains("trigger");
        }

        // Lays a dark, plain copy of each water mesh just above it.
        public void MurkWater(List<Renderer> renderers) {
            if (!FlavorFeatures.Has(FlavorFeature.MurkyWater)) {
                return;
            }
            foreach (Renderer renderer in renderers) {
                if (renderer == null || !renderer.enabled || _murked.Contains(renderer)) {
                    continue;
                }
                bool water = false;
                // The renderer counts as water if any material does; the loop does not break, so
                // every material is tested.
                foreach (Material material in renderer.sharedMaterials) {
                    if (IsWater(renderer, material)) {
                        water = true;
                    }
                }
                if (!water) {
                    continue;
                }
                // The murk material is made once, from the first eligible material across the
                // whole list. With no donor the water renderer is skipped unmarked, so a later
                // call can still murk it.
                if (_murkMaterial == null) {
                    Material donor = null;
                    foreach (Renderer other in renderers) {
                        if (other == null) {
                            continue;
                        }
                        foreach (Material material in other.sharedMaterials) {
                            if (donor == null && Eligible(material)) {
                                donor = material;
                            }
                        }
                    }
                    if (donor == null) {
                        continue;
                    }
                    _murkMaterial = Plain(donor, "murk", new Color(0.075f, 0.10f, 0.045f), 0.78f);
                }
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) {
                    continue; // skinned or meshless: the flat-sheet trick needs a mesh filter
                }
                // Marked only once a sheet will actually be built.
                _murked.Add(renderer);
                GameObject sheet = new GameObject("Flavor murk");
                // Parenting without keeping world pose leaves the sheet at zero local offset, so
                // it takes the water's transform and reuses its mesh.
                sheet.transform.SetParent(renderer.transform, false);
                // A whisker above the water so the two surfaces do not fight.
                sheet.transform.position += Vector3.up * 0.012f;
                // Same layer as the water, so the same cameras and layer-based culling apply to
                // it.
                sheet.layer = renderer.gameObject.layer;
                sheet.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer murk = sheet.AddComponent<MeshRenderer>();
                murk.sharedMaterial = _murkMaterial;
                // Shadows off, so the sheet adds no shadow to the water's.
                murk.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _murkSheets.Add(sheet);
            }
        }

        public Material[] Rocks(Material source) {
            // Same build-once rule as Algae: three dark stone tones with fixed seeds 17 + i.
            if (_rocks != null) {
                return _rocks;
            }
            if (source == null || !Eligible(source)) {
                return null;
            }
            Color[] tones = new Color[] {
                new Color(0.20f, 0.19f, 0.175f), new Color(0.25f, 0.22f, 0.185f), new Color(0.13f, 0.125f, 0.12f),
            };
            Material[] rocks = new Material[tones.Length];
            for (int i = 0; i < tones.Length; i++) {
                Material material = Plain(source, "rock " + i, tones[i], 0.30f);
                AddDetail(material, DetailStyle.Rock, new Random(17 + i), 1.0f, 1.0f, 0.40f, 2.0f, 3.5f);
                rocks[i] = material;
            }
            _rocks = rocks;
            return rocks;
        }

        public Material[] Trash(Material source) {
            if (_trash != null) {
                return _trash;
            }
            if (source == null || !Eligible(source)) {
                return null;
            }
            Color[] tones = new Color[] {
                new Color(0.22f, 0.15f, 0.09f), new Color(0.26f, 0.13f, 0.07f), new Color(0.12f, 0.15f, 0.17f),
                new Color(0.40f, 0.36f, 0.27f), new Color(0.55f, 0.40f, 0.15f),
            };
            float[] smoothness = new float[] { 0.15f, 0.35f, 0.50f, 0.10f, 0.50f };
            Material[] trash = new Material[tones.Length];
            for (int i = 0; i < tones.Length; i++) {
                Material material = Plain(source, "trash " + i, tones[i], smoothness[i]);
                // Slots 1 and 4 use the plaster detail with a weak normal of 0.30; the others use
                // the metal detail at 0.70.
                bool cardboard = i == 1 || i == 4;
                AddDetail(material, cardboard ? DetailStyle.Plaster : DetailStyle.Metal, new Random(41 + i),
                    1.0f, cardboard ? 0.30f : 0.70f, 0.30f, 1.0f, 2.0f);
                trash[i] = material;
            }
            _trash = trash;
            return trash;
        }

        public Material[] Growth(Material source) {
            if (_growth != null) {
                return _growth;
            }
            if (source == null || !Eligible(source)) {
                return null;
            }
            Color[] tones = new Color[] {
                new Color(0.30f, 0.13f, 0.09f), new Color(0.34f, 0.15f, 0.06f), new Color(0.05f, 0.04f, 0.035f),
                new Color(0.46f, 0.42f, 0.30f), new Color(0.08f, 0.11f, 0.05f),
            };
            float[] smoothness = new float[] { 0.15f, 0.14f, 0.60f, 0.30f, 0.08f };
            Material[] growth = new Material[tones.Length];
            for (int i = 0; i < tones.Length; i++) {
                Material material = Plain(source, "growth " + i, tones[i], smoothness[i]);
                // Slot 1 gets the plaster detail and a weak normal; the rest use rock detail, and
                // slot 0 tiles up to 4 instead of 2.5.
                AddDetail(material, i == 1 ? DetailStyle.Plaster : DetailStyle.Rock,
                    new Random(61 + i), 1.0f, i == 1 ? 0.30f : 0.80f, 0.30f, 1.0f, i == 0 ? 4.0f : 2.5f);
                growth[i] = material;
            }
            _growth = growth;
            return growth;
        }

        // One solid tone borrowed from a donor's shader: no texture of its own.
        private Material Plain(Material source, string name, Color colour, float smoothness) {
            // Clears each texture map and its keyword so only the flat colour and smoothness
            // remain; alpha is forced to 1 and metallic and emission to zero. Other donor settings
            // carry over through the clone.
            Material material = Clone(source, name);
            string[] mapped = { "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColorMap", "_DetailMap" };
            for (int i = 0; i < mapped.Length; i++) {
                if (material.HasProperty(mapped[i])) {
                    material.SetTexture(mapped[i], null);
                }
            }
            material.DisableKeyword("_NORMALMAP");
            material.DisableKeyword("_MASKMAP");
            material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            material.DisableKeyword("_DETAIL_MAP");
            material.SetColor(BaseColor, new Color(colour.r, colour.g, colour.b, 1.0f));
            material.SetFloat(Smoothness, smoothness);
            if (material.HasProperty(Metallic)) {
                material.SetFloat(Metallic, 0.0f);
            }
            if (material.HasProperty(EmissiveColor)) {
                material.SetColor(EmissiveColor, Color.black);
            }
            SoftenSparkle(material);
            return material;
        }

        private Material MakeCreature(Material source, bool sheen) {
            Material material = Clone(source, "creature");
            // Without sheen the clone is an unchanged copy, still tracked so RestoreAll destroys
            // it.
            if (!sheen) {
                return material;
            }
            // Wet rather than greased: bodies are shiny, not spotlit.
            SetSmoothnessTowards(material, 0.42f, 0.5f);
            AddDetail(material, DetailStyle.Plaster, new Random(StableId(source)),
                0.35f, 0.8f, 0.4f, 1.3f, 3.1f);
            return material;
        }

        private void AddDetail(Material material, DetailStyle style, Random random,
            float albedo, float normal, float smoothness, float tilingMin, float tilingMax,
            bool aligned = false) {
            if (!material.HasProperty(DetailMap)) {
                return; // the shader has no detail slot
            }
            // Slot = style × 2 plus a random 0 or 1, so style 3 gives slot 6 or 7. Each slot's
            // texture is generated once with seed 7 + slot × 101 and shared by every material that
            // picks it.
            int slot = (int)style * DetailVariants + random.Next(0, DetailVariants);
            Texture2D detail = _details[slot];
            if (detail == null) {
                detail = FlavorTextures.Detail(7 + slot * 101, style);
                _details[slot] = detail;
            }
            material.SetTexture(DetailMap, detail);
            // Tiling is drawn separately per axis within the given range, so the detail can be
            // stretched; these draws advance the generator the caller passed in.
            material.SetTextureScale(DetailMap, new Vector2(Mathf.Lerp(tilingMin, tilingMax, (float)random.NextDouble()),
                Mathf.Lerp(tilingMin, tilingMax, (float)random.NextDouble())));
            // Aligned details start at zero offset; others get a random offset, taking two more
            // draws.
            material.SetTextureOffset(DetailMap, aligned
                ? Vector2.zero : new Vector2((float)random.NextDouble(), (float)random.NextDouble()));
            if (material.HasProperty(DetailAlbedoScale)) {
                material.SetFloat(DetailAlbedoScale, albedo);
            }
            if (material.HasProperty(DetailNormalScale)) {
                material.SetFloat(DetailNormalScale, normal);
            }
            if (material.HasProperty(DetailSmoothnessScale)) {
                material.SetFloat(DetailSmoothnessScale, smoothness);
            }
            material.EnableKeyword("_DETAIL_MAP");
        }

        private Material Clone(Material source, string suffix) {
            // The copy is hidden and not saved with the scene, and named after its source, e.g.
            // "Bricks (flavor Wall 0)"; every material this class makes is created here and
            // tracked.
            Material material = new Material(source) {
                name = source.name + " (flavor " + suffix + ")",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _created.Add(material);
            return material;
        }

        private static void SetSmoothnessOffset(Material material, float offset) {
            // With a mask map the remap range moves, the minimum by half the offset; otherwise
            // plain smoothness moves. Offset -0.12 on a remap of 0.2–0.8 gives 0.14–0.68. The
            // upper value never exceeds 0.92.
            if (UsesMaskMap(material)) {
                material.SetFloat(SmoothnessRemapMin, Mathf.Clamp01(material.GetFloat(SmoothnessRemapMin) + offset * 0.5f));
                material.SetFloat(SmoothnessRemapMax, Mathf.Clamp(material.GetFloat(SmoothnessRemapMax) + offset, 0.0f, 0.92f));
            } else {
                material.SetFloat(Smoothness, Mathf.Clamp(material.GetFloat(Smoothness) + offset, 0.0f, 0.92f));
            }
        }

        // Walks smoothness toward a target, on the mask map's remap range where there is one.
        private static void SetSmoothnessTowards(Material material, float target, float amount) {
            if (UsesMaskMap(material)) {
                // The remap minimum heads toward half the target while the maximum heads toward
                // the target itself.
                material.SetFloat(SmoothnessRemapMin, Mathf.Lerp(material.GetFloat(SmoothnessRemapMin), target * 0.5f, amount));
                material.SetFloat(SmoothnessRemapMax, Mathf.Lerp(material.GetFloat(SmoothnessRemapMax), target, amount));
            } else {
                material.SetFloat(Smoothness, Mathf.Lerp(material.GetFloat(Smoothness), target, amount));
            }
        }

        private static bool UsesMaskMap(Material material) {
            // True only with a mask texture assigned and both remap properties present; otherwise
            // smoothness edits go to _Smoothness.
            return material.HasProperty(MaskMap) && material.GetTexture(MaskMap) != null
                   && material.HasProperty(SmoothnessRemapMin) && material.HasProperty(SmoothnessRemapMax);
        }

        // Scene-independent: the same material always hashes to the same seed.
        private static int StableId(Material material) {
            // " (Instance)" is removed so an instanced copy hashes like its shared asset. Name,
            // shader name and albedo texture name are joined with "|" and hashed with 32-bit
            // FNV-1a, wrapping on overflow.
            string key = material.name.Replace(" (Instance)", string.Empty) + "|"
                         + (material.shader != null ? material.shader.name : string.Empty);
            if (material.HasProperty(BaseColorMap)) {
                Texture albedo = material.GetTexture(BaseColorMap);
                if (albedo != null) {
                    key += "|" + albedo.name;
                }
            }
            unchecked {
                int hash = (int)2166136261;
                foreach (char c in key) {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
        }

        // Mixes a half-metre grid position with a material id.
        private static int Hash(int a, int b, int c, int d) {
            unchecked {
                // Each coordinate and the id are multiplied by large constants and XORed, then
                // mixed by a shift-xor-multiply and a final shift-xor so neighbouring cells spread
                // apart; arithmetic wraps, and the caller reduces the result with an unsigned
                // modulo.
                int h = a * 73856093 ^ b * 19349663 ^ c * 83492791 ^ d * unchecked((int)2654435761);
                int f = (h ^ (h >> 15)) * 739982445;
                return f ^ (f >> 12);
            }
        }
    }
}
