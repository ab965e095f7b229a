using System;
using System.Numerics;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>What one build cost.</summary>
public readonly record struct SnapshotStats(
    int Bytes, int Known, int InView, int Updates, int Deferred, int Removed, bool Full);

/// <summary>
/// <see cref="EntityState"/>'s wire view: which field is which, which group each change rides, and
/// that a spawn writes only the optional fields whose gate is set.
///
/// <para><c>Spawn -&gt; kind u8, gen u8, qx u16, qy u16, flags u8, [aim u8 if Carries], hp u8,
/// facing u8, aux u8, flags2 u8, work/warp u8, [target if HasTarget]</c>. Every optional is present
/// exactly when its gate bit is set, so the framing needs no length.</para>
///
/// <para><c>Changed(baseline, current) -&gt; the groups that differ</c>. The flag words are compared
/// as whole bytes, never as single bits.</para>
/// </summary>
internal readonly struct EntityStateSchema : IEntitySchema<EntityState>
{
    /// <summary>
    /// Fields[4] is flags and Fields[9] is flags2; the When gates below name these indices, so
    /// reordering Fields means updating both constants.
    /// </summary>
    const int Flags2Field = 9, FlagsField = 4;          // indices into Fields
    /// <summary>
    /// 12 = kind 1 + gen 1 + qx 2 + qy 2 + flags 1 + hp 1 + facing 1 + aux 1 + flags2 1 + packed
    /// work/warp 1. Optional aim and target come on top of this.
    /// </summary>
    const int SpawnFixedBytes = 12;
    /// <summary>
    /// Each of these groups costs exactly one byte when it changes, so UpdateSize counts them with
    /// a single PopCount. Flags may also add the aim byte, which is counted separately.
    /// </summary>
    const uint ByteGroups = SnapshotBuilder.MaskFlags | SnapshotBuilder.MaskHp | SnapshotBuilder.MaskFacing
                          | SnapshotBuilder.MaskAux;
    internal const byte HasTargetBit = 8;               // flags2 bit that gates the target id

    public static EntityField[] Fields => s_fields;

    /// <summary>
    /// Order must match the indices used by Get and Set. The second argument lines up with the bit
    /// position of the matching Mask constant: qx 0 is MaskX 1, and flags2 6 is MaskFlags2 64. Kind
    /// and gen take -1 because they sit in no group.
    /// </summary>
    static readonly EntityField[] s_fields =
    [
        EntityField.U8("kind", -1), EntityField.U8("gen", -1),
        EntityField.U16("qx", 0).AsDelta(), EntityField.U16("qy", 1).AsDelta(),
        EntityField.U8("flags", 2), EntityField.U8("aim", 2).When(FlagsField, 7),
        EntityField.U8("hp", 3),
        EntityField.U8("facing", 4),
        EntityField.U8("aux", 5),
        EntityField.U8("flags2", 6), EntityField.Bits("work", 6, 5), EntityField.Bits("warp", 6, 3),
        EntityField.VarU("target", 6).When(Flags2Field, HasTargetBit),
    ];

    // ---------------------------------------------------------------- identity ---

    public static uint IdOf(in EntityState e) => e.Id;
    public static void SetId(ref EntityState e, uint id) => e.Id = id;

    // Age is not on the wire: no field carries it.
    public static byte AgeOf(in EntityState e) => e.Age;
    public static void SetAge(ref EntityState e, byte age) => e.Age = age;

    // ------------------------------------------------------- interrogation -------

    /// <summary>Field values, parallel to Fields.</summary>
    public static void Get(in EntityState e, Span<long> v)
    {
        // Each slot is the Fields index of the same name.
        v[0] = e.Kind;  v[1] = e.Gen;
        v[2] = e.Qx;    v[3] = e.Qy;
        v[4] = e.Flags; v[5] = e.Aim;       // the raw byte, not the gated one: the gate is on Changed's side
        v[6] = e.Hp;
        v[7] = e.Facing;
        v[8] = e.Aux;
        v[9] = e.Flags2;
        v[10] = e.Work;
        v[11] = e.Warp;
        // Index 12 is target, the last entry of Fields.
        v[SpawnFixedBytes] = e.TargetId;
    }

    /// <summary>
    /// Writes the decoded field values back onto the entity, each cast to its field's width.
    /// </summary>
    public static void Set(ref EntityState e, ReadOnlySpan<long> v)
    {
        // The casts truncate to each field's width, undoing the widening done in Get.
        e.Kind     = (byte)v[0];
        e.Gen      = (byte)v[1];
        e.Qx       = (ushort)v[2];
        e.Qy       = (ushort)v[3];
        e.Flags    = (byte)v[4];
        e.Aim      = (byte)v[5];
        e.Hp       = (byte)v[6];
        e.Facing   = (byte)v[7];
        e.Aux      = (byte)v[8];
        e.Flags2   = (byte)v[9];
        e.Work     = (byte)v[10];
        e.Warp     = (byte)v[11];
        e.TargetId = (uint)v[SpawnFixedBytes];
    }

    public static bool HandCoded => true;

    // ---------------------------------------------------------------- diffing ----

    /// <summary>
    /// Which groups differ. Kind and Gen sit in no group, so a difference there returns false —
    /// <em>respawn</em> — and neither is in <paramref name="groups"/>. Age is not compared either:
    /// it is never on the wire at all.
    /// </summary>
    public static bool Changed(in EntityState b, in EntityState c, out uint groups)
    {
        // A false return therefore never carries any groups.
        groups = 0;
        if (b.Kind != c.Kind || b.Gen != c.Gen) return false;

        if (b.Qx != c.Qx) groups |= SnapshotBuilder.MaskX;
        if (b.Qy != c.Qy) groups |= SnapshotBuilder.MaskY;
        // Aim is compared as the wire sees it, so an aim change while the flags do not carry it
        // produces no update.
        if (b.Flags != c.Flags || AimOnWire(in b) != AimOnWire(in c)) groups |= SnapshotBuilder.MaskFlags;
        if (b.Hp != c.Hp) groups |= SnapshotBuilder.MaskHp;
        if (b.Facing != c.Facing) groups |= SnapshotBuilder.MaskFacing;
        if (b.Aux != c.Aux) groups |= SnapshotBuilder.MaskAux;
        // Work and Warp are compared only through Pack, and the target only under its gate. A
        // target id changing while HasTargetBit is clear costs nothing.
        if (b.Flags2 != c.Flags2 || EntityWork.Pack(b.Work, b.Warp) != EntityWork.Pack(c.Work, c.Warp)
            || TargetOnWire(in b) != TargetOnWire(in c)) groups |= SnapshotBuilder.MaskFlags2;
        return true;
    }

    public static int UpdateSize(in EntityState b, in EntityState c, uint groups)
    {
        // Example: MaskFlags | MaskHp with the aim carried costs 2 from PopCount + 1 aim = 3
        // bytes, before any position deltas.
        var n = BitOperations.PopCount(groups & ByteGroups);
        if ((groups & SnapshotBuilder.MaskFlags)  != 0) n += AimSize(in c);
        if ((groups & SnapshotBuilder.MaskX)      != 0) n += WireWriter.VarSSize(c.Qx - b.Qx);
        if ((groups & SnapshotBuilder.MaskY)      != 0) n += WireWriter.VarSSize(c.Qy - b.Qy);
        // 2 covers the flags2 byte and the packed work/warp byte, the same bytes WriteFlags2
        // emits.
        if ((groups & SnapshotBuilder.MaskFlags2) != 0) n += 2 + TargetSize(in c);
        return n;
    }

    /// <summary>
    /// Writes groups in ascending mask-bit order, which the decoder relies on. The bytes written
    /// must equal UpdateSize for the same groups.
    /// </summary>
    public static void WriteUpdate(ref WireWriter w, in EntityState b, in EntityState c, uint groups)
    {
        // The ushort operands widen to int, so the delta is the true signed difference and does
        // not wrap.
        if ((groups & SnapshotBuilder.MaskX)      != 0) w.VarS(c.Qx - b.Qx);
        if ((groups & SnapshotBuilder.MaskY)      != 0) w.VarS(c.Qy - b.Qy);
        if ((groups & SnapshotBuilder.MaskFlags)  != 0) WriteFlags(ref w, in c);
        if ((groups & SnapshotBuilder.MaskHp)     != 0) w.U8(c.Hp);
        if ((groups & SnapshotBuilder.MaskFacing) != 0) w.U8(c.Facing);
        if ((groups & SnapshotBuilder.MaskAux)    != 0) w.U8(c.Aux);
        if ((groups & SnapshotBuilder.MaskFlags2) != 0) WriteFlags2(ref w, in c);
    }

    // ------------------------------------------------------------ the wire -------

    /// <summary>
    /// One <see cref="SnapshotBuilder.MaskFlags"/> change: the flags, then the aim when the flags
    /// carry it.
    /// </summary>
    static void WriteFlags(ref WireWriter w, in EntityState c)
    {
        w.U8(c.Flags);
        // Must stay in step with AimSize and AimOnWire, or the sizes and the comparison drift from
        // what is written.
        if (EntityAim.Carries(c.Flags)) w.U8(c.Aim);
    }

    /// <summary>The target as the wire carries it — zero when the gate is clear.</summary>
    static uint TargetOnWire(in EntityState e) => (e.Flags2 & HasTargetBit) != 0 ? e.TargetId : 0;
    static int  TargetSize  (in EntityState c) => (c.Flags2 & HasTargetBit) != 0 ? WireWriter.VarUSize(c.TargetId) : 0;

    /// <summary>
    /// One <see cref="SnapshotBuilder.MaskFlags2"/> change: the gate first, because it is what decides
    /// whether the target id follows — a decoder could not frame the packet without it — then the two
    /// packed nibbles. Work and Warp ride as one byte, so the size accounting cannot drift from this.
    /// </summary>
    static void WriteFlags2(ref WireWriter w, in EntityState c)
    {
        w.U8(c.Flags2);
        w.U8(EntityWork.Pack(c.Work, c.Warp));
        if ((c.Flags2 & HasTargetBit) != 0) w.VarU(c.TargetId);
    }

    /// <summary>
    /// Must equal the bytes WriteSpawn emits: 12 fixed, plus 1 when the aim is carried, plus the
    /// target varuint when gated.
    /// </summary>
    public static int  SpawnSize(in EntityState c) => SpawnFixedBytes + AimSize(in c) + TargetSize(in c);
    public static void WriteSpawn(ref WireWriter w, in EntityState c)
    {
        // A spawn sends absolute positions as u16, never deltas, since there is no baseline to
        // diff against.
        w.U8(c.Kind);
        w.U8(c.Gen);
        w.U16(c.Qx); w.U16(c.Qy);
        WriteFlags(ref w, in c);
        w.U8(c.Hp);
        w.U8(c.Facing);
        w.U8(c.Aux);
        WriteFlags2(ref w, in c);
    }

    /// <summary>The aim as the wire will carry it — zero when the flags do not gate the field in.</summary>
    static byte AimOnWire(in EntityState e) => EntityAim.Carries(e.Flags) ? e.Aim : (byte)0;
    static int  AimSize  (in EntityState c) => EntityAim.Carries(c.Flags) ? 1 : 0;

    // ------------------------------------------------------- generic driver ------
    static uint IEntitySchema<EntityState>.IdOf(in EntityState entity) => IdOf(in entity);
    static byte IEntitySchema<EntityState>.AgeOf(in EntityState entity) => AgeOf(in entity);
    static void IEntitySchema<EntityState>.Get(in EntityState entity, Span<long> values) => Get(in entity, values);
    static bool IEntitySchema<EntityState>.Changed(in EntityState baseline, in EntityState current, out uint groups) => Changed(in baseline, in current, out groups);
    static int  IEntitySchema<EntityState>.UpdateSize(in EntityState baseline, in EntityState current, uint groups) => UpdateSize(in baseline, in current, groups);
    static void IEntitySchema<EntityState>.WriteUpdate(ref WireWriter w, in EntityState baseline, in EntityState current, uint groups) => WriteUpdate(ref w, in baseline, in current, groups);
    static int  IEntitySchema<EntityState>.SpawnSize(in EntityState current) => SpawnSize(in current);
    static void IEntitySchema<EntityState>.WriteSpawn(ref WireWriter w, in EntityState current) => WriteSpawn(ref w, in current);
}

