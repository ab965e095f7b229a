namespace Calrivan.World.Ports;

public sealed record UseDoorCommand(uint Door) : Obririx.Sim.Kernel.Command;

/// <summary>
/// Debug: names a door by its index in the map's door catalogue, so a door test
/// needs no screen positions.
/// </summary>
public sealed record TestDoorCommand(int Index) : Obririx.Sim.Kernel.Command;

/// <summary>
/// The doorway rules: a door is one record with two ends, and a body near it is
/// at one of them.
/// </summary>
public static class DoorRules
{
    /// <summary>Far enough to use a door you are standing at, near enough to mean it.</summary>
    public const int UseRangeMm = 2000;

    /// <summary>How near a monster counts as near a doorway. Above
    /// <see cref="UseRangeMm"/>.</summary>
    public const int MonsterNearMm = 8000;

    /// <summary>The fallback fade for a door whose record carries none, in ticks.
    /// </summary>
    public const int DefaultFadeTicks = 15;

    /// <summary>
    /// The cap on a door's fade, in ticks.
    /// </summary>
    public const int MaxFadeTicks = 250;

    /// <summary>
    /// Which end of <paramref name="door"/> a body at (x, y) is near, out to
    /// <paramref name="rangeMm"/>; <see cref="DoorSide.None"/> if it is near neither.
    /// The outer end wins when both are in range.
    /// </summary>
    public static DoorSide SideNear(in ZoneDoor door, int x, int y, int rangeMm = UseRangeMm)
    {
        // The range is squared in long, since a range past 46_340 mm squares beyond int. The
        // default of 2000 gives 4_000_000.
        long r2 = (long)rangeMm * rangeMm;
        // A body exactly at the range counts as near. The outer end is tested first.
        if (IntGeometry.DistSq(x, y, door.OuterX, door.OuterY) <= r2) return DoorSide.Outer;
        return IntGeometry.DistSq(x, y, door.InnerX, door.InnerY) <= r2 ? DoorSide.Inner : DoorSide.None;
    }
}
