using Calrivan.World.Ports;

namespace Calrivan.World.Village;

// The game's own village definition. Everything below is EXACT data: integer
// millimetres.

/// A door: its face point, outward direction, opening size and its node in
/// the walk network.
public sealed record VDoor(string Id, VPoint Face, int OutX, int OutZ,
    int WidthMm, int HeightMm, int SillMm, int Node)
{
    public const int InsideMm = 900; // 0.9 m behind the face
    public const int StepMm = 700;   // 0.7 m ahead of the face

    /// <summary>
    /// Multiplying before dividing keeps precision. For example, face (5000, 2000) with Out (1000,
    /// 0) gives Inside (4100, 2000) and Step (5700, 2000).
    /// </summary>
    public VPoint Inside => new(Face.X - OutX * InsideMm / 1000, Face.Z - OutZ * InsideMm / 1000);
    public VPoint Step => new(Face.X + OutX * StepMm / 1000, Face.Z + OutZ * StepMm / 1000);
}

public sealed record VSpot(string Id, VPoint P, VPoint Look, int Node);