/// <summary>
/// Builds one snapshot datagram: the header, every entity that changed since the client's baseline
/// cut to a byte budget, then the per-client tail.
///
/// <para>Thin over <see cref="EntitySnapshotBuilder{TEntity, TSchema}"/> bound to
/// <see cref="EntityStateSchema"/>: the entity mechanics live in the generic.</para>
/// </summary>
public sealed class SnapshotBuilder
{
    private readonly EntitySnapshotBuilder<EntityState, EntityStateSchema> _builder = new();

    public const int NewEntityAge = 32;

    /// <summary>
    /// One bit per group, so the mask fits one byte. Changed and EntrySize never set MaskNew.
    /// </summary>
    public const byte MaskX      = 1;
    public const byte MaskY      = 2;
    public const byte MaskFlags  = 4;
    public const byte MaskHp     = 8;
    public const byte MaskFacing = 16;
    public const byte MaskAux    = 32;
    public const byte MaskFlags2 = 64;
    public const byte MaskNew    = 128;

    public const int MaxEntryBytes = 24;

    public SnapshotStats Build(
        ReadOnlySpan<EntityState> baseline, ReadOnlySpan<EntityState> current,
        ReadOnlySpan<int> weight,
        SnapshotHeader header, int budget, Span<byte> packet, Span<EntityState> known,
        out int knownCount)
        => Build(baseline, current, weight, header, budget, packet, known, out knownCount, ReadOnlySpan<byte>.Empty);

