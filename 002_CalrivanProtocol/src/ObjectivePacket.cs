/*
 * Carries one objective's current state over the wire as an IPacket. The packet is a fixed header
 * of kind, flags, progress, ticks, creep waves and the hold circle, then up to four lanterns and
 * up to two pings, each list led by its count byte. Write and Read must keep the same field order.
 * Equality looks only at the slots the counts mark as in use.
 */
using Obririx.Net;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// Channeler and ChannelEndTick stay 0 unless the lantern is being channelled, since LanternOf
/// fills them only in the Channel state.
/// </summary>
public readonly record struct ObjectiveLantern(int X, int Y, LanternState State,
    uint Channeler = 0, uint ChannelEndTick = 0);

/// <summary>Where an objective stands now: its progress, the hold, the lanterns and the pings.</summary>
public partial struct ObjectivePacket : IPacket<ObjectivePacket>, IEquatable<ObjectivePacket>
{
    /// <summary>Pings are rounded to 1,000mm steps.</summary>
    public const int PingQuantumMm = 1000;

    /// <summary>
    /// The largest Write output is 32 header bytes, plus a count byte and four 17-byte lanterns,
    /// plus a count byte and two 8-byte pings: 32 + 1 + 68 + 1 + 16 = 118.
    /// </summary>
    public const int MaxSize = 118;
    public static PacketType Type => PacketType.Objective;
    public static int MaxBytes => MaxSize;

    public ObjectiveKind Kind;
    public ObjectiveFlags Flags;
    public byte Progress;
    public byte Total;
    public uint StartTick;
    public uint ParTicks;
    public uint CreepFromTick;
    public uint DoneTick;
    public byte CreepWaves;

    public int HoldX, HoldY;
    public ushort HoldRadiusMm;

    public byte LanternCount;
    public ObjectiveLanterns Lanterns;
    public byte PingCount;
    public ObjectivePings Pings;

    private static ObjectiveLantern LanternOf(IObjectiveView o, int k)
    {
        var p = o.Lantern(k);
        var s = o.LanternAt(k);
        // Only a lantern in the Channel state asks the view for its channeler and end tick, and
        // the channeler is sent as its Index.
        if (s != LanternState.Channel) return new ObjectiveLantern(p.X, p.Y, s);
        var (channeler, endTick) = o.LanternChannel(k);
        return new ObjectiveLantern(p.X, p.Y, s, channeler.Index, (uint)endTick);
    }

    /// <summary>
    /// Rounds to the nearest 1,000 mm with halves going away from zero, because integer division
    /// truncates toward zero: 1,499 gives 1,000, 1,500 gives 2,000 and -1,500 gives -2,000.
    /// </summary>
    private static int Round(int mm) => (mm >= 0 ? mm + PingQuantumMm / 2 : mm - PingQuantumMm / 2) / PingQuantumMm * PingQuantumMm;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        // Read starts at the kind byte and does not read this type byte.
        w.U8((byte)PacketType.Objective);
        w.U8((byte)Kind);
        w.U8((byte)Flags);
        w.U8(Progress);
        w.U8(Total);
        w.U32(StartTick);
        w.U32(ParTicks);
        w.U32(CreepFromTick);
        w.U32(DoneTick);
        w.U8(CreepWaves);
        // Signed coordinates travel as their uint bit pattern and Read casts them back, so
        // negative positions survive.
        w.U32((uint)HoldX);
        w.U32((uint)HoldY);
        w.U16(HoldRadiusMm);
        w.U8(LanternCount);
        for (int i = 0; i < LanternCount; i++)
        {
            var l = Lanterns[i];
            w.U32((uint)l.X);
            w.U32((uint)l.Y);
            w.U8((byte)l.State);
            w.U32(l.Channeler);
            w.U32(l.ChannelEndTick);
        }
        w.U8(PingCount);
        for (int i = 0; i < PingCount; i++)
        {
            w.U32((uint)Pings[i].X);
            w.U32((uint)Pings[i].Y);
        }
        return w.Position;
    }

    public static ObjectivePacket Read(ref WireReader r)
    {
        var p = new ObjectivePacket
        {
            Kind = (ObjectiveKind)r.U8(),
            Flags = (ObjectiveFlags)r.U8(),
            Progress = r.U8(),
            Total = r.U8(),
            StartTick = r.U32(),
            ParTicks = r.U32(),
            CreepFromTick = r.U32(),
            DoneTick = r.U32(),
            CreepWaves = r.U8(),
            HoldX = (int)r.U32(),
            HoldY = (int)r.U32(),
            HoldRadiusMm = r.U16(),
        };
        // A kind outside Clear to Hunt, or progress beyond total, fails before the lists are read.
        if (p.Kind is < ObjectiveKind.Clear or > ObjectiveKind.Hunt || p.Progress > p.Total)
            throw new FormatException($"objective: kind {p.Kind}, {p.Progress} of {p.Total}");
        p.LanternCount = r.U8();
        // The lantern count is checked before any lantern is read, because more than four would
        // overrun the slots and the 118-byte limit.
        if (p.LanternCount > 4)
            throw new FormatException($"objective: {p.LanternCount} lanterns");
        for (int i = 0; i < p.LanternCount; i++)
        {
            int x = (int)r.U32(), y = (int)r.U32();
            byte state = r.U8();
            uint channeler = r.U32(), end = r.U32();
            // A state byte above Lit is rejected, but only after all 17 bytes of that lantern have
            // been consumed.
            if (state > (byte)LanternState.Lit) throw new FormatException("objective: bad lantern state");
            p.Lanterns[i] = new ObjectiveLantern(x, y, (LanternState)state, channeler, end);
        }
        p.PingCount = r.U8();
        if (p.PingCount > 2) throw new FormatException($"objective: {p.PingCount} pings");
        for (int i = 0; i < p.PingCount; i++)
            p.Pings[i] = new ObjectivePoint((int)r.U32(), (int)r.U32());
        r.End("objective");
        return p;
    }

    public readonly bool Equals(ObjectivePacket o)
    {
        if (Kind != o.Kind || Flags != o.Flags || Progress != o.Progress || Total != o.Total
            || StartTick != o.StartTick || ParTicks != o.ParTicks || CreepFromTick != o.CreepFromTick
            || DoneTick != o.DoneTick || CreepWaves != o.CreepWaves || HoldX != o.HoldX || HoldY != o.HoldY
            || HoldRadiusMm != o.HoldRadiusMm || LanternCount != o.LanternCount || PingCount != o.PingCount)
            return false;
        // Slots past the counts are not compared, so leftover entries beyond LanternCount or
        // PingCount never make two packets unequal.
        for (int i = 0; i < LanternCount; i++)
            if (Lanterns[i] != o.Lanterns[i]) return false;
        for (int i = 0; i < PingCount; i++)
            if (Pings[i] != o.Pings[i]) return false;
        return true;
    }

    public override readonly bool Equals(object? obj) => obj is ObjectivePacket p && Equals(p);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal packets always hash alike.
    /// </summary>
    public override readonly int GetHashCode() =>
        HashCode.Combine(Kind, Flags, Progress, Total, StartTick, CreepWaves, PingCount);
}
