using System;
using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// Client-to-server: an attempt at the forge.
/// </summary>
public struct CraftIntentPacket : IPacket<CraftIntentPacket>
{
    /// <summary>Type + seq + op + recipe + count + action + view clock +
    /// property + npc + item id.</summary>
    public const int MaxSize = 30;

    public ushort Seq;

    public CraftOp Op;

    public uint Recipe;

    public byte Count;

    public CraftAction Action;

    /// <summary>The forge-clock reading taken at the press.</summary>
    public uint ViewMs;

    public uint Property;

    public uint Npc;

    public long ItemId;

    public static PacketType Type => PacketType.CraftIntent;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        // Write and Read must keep the same field order and widths. The total here is
        // 1+2+1+4+1+1+4+4+4+8 = 30 bytes, which is MaxSize.
        w.U8((byte)PacketType.CraftIntent);
        w.U16(Seq);
        w.U8((byte)Op);
        w.U32(Recipe);
        w.U8(Count);
        w.U8((byte)Action);
        w.U32(ViewMs);
        w.U32(Property);
        w.U32(Npc);
        w.I64(ItemId);
        return w.Position;
    }

    public static CraftIntentPacket Read(ref WireReader r)
    {
        var p = new CraftIntentPacket
        {
            Seq = r.U16(),
            Op = (CraftOp)r.U8(),
            Recipe = r.U32(),
            Count = r.U8(),
            Action = (CraftAction)r.U8(),
            ViewMs = r.U32(),
            Property = r.U32(),
            Npc = r.U32(),
            ItemId = r.I64(),
        };
        // Op and Action are checked only after every field has been read, so an out-of-range byte
        // is refused rather than cast into an enum value nothing handles.
        if ((byte)p.Op > (byte)CraftOp.SplitStack || (byte)p.Action > (byte)CraftAction.Last)
            throw new System.FormatException("craft intent");
        r.End("craft intent");
        return p;
    }
}

/// <summary>Server-to-crafter: the step that just resolved.</summary>
public struct WorkStepPacket : IPacket<WorkStepPacket>
{
    /// <summary>
    /// 1 type + 1 outcome + 4 recipe + 1 step + 4×2 counters + 3 single bytes + 4 meter + 4 single
    /// bytes = 26.
    /// </summary>
    public const int MaxSize = 26;

    /// <summary>Step outcome for a button press.</summary>
    public WorkOutcome Outcome;

    public uint Recipe;

    public byte Step;

    /// <summary>Working progress, 0–65535.</summary>
    public ushort Progress;

    public ushort Finish;

    public ushort Temper;

    public ushort Patience;

    public CraftCondition Condition;

    public CraftCondition Next;

    public byte Flags;

    /// <summary>The forge-clock reading the meter opened at.</summary>
    public uint MeterStartMs;

    public byte Action;

    public SwingGrade Grade;

    public FinishBand Band;

    public byte BatchLeft;

    public static PacketType Type => PacketType.WorkStep;
    public static int MaxBytes => MaxSize;

    /// <summary>
    /// Flags packs Fold into bit 0 and Steady into bit 1, so both set gives 3. Counters saturate
    /// instead of wrapping.
    /// </summary>
    public static WorkStepPacket Of(
        in WorkState s, WorkOutcome outcome, byte action, SwingGrade grade, FinishBand band) => new()
    {
        Outcome = outcome,
        Recipe = s.Recipe,
        Step = Clamp8(s.Step),
        Progress = Clamp16(s.Progress),
        Finish = Clamp16(s.Finish),
        Temper = Clamp16(s.Temper),
        Patience = Clamp16(s.Patience),
        Condition = s.Condition,
        Next = s.NextCondition,
        Flags = (byte)((s.Fold ? 1 : 0) | (s.Steady ? 2 : 0)),
        MeterStartMs = (uint)s.MeterStartMs,
        Action = action,
        Grade = grade,
        Band = band,
        BatchLeft = Clamp8(s.BatchLeft),
    };