    public SnapshotStats Build(
        ReadOnlySpan<EntityState> baseline, ReadOnlySpan<EntityState> current,
        ReadOnlySpan<int> weight,
        SnapshotHeader header, int budget, Span<byte> packet, Span<EntityState> known,
        out int knownCount, ReadOnlySpan<byte> tail)
        => Build(baseline, current, weight, header, budget, packet, known, out knownCount, tail, budget);

    /// <summary>
    /// <paramref name="tail"/> rides after the entity stream: a per-client section the shared entity
    /// machinery never sees. <paramref name="fullBudget"/> is the profile's full-send bar, which bounds
    /// how many entities a full send may expect; the entities themselves get what the live
    /// <paramref name="budget"/> leaves after the header and the tail.
    /// </summary>
    public SnapshotStats Build(
        ReadOnlySpan<EntityState> baseline, ReadOnlySpan<EntityState> current,
        ReadOnlySpan<int> weight,
        SnapshotHeader header, int budget, Span<byte> packet, Span<EntityState> known,
        out int knownCount, ReadOnlySpan<byte> tail, int fullBudget)
    {
        // A worst-case entry is 24 bytes, which bounds how many entities a full send can carry.
        const int FullSendBound = 24;
        // Example: fullBudget 1200, budget 800, tail 40 gives 1160 bytes, so 1160 / 24 = 48
        // expectations. checked throws OverflowException instead of wrapping.
        var fullSendDataBudget = checked(IntMax(fullBudget, budget) - tail.Length);
        var maxExpectations = fullSendDataBudget / FullSendBound;
        var entityBudget = checked(budget - tail.Length - SnapshotHeader.Size);
        // This flag is false exactly when the header is already a full send.
        var stats = _builder.Build(
            baseline, header.BaseSeq != SnapshotHeader.FullSend,
            current, weight,
            entityBudget,
            maxExpectations, packet[SnapshotHeader.Size..],
            known, out knownCount);
        // A build that came out full is marked as a full send.
        if (stats.Full) header.BaseSeq = SnapshotHeader.FullSend;

        // The header goes at the front, the entity stream after it, the tail last.
        var writer = new WireWriter(packet);
        // The header is written only after the build, because the build can turn it into a full
        // send.
        WriteHeader(ref writer, header);
        // The entity bytes already sit in the packet after the header; this skips over them
        // without copying.
        writer.Position += stats.Bytes;
        for (var i = 0; i < tail.Length; i++) writer.U8(tail[i]);

        // Bytes here is the whole datagram, header and tail included, not just the entity stream.
        return new SnapshotStats(writer.Position, stats.Known, stats.InView, stats.Updates, stats.Deferred, stats.Removed, stats.Full);
    }

