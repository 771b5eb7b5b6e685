/*
 * Exercises Flavorful Graphics end to end on a tiny interior built for each test. The nested
 * Interior class builds two DunGen tiles out of box pieces, along with a panel, a pool, a creature
 * and an inactive round holding a local player and camera, and Dispose undoes all of it. Each test
 * builds an Interior and changes the feature's settings through Settings. It then runs frames with
 * Game.Frames or Game.Until until the rooms are dressed and inspects materials, meshes and decals
 * by the names the feature gives them. Settings, the static failure flag and the anisotropic
 * filtering mode are process-wide, so every Interior resets them on the way in and on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BiasedFeatures.FlavorfulGraphics;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Plugin = BiasedFeatures.BiasedFeatures;

namespace Tests;

/// <summary>
/// Flavorful Graphics on a small interior made for the run: two rooms joined by a doorway, a
/// bricked-up panel against a brick wall, a pool of water on a metal floor and a creature.
/// </summary>
public class FlavorfulGraphicsTests
{
    /// <summary>The interior, the round around it and the local player standing in the first room.</summary>
    private sealed class Interior : IDisposable
    {
        /// <summary>
        /// The two rooms: First is Room A, where the player and the creature stand, and Second is
        /// Room B, which holds the pool.
        /// </summary>
        public readonly Tile First, Second;
        /// <summary>
        /// The renderers the tests inspect: Room A's north wall, the bricked-up panel, the pool and
        /// the creature's body.
        /// </summary>
        public readonly MeshRenderer Wall, Panel, Water, Creature;
        /// <summary>
        /// The original materials, kept so tests can use Assert.Same to check that these exact
        /// instances are put back.
        /// </summary>
        public readonly Material BrickWall, CreatureSkin;
        /// <summary>
        /// Every top-level object made here, destroyed together in Dispose. Pieces parented under a
        /// room go with it, and halls made later through Room are added here too.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        /// <summary>
        /// Read before the constructor clears StartOfRound.Instance, and put back at the very end
        /// of Dispose.
        /// </summary>
        private readonly StartOfRound previous = StartOfRound.Instance;

        public Interior()
        {
            Game.Start();
            // Clears the feature's private static failure flag, which a failure sets until
            // restart. Without this, every test run after
            // AFailureSwitchesTheFeatureOffWithEverythingRestored would find the feature switched
            // off.
            typeof(FlavorfulGraphics).GetField("_failed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
            // Full default lists at High quality, whatever an earlier test left behind.
            Settings("High");
            // Whatever round was running ends first, so the feature starts afresh on this one.
            StartOfRound.Instance = null;
            Game.Frames(1);
            // Starting from Disable lets the materials test see the feature switch anisotropic
            // filtering on, and the Off test see it switched back.
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;

            // Only the brick wall carries textures: a brick albedo and a matching normal map, both
            // built by Pattern.
            BrickWall = Lit("BrickWall", new Color(0.8f, 0.6f, 0.5f), Pattern("brick_albedo", false), Pattern("brick_normal", true));
            var concrete = Lit("ConcreteFloor", new Color(0.6f, 0.6f, 0.6f));
            var metal = Lit("MetalFloor", new Color(0.5f, 0.5f, 0.55f));
            var plaster = Lit("PlasterCeiling", Color.white);
            CreatureSkin = Lit("Skin", new Color(0.4f, 0.3f, 0.3f));

            // Room A spans x -10 to 10 and z -5 to 5. Room B spans x 10.4 to 20.4, so Room A's
            // east wall (x 10.0 to 10.2) and Room B's west wall (x 10.2 to 10.4) stand back to
            // back.
            First = Room("Room A", Vector3.zero, new Vector3(20f, 4f, 10f), BrickWall, concrete, plaster);
            Second = Room("Room B", new Vector3(15.4f, 0f, 0f), new Vector3(10f, 4f, 10f), BrickWall, metal, plaster);
            // Room A's north wall, whose inner face is at z 5.
            Wall = First.transform.Find("Wall North").GetComponent<MeshRenderer>();
            // Each tile gets a doorway pointing at the other's doorway, joined both ways on the
            // next line and listed as used, so the pair forms one connection between the rooms.
            var toSecond = First.gameObject.AddComponent<Doorway>();
            var toFirst = Second.gameObject.AddComponent<Doorway>();
            (toSecond.Tile, toSecond.ConnectedDoorway, toFirst.Tile, toFirst.ConnectedDoorway) = (First, toFirst, Second, toSecond);
            First.UsedDoorways.Add(toSecond);
            Second.UsedDoorways.Add(toFirst);

            // A bricked-up doorway: a thin panel in front of the north wall, under a "Blocker".
            var blocker = new GameObject("Blocker") { layer = 8 };
            blocker.transform.SetParent(First.transform, false);
            // The panel is 5 cm thick and centred at z 4.97, so its back face is at z 4.995, 5 mm
            // in front of the north wall's inner face. It has no collider.
            Panel = Piece("Panel", blocker.transform, new Vector3(0f, 1.25f, 4.97f), new Vector3(1.5f, 2.5f, 0.05f),
                Lit("Panel", new Color(0.3f, 0.3f, 0.3f)), false);

            var water = Lit("Water", new Color(0.2f, 0.3f, 0.4f, 0.5f));
            // 3000 is Unity's transparent render queue, which together with the 0.5 alpha marks
            // the pool as see-through.
            water.renderQueue = 3000;
            // A 4 m square slab 2 cm thick, floating 20 cm above Room B's floor.
            Water = Piece("Water", Second.transform, new Vector3(0f, 0.2f, 0f), new Vector3(4f, 0.02f, 4f), water, false);

            var creature = new GameObject("Creature");
            // The creature is not under a room, so it is a root of its own; it stands at (2, 0, 2)
            // inside Room A.
            roots.Add(creature);
            creature.transform.position = new Vector3(2f, 0f, 2f);
            creature.AddComponent<EnemyAI>();
            Creature = Piece("Body", creature.transform, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f), CreatureSkin, false);

            // The round: its objects stay inactive, so only the fields are read.
            var round = new GameObject("StartOfRound");
            round.SetActive(false);
            roots.Add(round);
            var player = round.AddComponent<PlayerControllerB>();
            player.isInsideFactory = true;
            var camera = new GameObject("Camera");
            camera.SetActive(false);
            roots.Add(camera);
            // Eye height at the centre of Room A.
            camera.transform.position = new Vector3(0f, 1.7f, 0f);
            // The round is published only now, after the whole interior has been built.
            StartOfRound.Instance = round.AddComponent<StartOfRound>();
            StartOfRound.Instance.localPlayerController = player;
            StartOfRound.Instance.activeCamera = camera.AddComponent<Camera>();
            // The game's slime decal lends its material as the decals' template.
            var slime = new Material(Shader.Find("HDRP/Decal")) { name = "Slime" };
            // The template has no textures, a green albedo and no normal contribution, so any map
            // a flavour decal shows must come from the feature.
            slime.SetTexture("_BaseColorMap", null);
            slime.SetTexture("_NormalMap", null);
            slime.SetColor("_BaseColor", Color.green);
            slime.SetFloat("_AffectAlbedo", 1f);
            slime.SetFloat("_AffectNormal", 0f);
            var decal = new GameObject("Slime");
            decal.transform.SetParent(round.transform, false);
            // The template is stored only in the player's slimeOnFaceDecals array.
            player.slimeOnFaceDecals = new[] { decal.AddComponent<DecalProjector>() };
            player.slimeOnFaceDecals[0].material = slime;
        }

        /// <summary>
        /// Builds a closed room of six 20 cm slabs whose inner faces lie exactly on the given size:
        /// the floor top at y 0, the ceiling underside at size.y and each wall's inner face at half
        /// the size. Walls are 40 cm longer than the room so they overlap at the corners. The Tile
        /// is added last, after its pieces exist.
        /// </summary>
        public Tile Room(string name, Vector3 centre, Vector3 size, Material wall, Material floor, Material ceiling)
        {
            var room = new GameObject(name) { layer = 8 };
            roots.Add(room);
            room.transform.position = centre;
            var t = room.transform;
            Vector3 half = size * 0.5f;
            Piece("Floor", t, new Vector3(0f, -0.1f, 0f), new Vector3(size.x, 0.2f, size.z), floor);
            Piece("Ceiling", t, new Vector3(0f, size.y + 0.1f, 0f), new Vector3(size.x, 0.2f, size.z), ceiling);
            // For Room A the north slab is centred at z 5.1 and spans z 5.0 to 5.2, and it is 20.4
            // m long.
            Piece("Wall North", t, new Vector3(0f, half.y, half.z + 0.1f), new Vector3(size.x + 0.4f, size.y, 0.2f), wall);
            Piece("Wall South", t, new Vector3(0f, half.y, -half.z - 0.1f), new Vector3(size.x + 0.4f, size.y, 0.2f), wall);
            Piece("Wall East", t, new Vector3(half.x + 0.1f, half.y, 0f), new Vector3(0.2f, size.y, size.z + 0.4f), wall);
            Piece("Wall West", t, new Vector3(-half.x - 0.1f, half.y, 0f), new Vector3(0.2f, size.y, size.z + 0.4f), wall);
            return room.AddComponent<Tile>();
        }

        /// <summary>Runs frames until both rooms have their geometry (and whatever else is asked).</summary>
        public void Dress(Func<bool> more = null) => Game.Until(() =>
            Geometry(First) != null && Geometry(Second) != null && (more == null || more()), 120, "the rooms to be dressed");

        public void Dispose()
        {
            // Unity destroys objects at the end of the frame, so the frames run below also let
            // them go.
            foreach (var root in roots) UnityEngine.Object.Destroy(root);
            // Ending the round with quality back at High gives the feature two frames to tear down
            // its work before the earlier round is restored.
            StartOfRound.Instance = null;
            Settings("High");
            Game.Frames(2);
            StartOfRound.Instance = previous;
        }
    }

    /// <summary>
    /// Writes the four local settings the feature reads. Materials and details default to every
    /// name. A null geometry falls back to the config entry's own default, while an empty string
    /// means no geometry at all.
    /// </summary>
    private static void Settings(string quality, string materials = "Surfaces, Creatures, WallCrevices, SharpAngles, Doorways, MurkyWater",
        string details = "Mould, CinderBlocks, Rust", string geometry = null)
    {
        Plugin.Settings.GraphicsQuality.LocalValue = quality;
        Plugin.Settings.GraphicsMaterials.LocalValue = materials;
        Plugin.Settings.GraphicsDetails.LocalValue = details;
        Plugin.Settings.GraphicsGeometry.LocalValue = geometry ?? (string)Plugin.Settings.GraphicsGeometry.Entry.DefaultValue;
    }

    /// <summary>
    /// Finds, by object name and including inactive objects, the combined mesh the feature hangs
    /// under a tile; null means the tile has none.
    /// </summary>
    private static GameObject Geometry(Tile tile) =>
        tile.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "FlavorGeometry")?.gameObject;

    /// <summary>
    /// Inactive projectors are counted too.
    /// </summary>
    private static DecalProjector[] Decals(Tile tile) => tile.GetComponentsInChildren<DecalProjector>(true);

    /// <summary>
    /// An HDRP Lit material with fixed smoothness, metallic, normal scale and black emission.
    /// Textures are set explicitly, null when not given, and the detail map always starts empty so
    /// the feature's own can be seen.
    /// </summary>
    private static Material Lit(string name, Color colour, Texture2D albedo = null, Texture2D normal = null)
    {
        var material = new Material(Shader.Find("HDRP/Lit")) { name = name };
        material.SetColor("_BaseColor", colour);
        material.SetFloat("_Smoothness", 0.5f);
        material.SetFloat("_NormalScale", 1f);
        material.SetFloat("_Metallic", 0f);
        material.SetColor("_EmissiveColor", Color.black);
        material.SetTexture("_BaseColorMap", albedo);
        material.SetTexture("_NormalMap", normal);
        material.SetTexture("_DetailMap", null);
        return material;
    }

    /// <summary>A 64-pixel brick pattern: mortar joints as grooves in the normal map, grey and half see-through in the albedo.</summary>
    private static Texture2D Pattern(string name, bool normal)
    {
        // The last constructor argument makes the normal map linear rather than sRGB, and both
        // textures get mip maps. Repeat tiling lets the 64-pixel tile cover a whole wall.
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true, normal) { name = name, wrapMode = TextureWrapMode.Repeat };
        var pixels = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Bricks are 32 by 16 pixels, and every other 16-pixel row is shifted by 16
                // pixels, half a brick. gx and gy are the position inside a brick, and its first
                // two columns and rows are mortar. Pixel 0 has gx = gy = 0, a joint. Pixel 5 * 64
                // + 8 (x 8, y 5) has gx 8 and gy 5, brick with red 160.
                int gx = (x + y / 16 % 2 * 16) % 32, gy = y % 16;
                bool joint = gx < 2 || gy < 2;
                pixels[y * 64 + x] = !normal
                    ? (joint ? new Color32(150, 150, 150, 128) : new Color32(160, 70, 50, 255))
                    : new Color32((byte)(gx == 0 ? 40 : gx == 1 ? 215 : 128), (byte)(gy == 0 ? 40 : gy == 1 ? 215 : 128), 255, 255);
            }
        texture.SetPixels32(pixels);
        // Apply uploads the pixels and builds the mip chain.
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// One box piece at a local position under the given parent, on layer 8 like the rooms. The
    /// same mesh feeds a MeshCollider unless collider is false, as it is for the panel, the pool
    /// and the creature.
    /// </summary>
    private static MeshRenderer Piece(string name, Transform parent, Vector3 position, Vector3 size, Material material, bool collider = true)
    {
        var piece = new GameObject(name) { layer = 8 };
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = position;
        var mesh = Box(size);
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = piece.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        if (collider) piece.AddComponent<MeshCollider>().sharedMesh = mesh;
        return renderer;
    }

    /// <summary>A box mesh, four vertices a face, its UVs in metres.</summary>
    private static Mesh Box(Vector3 size)
    {
        var vertices = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        var half = size * 0.5f;
        foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            // For each face direction n, u is right on the top and bottom faces and up on the side
            // faces, and v = n × u completes the pair. c is the face centre, and eu and ev are the
            // half extents along u and v. For Room A's 20.4 × 4 × 0.2 north wall, the forward face
            // gets eu 2 and ev 10.2, so its UVs run 0 to 4 and 0 to 20.4 metres.
            var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
            var v = Vector3.Cross(n, u);
            var c = Vector3.Scale(n, half);
            float eu = Mathf.Abs(Vector3.Dot(u, half)), ev = Mathf.Abs(Vector3.Dot(v, half));
            int b = vertices.Count;
            vertices.AddRange(new[] { c - u * eu - v * ev, c + u * eu - v * ev, c + u * eu + v * ev, c - u * eu + v * ev });
            uv.AddRange(new[] { new Vector2(0f, 0f), new Vector2(2f * eu, 0f), new Vector2(2f * eu, 2f * ev), new Vector2(0f, 2f * ev) });
            // Front faces wind so that the cross product of their edges points out.
            bool flip = Vector3.Dot(Vector3.Cross(vertices[b + 1] - vertices[b], vertices[b + 2] - vertices[b]), n) < 0f;
            triangles.AddRange(flip ? new[] { b, b + 2, b + 1, b, b + 3, b + 2 } : new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }
        var mesh = new Mesh { name = "Box" };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0);
        // Each face has its own four vertices, so the recalculated normals stay flat per face.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    [Fact]
    public void MaterialsWearTheSurfacesCreaturesDoorwaysAndWater()
    {
        using var interior = new Interior();
        // Also waits for the slower results: the creature's material, the murk child under the
        // pool and a flavour material on the panel.
        interior.Dress(() => interior.Creature.sharedMaterial.name.Contains("(flavor creature)")
            && interior.Water.transform.Find("Flavor murk") != null && interior.Panel.sharedMaterial != null
            && interior.Panel.sharedMaterial.name.Contains("(flavor"));

        var wall = interior.Wall.sharedMaterial;
        Assert.Equal("BrickWall (flavor Wall 0)", wall.name);
        var crevices = (Texture2D)wall.GetTexture("_BaseColorMap");
        Assert.StartsWith("BiasedFeatures.Crevices BrickWall", crevices.name);
        // The mortar joints are darkened, the bricks keep their colour.
        Assert.True(crevices.GetPixels32()[0].r < 150 && crevices.GetPixels32()[5 * 64 + 8].r >= 150);
        // The joints' cut-out alpha survives.
        Assert.Equal(128, crevices.GetPixels32()[0].a);
        Assert.StartsWith("BiasedFeatures.Crevices", wall.GetTexture("_NormalMap").name);
        // The crevices texture gets anisotropic level 8, and the global mode has been switched on
        // from the Disable set in Interior.
        Assert.Equal(8, crevices.anisoLevel);
        Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);
        Assert.NotNull(wall.GetTexture("_DetailMap"));
        // The concrete floor in Room A and the metal floor in Room B are dressed differently.
        Assert.Contains("(flavor Floor 0)", interior.First.transform.Find("Floor").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Contains("(flavor Metal", interior.Second.transform.Find("Floor").GetComponent<MeshRenderer>().sharedMaterial.name);

        Assert.Equal("Skin (flavor creature)", interior.Creature.sharedMaterial.name);
        // The bricked-up panel takes the wall's own (worn) material, with its mesh re-mapped to the wall's UVs.
        Assert.Same(wall, interior.Panel.sharedMaterial);
        Assert.StartsWith("BiasedFeatures.Aligned", interior.Panel.GetComponent<MeshFilter>().sharedMesh.name);
        var murk = interior.Water.transform.Find("Flavor murk").GetComponent<MeshRenderer>();
        Assert.Contains("(flavor murk)", murk.sharedMaterial.name);
        // The murk layer lies above the pool's surface.
        Assert.True(murk.transform.position.y > interior.Water.transform.position.y);
    }

    [Fact]
    public void DetailsPlaceDecalsOnWallsAndFloorsAndBakeDenseCells()
    {
        using var interior = new Interior();
        // A metal-floored hall holding whole 12 m cells, where rust pieces lie densely enough to be baked.
        var hall = interior.Room("Hall", new Vector3(12f, 0f, 66f), new Vector3(30f, 4f, 18f), interior.BrickWall,
            Lit("MetalFloor", new Color(0.5f, 0.5f, 0.55f)), Lit("PlasterCeiling", Color.white));
        // Counts earlier bake messages so the wait is satisfied only by a bake that finishes
        // during this test.
        int baked = Game.Log.Count(l => l.Contains("Flavorful Graphics: finished baking 1 decal textures"));
        interior.Dress(() => Geometry(hall) != null
            && Game.Log.Count(l => l.Contains("Flavorful Graphics: finished baking 1 decal textures")) > baked);

        foreach (var tile in new[] { interior.First, interior.Second })
        {
            var decals = Decals(tile);
            // Every projector in the two rooms is the feature's own, using the shared material and
            // a real, non-empty texture.
            Assert.All(decals, d => Assert.True(d.name == "FlavorDecal" && d.material.name == "BiasedFeatures.FlavorDecalMaterial"
                && d.material.GetTexture("_BaseColorMap") is Texture2D { width: > 0 }));
            // Mould on the walls; cinder blocks through the concrete floor, rust through the metal one.
            Assert.Contains(decals, d => Mathf.Abs(d.transform.forward.y) < 0.1f);
            Assert.Contains(decals, d => d.transform.forward.y < -0.9f);
        }

        // The cell's pieces are painted into one 12 m projector on an atlas page and are not projected on their own.
        var cell = Decals(hall).Single(d => d.size.x == 12f);
        Assert.True(cell.transform.forward.y < -0.9f && Mathf.Abs(Mathf.Repeat(cell.transform.position.x, 12f) - 6f) < 0.01f);
        Assert.Equal("BiasedFeatures.FlavorPage", cell.material.GetTexture("_BaseColorMap").name);
        Assert.Equal("BiasedFeatures.FlavorPageNormal", cell.material.GetTexture("_NormalMap").name);
        Assert.Equal(new Vector2(0.28076172f, 0.28076172f), cell.uvScale);
        // The 1.6 m projectors are single pieces; none may lie within 6 m of the cell's centre on
        // both axes, which is inside the cell's square.
        var pieces = Decals(hall).Where(d => d.size.x == 1.6f).ToArray();
        Assert.NotEmpty(pieces);
        Assert.DoesNotContain(pieces, d => Mathf.Abs(d.transform.position.x - cell.transform.position.x) < 6f
            && Mathf.Abs(d.transform.position.z - cell.transform.position.z) < 6f);
    }

    [Fact]
    public void GeometryBuildsOneCombinedMeshPerTile()
    {
        using var interior = new Interior();
        interior.Dress();

        foreach (var tile in new[] { interior.First, interior.Second })
        {
            var geometry = Geometry(tile);
            var mesh = geometry.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal("BiasedFeatures.FlavorGeometry", mesh.name);
            Assert.True(mesh.vertexCount > 100);
            // One mesh per tile, with one submesh per material on its renderer, parented directly
            // to the tile.
            Assert.Equal(geometry.GetComponent<MeshRenderer>().sharedMaterials.Length, mesh.subMeshCount);
            Assert.Same(tile.transform, geometry.transform.parent);
        }

        // With Geometry emptied no rubble or litter is laid, corners included.
        Settings("Off");
        // Switching Off for two frames removes what was built, so the rooms are dressed again from
        // scratch with an empty Geometry list.
        Game.Frames(2);
        Settings("High", geometry: "");
        const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance;
        // Reaches the private static Surfaces object and its _grime field through reflection, so
        // the wait below ends only when grime is no longer busy, not merely when decals have
        // appeared.
        var grime = (FlavorGrime)typeof(FlavorSurfaces).GetField("_grime", hidden)!.GetValue(typeof(FlavorfulGraphics).GetField("Surfaces", hidden)!.GetValue(null));
        Game.Until(() => Decals(interior.First).Length > 0 && Decals(interior.Second).Length > 0 && !grime.Busy, 120, "the rooms to be dressed");
        Assert.Null(Geometry(interior.First));
        Assert.Null(Geometry(interior.Second));
    }

    [Fact]
    public void OldGeometryNamesInASavedFileAreUpgraded()
    {
        Game.Start();
        const string old = "Fillets, Rubble, HangingPlaster, Dripstones, BlackRoots, Veins, WallHoles, WallBulges, WallCracks, WallGrowths, BrokenFloors, RoofDamage";
        // The plugin's config file is written with a Geometry list of older names before the
        // example process starts.
        using var example = new Example(false, Game.FreePort(), ("galvaNo.BiasedFeatures.cfg", "[Flavorful Graphics]\nGeometry = " + old + "\n"));
        Game.Until(() => example.Logged("Lobby open"), 60, "the example's start");
        var saved = System.IO.File.ReadAllText(example.ConfigPath("galvaNo.BiasedFeatures.cfg"));
        // The saved file holds the default list in their place; carriage returns are removed so
        // the check holds with either line ending.
        Assert.Contains("Geometry = " + Plugin.Settings.GraphicsGeometry.Entry.DefaultValue + "\n", saved.Replace("\r", ""));
    }

    [Fact]
    public void QualityOffRestoresEverything()
    {
        using var interior = new Interior();
        interior.Dress(() => interior.Creature.sharedMaterial.name.Contains("(flavor"));

        Settings("Off");
        Game.Frames(2);
        // Assert.Same checks that the original instances are back, not copies.
        Assert.Same(interior.BrickWall, interior.Wall.sharedMaterial);
        Assert.Same(interior.CreatureSkin, interior.Creature.sharedMaterial);
        // The panel again uses the plain Box mesh made by Piece.
        Assert.Equal("Box", interior.Panel.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Null(Geometry(interior.First));
        Assert.Empty(Decals(interior.First));
        Assert.Null(interior.Water.transform.Find("Flavor murk"));
        Assert.Equal(AnisotropicFiltering.Disable, QualitySettings.anisotropicFiltering);
        // The original brick albedo is left at anisotropic level 1.
        Assert.Equal(1, interior.BrickWall.GetTexture("_BaseColorMap").anisoLevel);
    }

    [Fact]
    public void LowFrameRateWarnsOnce()
    {
        using var interior = new Interior();
        // Off and on again re-arms the warning, whatever earlier tests ran.
        Settings("Off");
        Game.Frames(2);
        Settings("High");
        const string warning = "the frame rate stayed around 10 fps at High quality";
        // Warnings logged by earlier tests are counted, so only this test's warning raises the
        // number.
        int before = Game.Log.Count(l => l.Contains(warning));
        // 35 s at 10 frames a second: past the 20 s grace and a 10 s window.
        Game.Frames(350, 0.1f);
        // Exactly one more warning after 35 s, so the warning is not repeated.
        Assert.Equal(before + 1, Game.Log.Count(l => l.Contains(warning)));
    }

    [Fact]
    public void AFailureSwitchesTheFeatureOffWithEverythingRestored()
    {
        using var interior = new Interior();
        interior.Dress();
        int before = Game.Log.Count(l => l.Contains("Flavorful Graphics failed"));

        // A broken tile: its doorway list is gone.
        interior.Second.UsedDoorways = null;
        Game.Frames(60);
        // The failure is reported exactly once.
        Assert.Equal(before + 1, Game.Log.Count(l => l.Contains("Flavorful Graphics failed and has been switched off until the game is restarted")));
        Assert.Same(interior.BrickWall, interior.Wall.sharedMaterial);
        Assert.Null(Geometry(interior.First));
        // Mending the tile and running more frames leaves the feature off; only the reset of
        // _failed in Interior's constructor brings it back for later tests.
        interior.Second.UsedDoorways = new List<Doorway>();
        Game.Frames(60);
        Assert.Null(Geometry(interior.First));
    }

    [Fact]
    public void FeatureListsReadTheirOwnNamesAndTheOlderOnes()
    {
        Game.Start();
        // The lists are Materials, Details and Geometry, in that order, as the log lines show.
        // "BrickShadows" turns on WallCrevices, and semicolons and bars separate names as well as
        // commas.
        FlavorFeatures.Refresh("BrickShadows, Rust", "All", "WallHoles; RoofDamage | Bogus");
        var mask = FlavorFeatures.Mask;
        Assert.True(FlavorFeatures.Has(FlavorFeature.WallCrevices));
        // A Details name in the Materials list is refused, as is an unknown name.
        Assert.False(FlavorFeatures.Has(FlavorFeature.Surfaces));
        // "All" turns on the whole Details group.
        Assert.Equal(FlavorFeatures.DetailGroup, mask & FlavorFeatures.DetailGroup);
        // The older Geometry names WallHoles and RoofDamage together turn on these eight features.
        Assert.Equal(FlavorFeature.WallHollows | FlavorFeature.WallCraters | FlavorFeature.WallCollapses | FlavorFeature.WallRebar
            | FlavorFeature.RoofCracks | FlavorFeature.RoofOpenings | FlavorFeature.RoofTears | FlavorFeature.RoofTiling,
            mask & FlavorFeatures.GeometryGroup);
        Assert.True(Game.Logged("\"Bogus\" is not a feature of the Geometry list"));
        Assert.True(Game.Logged("\"Rust\" is not a feature of the Materials list"));
        FlavorFeatures.Refresh("", "", "");
        // Empty lists leave nothing on.
        Assert.Equal(FlavorFeature.None, FlavorFeatures.Mask);
        // Every name of the default lists is a feature of its own.
        Assert.Equal(33, Enum.GetValues(typeof(FlavorFeature)).Cast<FlavorFeature>()
            .Distinct().Count(f => f != FlavorFeature.None && (f & (f - 1)) == 0));
    }

    [Fact]
    public void EachQualityLevelHasItsPlan()
    {
        QualityPlan low = QualityPlan.For(FlavorQuality.Low), medium = QualityPlan.For(FlavorQuality.Medium), high = QualityPlan.For(FlavorQuality.High);
        // The decal budget grows with quality, and Low has no surface sheen.
        Assert.True(low.DecalsPerTile < medium.DecalsPerTile && medium.DecalsPerTile < high.DecalsPerTile);
        Assert.False(low.SurfaceSheen);
        // Scaling High by 1.5 gives 24 decals per tile, while scaling by 3 leaves MaxDecals at
        // High's own value, so Scaled changes the per-tile count but not the cap.
        Assert.Equal(24, high.Scaled(1.5f).DecalsPerTile);
        Assert.Equal(high.MaxDecals, high.Scaled(3f).MaxDecals);
    }
}