    /// <summary>
    /// A negative value becomes 0 and anything over 255 becomes 255, for example 300 becomes 255.
    /// </summary>
    private static byte Clamp8(int v) => (byte)System.Math.Clamp(v, 0, 255);
    /// <summary>
    /// For example 70000 is sent as 65535 and -5 as 0, so the wire never shows a wrapped-around
    /// value.
    /// </summary>
    private static ushort Clamp16(int v) => (ushort)System.Math.Clamp(v, 0, 65535);

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.WorkStep);
        w.U8((byte)Outcome);
        w.U32(Recipe);
        w.U8(Step);
        w.U16(Progress);
        w.U16(Finish);
        w.U16(Temper);
        w.U16(Patience);
        w.U8((byte)Condition);
        w.U8((byte)Next);
        w.U8(Flags);
        w.U32(MeterStartMs);
        w.U8(Action);
        w.U8((byte)Grade);
        w.U8((byte)Band);
        w.U8(BatchLeft);
        return w.Position;
    }

    public static WorkStepPacket Read(ref WireReader r)
    {
        var p = new WorkStepPacket
        {
            Outcome = (WorkOutcome)r.U8(),
            Recipe = r.U32(),
            Step = r.U8(),
            Progress = r.U16(),
            Finish = r.U16(),
            Temper = r.U16(),
            Patience = r.U16(),
            Condition = (CraftCondition)r.U8(),
            Next = (CraftCondition)r.U8(),
            Flags = r.U8(),
            MeterStartMs = r.U32(),
            Action = r.U8(),
            Grade = (SwingGrade)r.U8(),
            Band = (FinishBand)r.U8(),
            BatchLeft = r.U8(),
        };
        // Action also accepts byte.MaxValue besides the CraftAction range, so a step that carries
        // no action still reads back. Flags above 3 are refused because only bits 0 and 1 are
        // packed.
        if ((byte)p.Outcome > (byte)WorkOutcome.Last ||
            (byte)p.Condition > (byte)CraftCondition.Last ||
            (byte)p.Next > (byte)CraftCondition.Last ||
            p.Flags > 3 ||
            (p.Action > (byte)CraftAction.Last && p.Action != byte.MaxValue) ||
            (byte)p.Grade > (byte)SwingGrade.Perfect ||
            (byte)p.Band > (byte)FinishBand.Masterwork)
            throw new System.FormatException("work step");
        r.End("work step");
        return p;
    }
}

/// <summary>Server-to-client: the marked parts, broadcast whole, at most
/// <see cref="MaxParts"/> of them; an id of 0 is refused.</summary>
public struct PartMarksPacket : IPacket<PartMarksPacket>
{
    public const int MaxParts = 32;
    /// <summary>
    /// 1 type + 1 count + 32×4 ids = 130 bytes.
    /// </summary>
    public const int MaxSize = 1 + 1 + MaxParts * 4;

    public uint[] Hunted;

    public static PacketType Type => PacketType.PartMarks;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // A null array is sent as an empty list. The length check runs before anything is written,
        // so an oversize list leaves dest untouched.
        var hunted = Hunted ?? [];
        if (hunted.Length > MaxParts)
            throw new System.ArgumentOutOfRangeException(nameof(Hunted), "more parts than the wire bound");
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.PartMarks);
        // The count fits in one byte because it has just been capped at 32.
        w.U8((byte)hunted.Length);
        foreach (var id in hunted) w.U32(id);
        return w.Position;
    }

    public static PartMarksPacket Read(ref WireReader r)
    {
        int count = r.U8();
        if (count > MaxParts) throw new System.FormatException("bad part count");
        var hunted = new uint[count];
        for (int i = 0; i < count; i++)
            if ((hunted[i] = r.U32()) == 0) throw new System.FormatException("part mark");
        r.End("part marks");
        return new() { Hunted = hunted };
    }
}

/// <summary>One maker's shown name, keyed by the character it names.</summary>
public readonly record struct MakerName(long CharacterId, string Name);

/// <summary>Server-to-client: the display names for a work set's makers.</summary>
public struct MakerNamesPacket : IPacket<MakerNamesPacket>
{
    public const int MaxNames = 64;

    /// <summary>
    /// Each name is budgeted 8 bytes of id plus 1+48 bytes of name, so 2 + 64×57 = 3650.
    /// </summary>
    public const int MaxSize = 1 + 1 + MaxNames * (8 + 1 + 48);

    public MakerName[] Names;

    public static PacketType Type => PacketType.MakerNames;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var names = Names ?? [];
        if (names.Length > MaxNames)
            throw new System.ArgumentOutOfRangeException(nameof(Names), "more names than the wire bound");
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.MakerNames);
        w.U8((byte)names.Length);
        foreach (var n in names)
        {
            w.I64(n.CharacterId);
            // A null name is written as an empty one rather than failing the write.
            Nickname.Write(ref w, n.Name ?? string.Empty);
        }
        return w.Position;
    }

    public static MakerNamesPacket Read(ref WireReader r)
    {
        int count = r.U8();
        if (count > MaxNames) throw new System.FormatException("bad maker name count");
        var names = new MakerName[count];
        for (int i = 0; i < count; i++)
        {
            long id = r.I64();
            // Character id 0 is refused on read, so every name a client receives is keyed to a
            // non-zero id.
            if (id == 0) throw new System.FormatException("maker name id");
            names[i] = new MakerName(id, Nickname.Decode(Nickname.ReadBytes(ref r)));
        }
        r.End("maker names");
        return new() { Names = names };
    }
}