    /// <summary>
    /// The wire size of <paramref name="c"/> against <paramref name="p"/>, and the change mask.
    ///
    /// The aim byte rides MaskFlags and nothing else: a command that changes flags but not the aim
    /// costs one byte, not two, and one that changes nothing at all still carries the baseline aim.
    /// </summary>
    public static int EntrySize(in EntityState p, in EntityState c, out byte mask)
    {
        mask = 0;
        var size = WireWriter.VarUSize(c.Id) + 1;                  // varuint id + 1 mask byte
        if (c.Qx != p.Qx) { mask |= SnapshotBuilder.MaskX; size += WireWriter.VarSSize(c.Qx - p.Qx); }
        if (c.Qy != p.Qy) { mask |= SnapshotBuilder.MaskY; size += WireWriter.VarSSize(c.Qy - p.Qy); }
        // && binds tighter than ||. A change counts if the flags changed, or if the flags carry
        // the aim and the aim changed.
        if (c.Flags != p.Flags || EntityAim.Carries(c.Flags) && c.Aim != p.Aim)
        {
            mask |= SnapshotBuilder.MaskFlags;
            size += 1 + (EntityAim.Carries(c.Flags) ? 1 : 0);
        }
        if (c.Hp != p.Hp)      { mask |= SnapshotBuilder.MaskHp;      size += 1; }
        if (c.Facing != p.Facing) { mask |= SnapshotBuilder.MaskFacing; size += 1; }
        if (c.Aux != p.Aux)    { mask |= SnapshotBuilder.MaskAux;     size += 1; }
        if (c.Flags2 != p.Flags2 || c.TargetId != p.TargetId
            || (int)c.Work != (int)p.Work || c.Warp != p.Warp)
        {
            mask |= SnapshotBuilder.MaskFlags2;
            // Two bytes for flags2 and packed work/warp, plus the gated target, as in UpdateSize.
            size += 2 + ((c.Flags2 & EntityStateSchema.HasTargetBit) != 0 ? WireWriter.VarUSize(c.TargetId) : 0);
        }
        return size;
    }

    static int IntMax(int a, int b) => a > b ? a : b;

    static void WriteHeader(ref WireWriter w, in SnapshotHeader h)
    {
        // Type 1 + tick 4 + seq 2 + baseSeq 2 + ackInput 2 + epoch 1 = 13 bytes. ReadHeader reads
        // them in this same order.
        w.U8((byte)PacketType.Snapshot);
        w.U32(h.Tick); w.U16(h.Seq); w.U16(h.BaseSeq); w.U16(h.AckInput); w.U8(h.Epoch);
    }
}
