namespace Calrivan.World.Ports;

/// <summary>What a floor is made of.</summary>
public enum SurfaceMaterial : byte { Stone = 0, Wood = 1, Earth = 2 }

/// <summary>The shapes a patch can occupy.</summary>
public enum SurfaceShape : byte { Circle = 0, Lane = 1 }

/// <summary>Who lays a patch.</summary>
public enum SurfaceSource : byte
{
    /// <summary>
    /// Test is 0, so a zeroed SurfaceSource reads as test-laid.
    /// </summary>
    Test = 0,
    Attack = 1,
    Hazard = 2,
    Brand = 3,
    Barrel = 4,
    Rune = 5,
    Dungeon = 6,
    Arrow = 7,
}

/// <summary>What a patch is.</summary>
public enum SurfaceType : byte
{
    /// <summary>
    /// None is 0, so a zeroed patch type means no patch.
    /// </summary>
    None = 0,
    Tar = 1,
    Fire = 2,
    Water = 3,
    Rot = 4,
}