/// <summary>The day/night cycle: its length and where in the sender's clock
/// it started.</summary>
public struct DayClockPacket : IPacket<DayClockPacket>
{
    public const int MaxSize = 1 + 4 + 4;

    public uint CycleMs;
    /// <summary>The start of the cycle in the SENDER's time domain; below
    /// <see cref="CycleMs"/>.</summary>
    public uint OffsetMs;

    public static PacketType Type => PacketType.DayClock;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.DayClock);
        w.U32(CycleMs);
        w.U32(OffsetMs);
        return w.Position;
    }

    public static DayClockPacket Read(ref WireReader r)
    {
        var p = new DayClockPacket
        {
            CycleMs = r.U32(),
            OffsetMs = r.U32(),
        };
        // the bound exists so the modulo on the client can never divide by
        // zero.
        if (p.CycleMs == 0 || p.OffsetMs >= p.CycleMs)
            throw new System.FormatException($"day clock {p.OffsetMs}/{p.CycleMs}");
        r.End("day clock");
        return p;
    }
}

/// <summary>The dungeon run as the server holds it: the act, the depth and
/// its bound, the two embers counts, the run's life, its modifiers and the
/// wisps on offer. One sync rather than a stream of events, so a reconnect
/// mid-run redraws identically.</summary>
public struct RunStatePacket : IPacket<RunStatePacket>, System.IEquatable<RunStatePacket>
{
    /// <summary>Type + act + depth + last + sparks + winds + life + embers + six u32
    /// modifiers + the wisp count; up to four u32 wisp ids follow.</summary>
    public const int Size = 1 + 6 + 4 + 6 * 4 + 1;

    /// <summary>The act being climbed, 1..4.</summary>
    public byte Act;

    /// <summary>The floor the run is on.</summary>
    public byte Depth;

    /// <summary>The last floor of the act.</summary>
    public byte LastDepth;

    /// <summary>Embers of the saga.</summary>
    public byte Sparks;

    /// <summary>Embers of the winds.</summary>
    public byte SecondWinds;

    /// <summary>Where the run has got to.</summary>
    public RunLife Life;

    public uint Embers;

    /// <summary>The run's six modifiers.</summary>
    public RunModifiers Modifiers;

    /// <summary>The wisps on offer, up to four ids; inline so the read
    /// allocates nothing.</summary>
    public RunWisps Wisps;

    public byte WispCount;

