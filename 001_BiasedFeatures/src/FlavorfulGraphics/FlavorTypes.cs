using System;

namespace BiasedFeatures.FlavorfulGraphics
{
    /// <summary>
    /// The effects the Materials, Details and Geometry lists can name, one bit each. The older
    /// names stand for every part they used to cover.
    /// </summary>
    [Flags]
    internal enum FlavorFeature : long
    {
        None = 0,
        Surfaces = 1L << 0,
        Creatures = 1L << 1,
        WallCrevices = 1L << 2,
        SharpAngles = 1L << 3,
        Doorways = 1L << 4,
        MurkyWater = 1L << 5,
        Mould = 1L << 6,
        CinderBlocks = 1L << 7,
        Rust = 1L << 8,
        Fillets = 1L << 9,
        Rubble = 1L << 10,
        HangingPlaster = 1L << 11,
        Dripstones = 1L << 12,
        BlackRoots = 1L << 13,
        Veins = 1L << 14,
        BrokenFloors = 1L << 15,
        Algae = 1L << 16,
        CornerBreaks = 1L << 17,
        WallHollows = 1L << 18,
        WallCraters = 1L << 19,
        WallCollapses = 1L << 20,
        WallRebar = 1L << 21,
        WallBlisters = 1L << 22,
        WallWarps = 1L << 23,
        WallFissures = 1L << 24,
        WallHairlines = 1L << 25,
        WallRoots = 1L << 26,
        WallFungus = 1L << 27,
        WallMoss = 1L << 28,
        RoofCracks = 1L << 29,
        RoofOpenings = 1L << 30,
        RoofTears = 1L << 31,
        RoofTiling = 1L << 32,
        All = (1L << 33) - 1,

        // Older names.
        BrickShadows = WallCrevices,
        WallHoles = WallHollows | WallCraters | WallCollapses | WallRebar,
        WallBulges = WallBlisters | WallWarps,
        WallCracks = WallFissures | WallHairlines,
        WallGrowths = WallRoots | WallFungus | WallMoss,
        RoofDamage = RoofCracks | RoofOpenings | RoofTears | RoofTiling,
    }

    /// <summary>The quality levels, lowest first.</summary>
    internal enum FlavorQuality
    {
        Low,
        Medium,
        High,
    }

    internal enum FlavorDiagnosticsMode
    {
        Off,
    }

    /// <summary>The passes the diagnostics hooks time.</summary>
    internal enum FlavorPhase
    {
        Refresh,
        Pump,
        Materials,
        Cull,
        Visibility,
        SweepTiles,
        WarmUp,
        Decorate,
        Enemies,
        TileCollect,
        TileSurfaces,
        TileBlockers,
        TileWater,
        TileSetup,
        PartMesh,
        Combine,
        Variant,
    }

    /// <summary>What a material is taken to cover.</summary>
    internal enum SurfaceKind
    {
        Wall,
        Floor,
        Ceiling,
        Metal,
        Other,
    }

    /// <summary>The generated detail textures; the values index the detail cache.</summary>
    internal enum DetailStyle
    {
        Plaster,
        Brick,
        Floor,
        Ceiling,
        Metal,
        Rock,
    }
}
