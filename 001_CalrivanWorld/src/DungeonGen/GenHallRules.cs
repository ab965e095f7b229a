/*
 * Immutable hall limits, with sizes in millimetres and one proportion in permille.
 */
namespace Calrivan.World.DungeonGen;

public sealed record GenHallRules(
    int WidthMm,
    int DoorWidthMm,
    int MinMm,
    int MaxMm,
    int DirectPermille,
    int LoopMinMm,
    int LoopMaxMm);
