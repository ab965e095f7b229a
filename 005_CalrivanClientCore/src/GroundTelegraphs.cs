using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>Which ground patches under monsters a player is shown, and the distances they are
/// measured with.</summary>
public static class GroundTelegraphs
{
    /// <summary>The radius of the large warning disc, in millimetres.</summary>
    public const int BigRadiusMm = 2_500;

    /// <summary>How far clear of you a warning ring counts as having moved away, in millimetres.</summary>
    public const int AwayMm = 1_500;

    /// <summary>Whether a floor patch is drawn for this player: always when all of them were asked
    /// for, otherwise when the strike area lies on the floor at the given point.</summary>
    public static bool Shows(bool all, bool boss, in StrikeArea area, int x, int y)
        => all || MonsterAttacks.OnFloor(boss, area, x, y);

    /// <summary>A boss is announced by rank <b>or</b> by a block that declares one — a monster can
    /// carry a boss block while keeping a lower rank.</summary>
    public static bool BossRank(MonsterRank rank, bool hasBossBlock) => hasBossBlock || rank >= MonsterRank.Boss;
}
