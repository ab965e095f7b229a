using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A swing's cancel row: the earliest recovery tick at which the roll, the guard, the next
/// move's chain, or a cast may cut the old move's recovery. Roll and guard are bounded by the
/// move's recovery; next and cast come after its wind-up and at most at its recovery.
/// </summary>
public readonly record struct CancelRow(int RollFrom, int GuardFrom, int NextFrom, int CastFrom)
{
    /// <summary>The default row: roll and guard from tick 0; the next move's chain and the cast
    /// only at the end of the recovery.</summary>
    public static CancelRow Default(int recoveryTicks) => new(0, 0, recoveryTicks, recoveryTicks);

    /// <summary>
    /// Any CancelBy other than Roll, Guard or Next maps to CastFrom.
    /// </summary>
    public int From(CancelBy by) => by switch
    {
        CancelBy.Roll => RollFrom,
        CancelBy.Guard => GuardFrom,
        CancelBy.Next => NextFrom,
        _ => CastFrom,
    };

    /// <summary>
    /// The write order Roll, Guard, Next, Cast is part of the canonical bytes; reordering it
    /// changes every written row.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(RollFrom);
        w.WriteInt32(GuardFrom);
        w.WriteInt32(NextFrom);
        w.WriteInt32(CastFrom);
    }

    /// <summary>
    /// A missing cancel object gives the default row, and each missing key falls back to the
    /// default's value. For example, recovery 12 with {"roll":4} gives (4, 0, 12, 12).
    /// </summary>
    public static CancelRow Parse(JsonElement move, int recoveryTicks)
    {
        var denied = Default(recoveryTicks);
        if (!move.TryGetProperty("cancel", out var e)) return denied;
        DefJson.Only(e, "roll", "guard", "next", "cast");
        return new CancelRow(
            DefJson.Int(e, "roll", denied.RollFrom),
            DefJson.Int(e, "guard", denied.GuardFrom),
            DefJson.Int(e, "next", denied.NextFrom),
            DefJson.Int(e, "cast", denied.CastFrom));
    }

    /// <summary>
    /// Next and cast need a tick in (windUpTicks, recoveryTicks]. When wind-up is not shorter than
    /// recovery, no row passes, the default row included.
    /// </summary>
    public void Validate(string family, int windUpTicks, int recoveryTicks)
    {
        if (RollFrom < 0 || RollFrom > recoveryTicks || GuardFrom < 0 || GuardFrom > recoveryTicks)
        {
            throw new FormatException(family + ": cancel roll and guard must be 0 to the move's recovery_ticks");
        }
        if (NextFrom <= windUpTicks || NextFrom > recoveryTicks || CastFrom <= windUpTicks || CastFrom > recoveryTicks)
        {
            throw new FormatException(family + ": cancel next and cast must be after the move's wind_up_ticks and at most its recovery_ticks");
        }
    }
}
