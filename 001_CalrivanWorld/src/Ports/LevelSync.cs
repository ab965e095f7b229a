using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Sets the level the character is synced to; <see cref="LevelSync.Off"/> clears it.</summary>
public sealed record SetLevelSyncCommand(int Level) : Command;

/// <summary>
/// Level sync: the character read at a self-selected, lower level.
/// Off is level <b>0</b> - the pane reads the character's own level.
/// </summary>
public static class LevelSync
{
  /// <summary>Off: the pane reads the character's own level.</summary>
  public const int Off = 0;

  /// <summary>
  /// The pane at <paramref name="sync"/> together with the gear and the
  /// food it reads: off, or at or above the character's level, the inputs
  /// unreduced; on, the attribute points and the food scaled by
  /// <see cref="StatRulesDef.MonsterScaleAt"/> and derived at the sync
  /// level, with the block's level kept as the character's own.
  /// </summary>
  public static StatBlock Derive(StatRulesDef rules, int level, int xp, in GearStats gear, in GearStats food, in AttributeSpread points, int sync)
  {
    // A sync at or above the character's level changes nothing, so level 20 synced to 25 reads as
    // level 20. Off needs its own test because 0 is never at or above a level of 1 or more.
    if (sync == Off || level <= sync)
    {
      GearStats total = GearStats.Sum(gear, food);
      GearStats stats = StatMath.WithPoints(total, points);
      return StatMath.Derive(rules, level, xp, stats);
    }
    int scale = rules.MonsterScaleAt(level, sync);
    AttributeSpread commitment = new(
      GearStats.H(points.Might, scale),
      GearStats.H(points.Finesse, scale),
      GearStats.H(points.Lore, scale),
      GearStats.H(points.Vigour, scale));
    // Gear is summed at full value. Only the food and the attribute points are scaled.
    GearStats total2 = GearStats.Sum(gear, food.ScaledHalfUp(scale));
    GearStats stats2 = StatMath.WithPoints(total2, commitment);
    StatBlock block = StatMath.Derive(rules, sync, xp, stats2);
    // The pane is derived at the sync level but still reports the character's own level.
    block = block with { Level = level };
    return block;
  }
}
