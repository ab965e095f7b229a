/*
 * Immutable scoring thresholds: two proportions in thousandths, and a minimum loop count.
 */
namespace Calrivan.World.DungeonGen;

public sealed record GenScoreRules(
    int MaxStraightPermille,
    int MinLoops,
    int MaxDeadEndPermille);
