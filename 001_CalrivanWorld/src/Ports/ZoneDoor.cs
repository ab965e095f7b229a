namespace Calrivan.World.Ports;

/// <summary>
/// A doorway between the overworld and a cave, as one record with two ends: Outer
/// is the end on the overworld side, Inner the end on the cave's side, each with
/// the way it faces.
/// </summary>
/// <param name="FadeTicks">The fade of a passage through this door, in ticks.</param>
/// <param name="Cave">The cave this door opens into: the index in its map's cave table.</param>
public readonly record struct ZoneDoor(
    uint Id,
    ZoneDoorKind Kind,
    int OuterX, int OuterY, byte OuterFacing,
    int InnerX, int InnerY, byte InnerFacing,
    int FadeTicks,
    int Cave);
