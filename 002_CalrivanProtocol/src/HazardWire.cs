/*
 * Describes a timed hazard as a fixed 21-byte state block, with its id kept outside the block, and
 * answers when it is live and when it next pulses. Pulses start ArmTicks after SpawnTick and
 * repeat every PeriodTicks. A LifeTicks of 0 means the hazard never expires.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// A hazard as it travels.
public struct HazardWire : IEquatable<HazardWire>
{
    public const int StateSize = 1 + 4 + 4 + 2 + 4 + 2 + 2 + 2;
    public const int MaxVisible = 40;

    public uint Id;
    public byte Kind;
    public uint X, Y;
    public ushort RadiusMm;
    public uint SpawnTick;
    public ushort ArmTicks, PeriodTicks, LifeTicks;

    public readonly long NextPulse(long tick)
    {
        long first = (long)SpawnTick + ArmTicks;
        // Rounds up to the next pulse at or after tick. Example: spawn 100, arm 20 and period 30
        // give a first pulse at 120. Tick 135 gives 120 + ceil(15/30)*30 = 150, and tick 150 also
        // gives 150. With LifeTicks 50 the life ends at 150, so that pulse reports -1.
        long next = tick <= first
            ? first
            : first + ((tick - first + PeriodTicks - 1) / PeriodTicks) * PeriodTicks;
        // A life that ends before the next pulse reports none.
        return LifeTicks != 0 && next >= (long)SpawnTick + LifeTicks ? -1 : next;
    }

    public readonly bool LiveAt(long tick)
        => tick >= (long)SpawnTick && (LifeTicks == 0 || tick < (long)SpawnTick + LifeTicks);

    public readonly int WriteState(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8(Kind);
        w.U32(X);
        w.U32(Y);
        w.U16(RadiusMm);
        w.U32(SpawnTick);
        w.U16(ArmTicks);
        w.U16(PeriodTicks);
        w.U16(LifeTicks);
        return w.Position;
    }

    public static HazardWire ReadState(uint id, ReadOnlySpan<byte> state)
    {
        if (state.Length != StateSize) throw new FormatException("hazard state size");
        var r = new WireReader(state);
        var h = new HazardWire
        {
            Id = id, Kind = r.U8(), X = r.U32(), Y = r.U32(), RadiusMm = r.U16(),
            SpawnTick = r.U32(), ArmTicks = r.U16(), PeriodTicks = r.U16(), LifeTicks = r.U16(),
        };
        // NextPulse divides by PeriodTicks, so a zero period is refused here.
        if (h.PeriodTicks == 0) throw new FormatException("hazard period");
        return h;
    }

    public readonly bool Equals(HazardWire o) =>
        Id == o.Id && Kind == o.Kind && X == o.X && Y == o.Y && RadiusMm == o.RadiusMm &&
        SpawnTick == o.SpawnTick && ArmTicks == o.ArmTicks && PeriodTicks == o.PeriodTicks &&
        LifeTicks == o.LifeTicks;

    public override readonly bool Equals(object? obj) => obj is HazardWire h && Equals(h);

    /// <summary>
    /// Hashes only Id and SpawnTick, a subset of the fields Equals compares, so equal values still
    /// hash alike.
    /// </summary>
    public override readonly int GetHashCode() => HashCode.Combine(Id, SpawnTick);
}