    public static PacketType Type => PacketType.RunState;
    /// <summary>
    /// A fixed 36-byte head (1+6+4+24+1) plus up to four 4-byte wisp ids gives 52.
    /// </summary>
    public static int MaxBytes => Size + 4 * 4;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RunState);
        w.U8(Act);
        w.U8(Depth);
        w.U8(LastDepth);
        w.U8(Sparks);
        w.U8(SecondWinds);
        w.U8((byte)Life);
        w.U32(Embers);
        // Modifiers are written in enumeration order, and Read fills indices 0..5 in that same
        // order.
        foreach (var m in Modifiers) w.U32(m);
        w.U8(WispCount);
        // Only the first WispCount slots go on the wire, and Read validates that count at 4 or
        // less.
        for (int i = 0; i < WispCount; i++) w.U32(Wisps[i]);
        return w.Position;
    }

    public static RunStatePacket Read(ref WireReader r)
    {
        var p = new RunStatePacket
        {
            Act = r.U8(),
            Depth = r.U8(),
            LastDepth = r.U8(),
            Sparks = r.U8(),
            SecondWinds = r.U8(),
            Life = (RunLife)r.U8(),
            Embers = r.U32(),
        };
        // An act or a depth outside the bounds is refused, not clamped.
        if (p.Act is not (>= 1 and <= 4) ||
            p.Depth < 1 || p.Depth > p.LastDepth || p.LastDepth > 20)
            throw new System.FormatException($"run state: act {p.Act}, depth {p.Depth} of {p.LastDepth}");
        // The header is checked before the modifiers and wisps are read, so a bad act, depth or
        // life fails before the rest of the payload is consumed.
        if ((byte)p.Life > (byte)RunLife.Restored)
            throw new System.FormatException($"run state: life {(byte)p.Life}");
        for (int i = 0; i < 6; i++) p.Modifiers[i] = r.U32();
        p.WispCount = r.U8();
        // Capping at 4 keeps the indexing of the four-slot inline Wisps in range.
        if (p.WispCount > 4) throw new System.FormatException($"run state: {p.WispCount} wisps");
        for (int i = 0; i < p.WispCount; i++) p.Wisps[i] = r.U32();
        r.End("run state");
        return p;
    }

    /// <summary>Whether <paramref name="entity"/> is among the offered wisps.</summary>
    public readonly bool IsWisp(uint entity)
    {
        // Only the first WispCount slots are searched, so stale ids beyond them never match.
        for (int i = 0; i < WispCount; i++) if (Wisps[i] == entity) return true;
        return false;
    }

    // Inline arrays have no value equality of their own, so the modifiers and
    // the offered wisps are compared element by element.
    public readonly bool Equals(RunStatePacket other)
    {
        if (Act != other.Act || Depth != other.Depth || LastDepth != other.LastDepth ||
            Sparks != other.Sparks || SecondWinds != other.SecondWinds || Life != other.Life ||
            Embers != other.Embers || WispCount != other.WispCount) return false;
        for (int i = 0; i < 6; i++) if (Modifiers[i] != other.Modifiers[i]) return false;
        // Slots past WispCount are ignored, so leftover ids in unused slots never make two equal
        // states differ.
        for (int i = 0; i < WispCount; i++) if (Wisps[i] != other.Wisps[i]) return false;
        return true;
    }

    public override readonly bool Equals(object obj) => obj is RunStatePacket other && Equals(other);

    /// <summary>Hashed over the scalar fields only; the inline arrays are left out.</summary>
    public override readonly int GetHashCode() => System.HashCode.Combine(
        Act, Depth, LastDepth, Sparks, SecondWinds, Life, Embers, WispCount);
}

/// <summary>One lit piece of the level, placed on the ground. The position
/// rides integer millimetres; {Arena, XMm, ZMm} is the piece's entire
/// identity.</summary>
public readonly record struct RunLevelPiece(uint Arena, int XMm, int ZMm);

/// <summary>Server-to-client: the depth of the run and the pieces just lit,
/// with the stand-up the client graduates over.</summary>
public partial struct RunLevelPacket : IPacket<RunLevelPacket>
{
    /// <summary>Up to eight pieces per packet.</summary>
    public const int MaxPieces = 8;
    private const int PieceBytes = 4 + 4 + 4;
    /// <summary>
    /// 1 type + 4 instance + 1 depth + 2 rise + 1 count + 8 pieces × 12 bytes = 105.
    /// </summary>
    public const int MaxSize = 1 + 4 + 1 + 2 + 1 + MaxPieces * PieceBytes;

    public uint InstanceId;
    public byte Depth;
    /// <summary>Ticks of the stand-up the client graduates over.</summary>
    public ushort RiseTicks;
    public byte Count;
    public RunLevelPieces Pieces;

    public static PacketType Type => PacketType.RunLevel;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RunLevel);
        w.U32(InstanceId);
        w.U8(Depth);
        w.U16(RiseTicks);
        w.U8(Count);
        for (int i = 0; i < Count; i++)
        {
            w.U32(Pieces[i].Arena);
            w.U32((uint)Pieces[i].XMm);
            w.U32((uint)Pieces[i].ZMm);
        }
        return w.Position;
    }

    public static RunLevelPacket Read(ref WireReader r)
    {
        var p = new RunLevelPacket
        {
            InstanceId = r.U32(),
            Depth = r.U8(),
            RiseTicks = r.U16(),
            Count = r.U8(),
        };
        // A level must carry 2 to 8 pieces, a depth of 1 to 20 and a rise of at most 500 ticks.
        // Anything else is refused, not clamped.
        if (p.Depth is < 1 or > 20 ||
            p.Count is < 2 or > MaxPieces ||
            p.RiseTicks > 500)
            throw new System.FormatException(
                $"run level: depth {p.Depth}, rise {p.RiseTicks} ticks, {p.Count} pieces");
        // The millimetre fields are read as u32 and cast to int, which keeps the bit pattern, so
        // negative positions round-trip.
        for (int i = 0; i < p.Count; i++)
            p.Pieces[i] = new RunLevelPiece(r.U32(), (int)r.U32(), (int)r.U32());
        r.End("run level");
        return p;
    }
}
