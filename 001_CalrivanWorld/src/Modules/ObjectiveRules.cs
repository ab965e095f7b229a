using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The ranges a set objective must keep - kind to targets, ranges, doors and slots that exist - so
/// a save that was saved can be loaded, and so a system touches no array the handler has not
/// proven in range.
/// </summary>
internal static class ObjectiveRules
{
    /// <summary>One objective per level. Most reject nothing; what arrives without its doors or its
    /// lanterns would be a system indexing nothing.</summary>
    public static bool Valid(SetObjectiveCommand command, IDungeonView dungeon)
    {
        // ParTicks must be 1 to 30000. Zero would put par at the start tick, and a negative value
        // would put it before the start.
        if (!dungeon.Active || command.ParTicks is < 1 or > 30000) return false;
        // Up to 8 targets, the same limit ObjectiveWire.Read allows. Each target must be a slot
        // this dungeon has.
        if (!Slots(command.Targets, 8, dungeon)) return false;
        if (!Slots(command.CreepSlots, 16, dungeon)) return false;
        if (!Ticks(command.CreepAfterTicks)) return false;
        if (!CreepEveryInRange(command)) return false;
        // Clear and Boss need at least one target, and Hunt needs exactly one. None, or any byte
        // outside the five kinds, is refused.
        return command.Kind switch
        {
            ObjectiveKind.Clear or ObjectiveKind.Boss => command.Targets.Length > 0,
            ObjectiveKind.Light => LightValid(command),
            ObjectiveKind.Hold => HoldValid(command),
            ObjectiveKind.Hunt => command.Targets.Length == 1,
            _ => false,
        };
    }

    private static bool CreepEveryInRange(SetObjectiveCommand command) =>
        Ticks(command.CreepEveryTicks) && CreepComes(command.CreepSlots.Length, command.CreepEveryTicks);

    /// <summary>
    /// An interval of 0 is allowed only when there are no creep slots. For example, 3 slots with an
    /// interval of 0 is refused, and 0 slots with an interval of 0 passes.
    /// </summary>
    public static bool CreepComes(int slots, int everyTicks) => slots == 0 || everyTicks >= 1;

    private static bool LightValid(SetObjectiveCommand command)
    {
        if (!LanternsInRange(command.Lanterns.Length)) return false;
        if (!GuardPerLantern(command.Targets.Length, command.Lanterns.Length)) return false;
        if (command.ChannelTicks is < 1 or > 30000) return false;
        return true;
    }

    private static bool HoldValid(SetObjectiveCommand command)
    {
        if (command.Targets.Length == 0) return false;
        if (command.HoldRadiusMm is < 1 or > 12000) return false;
        if (!Ticks(command.StallTicks) || !Ticks(command.GapTicks)) return false;
        // Each wave part must name a door among the Hold's targets.
        return Waves(command.WaveParts, command.Targets.Length);
    }

    /// <summary>A Light has one to four lanterns.</summary>
    public static bool LanternsInRange(int lanterns) => lanterns is > 0 and <= 4;

    /// <summary>Every lantern names its own guard. A count that matched only in total would leave
    /// the extra door's waves with nothing to break them in, and the objective done on waves that
    /// could not happen.</summary>
    public static bool GuardPerLantern(int targets, int lanterns) => targets == lanterns;

    /// <summary>Downed, and not a wisp.</summary>
    public static bool DownAndNoWisp(IHealthView health, int index, long tick) =>
        health.IsDown(index, tick) && !health.IsWisp(index);

    /// <summary>Within 2000 mm of the point, squared both ways to the unit the kernel measures
    /// distance in.</summary>
    public static bool InReach(IBodyView bodies, int index, ObjectivePoint point) =>
        IntGeometry.DistSq(bodies.X[index], bodies.Y[index], point.X, point.Y) <= (long)2000 * 2000;

    private static bool Ticks(int ticks) => ticks is >= 0 and <= 30000;

    /// <summary>
    /// One to eight parts, each numbered from 1. For example, with 3 doors, a part of 0 or 4 is
    /// refused.
    /// </summary>
    private static bool Waves(byte[] parts, int doors)
    {
        if (parts.Length is < 1 or > 8) return false;
        foreach (var part in parts)
        {
            // A wave part names a door, numbered from 1, that the level has.
            if (part < 1 || part > doors) return false;
        }
        return true;
    }

    /// <summary>
    /// An empty list passes here. The kinds that need targets check the count themselves.
    /// </summary>
    private static bool Slots(uint[] slots, int max, IDungeonView dungeon)
    {
        if (slots.Length > max) return false;
        foreach (var slot in slots)
        {
            // A slot the dungeon does not have is refused.
            if (dungeon.Data.SlotIndex(slot) < 0) return false;
        }
        return true;
    }
}
