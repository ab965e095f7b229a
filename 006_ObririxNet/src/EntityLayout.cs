using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Obririx.Net;

/// A checked layout of an entity's fields and the per-field plan that sizes, writes,
/// reads and compares them. A field's wire value is its value divided by its step,
/// then sign-extended or masked to its coding. A field whose condition is clear is
/// not written at all; bit fields pack LSB first.
public sealed partial class EntityLayout
{
    /// <summary>
    /// ChangedGroups keeps one bit per field in a ulong, and a run of bit fields is packed into a
    /// 64-bit accumulator, so 64 bounds both.
    /// </summary>
    public const int MaxFields = 64;
    /// <summary>
    /// 31 groups plus the spawn bit fill at most 32 bits, so a group mask fits a uint and takes at
    /// most four bytes.
    /// </summary>
    public const int MaxGroups = 31;

    private readonly EntityField[] _fields;            // the checked fields, kept for Fields
    private readonly Plan[] _plan;                      // one entry per field
    private readonly int[] _groupStart;                 // group g's fields are _groupStart[g] .. _groupStart[g + 1]

    private EntityLayout(EntityField[] fields)
    {
        _fields = fields;
        Check(fields, out var groups, out var identity);
        // One mask bit per group plus one for the spawn bit, rounded up to whole bytes: 7 groups
        // take 1 byte, 8 groups take 2.
        GroupCount = groups; IdentityCount = identity; MaskBytes = (groups + 1 + 7) / 8;
        // The top bit of the last mask byte, above every group bit: with 2 mask bytes it is bit
        // 15.
        SpawnBit = 1u << (MaskBytes * 8 - 1);
        int n = fields.Length;
        _plan = new Plan[n];
        for (int i = 0; i < n; i++) {
            // Signed codings get a shift pair that sign-extends from their width; I8 shifts by 56.
            // Unsigned codings and bit fields get a mask instead. The var codings follow their
            // 32-bit fixed counterparts.
            var f = fields[i]; ref var p = ref _plan[i];
            (p.And, p.Shift) = f.Coding switch {
                FieldCoding.U8 => (0xFFL, 0), FieldCoding.U16 => (0xFFFFL, 0), FieldCoding.U32 or FieldCoding.VarU => (0xFFFFFFFFL, 0),
                FieldCoding.I8 => (0L, 64 - 8), FieldCoding.I16 => (0L, 64 - 16), FieldCoding.I32 or FieldCoding.VarS => (0L, 64 - 32),
                _ => ((1L << f.BitCount) - 1, 0)     // Bits: mask to the wire width
            };
            p.Whole = f.Coding switch { FieldCoding.U8 or FieldCoding.I8 => 1, FieldCoding.U16 or FieldCoding.I16 => 2,
                FieldCoding.U32 or FieldCoding.I32 => 4, _ => 0 };
            p.Group = f.Group;
            p.Bits = f.Coding == FieldCoding.Bits ? f.BitCount : 0;
            p.Step = f.Step; p.Cond = f.Condition; p.CondMask = f.ConditionMask; p.Coding = f.Coding; p.Delta = f.Delta;
            // Plain fields skip the step and the condition when ChangedGroups compares them.
            p.Plain = f.Step == 1 && f.Condition < 0;
        }
        // Groups are contiguous runs (Check has proved it): a group starts at its
        // first field, found by stepping back from the end.
        _groupStart = new int[groups + 1];
        // Walking down from the end leaves each group's lowest index in place. Identity fields
        // (group -1) lie below the loop. Check allows no gap in group ids, so every id from 0 up
        // gets an entry.
        for (int i = n - 1; i >= identity; i--) _groupStart[fields[i].Group] = i;
        // End sentinel, so group g always spans _groupStart[g] to _groupStart[g + 1].
        _groupStart[groups] = n;
    }

    /// <summary>
    /// Built and checked once per T and TSchema pair, then shared.
    /// </summary>
    public static EntityLayout Of<T, TSchema>() where T : unmanaged where TSchema : IEntitySchema<T>
        => Cache<T, TSchema>.Layout;

    /// <summary>
    /// The span is copied, so the caller may reuse it afterwards.
    /// </summary>
    public static EntityLayout From(ReadOnlySpan<EntityField> fields) => new(fields.ToArray());

    public ReadOnlySpan<EntityField> Fields => _fields;
    public int FieldCount => _fields.Length;
    public int IdentityCount { get; }
    public int GroupCount { get; }
    public int MaskBytes { get; }
    public uint SpawnBit { get; }

    /// <summary>
    /// Holds the field order to the rules the coding relies on: identity fields come
    /// first, group ids count up from 0 with each group's fields together, delta coding
    /// only on byte-coded fields outside the identity, and a condition names an earlier,
    /// unconditional field of its own group or the identity.
    /// </summary>
    private static void Check(EntityField[] fields, out int groups, out int identity)
    {
        if (fields.Length is > MaxFields or 0)
            throw new ArgumentException("a layout has 1 to " + MaxFields + " fields");
        identity = 0;
        int last = -1;
        for (int f = 0; f < fields.Length; f++) {
            var field = fields[f]; var at = "field " + f + " (" + field.Name + ")";
            if (field.Group is < -1 or >= MaxGroups)
                throw new ArgumentException(at + ": group out of range");
            // last starts at -1, so the first group must be 0. Each later field repeats the
            // previous id or adds one.
            if (field.Group == -1) {
                if (last >= 0) throw new ArgumentException(at + ": identity fields come before every group");
                identity++;
            } else if (field.Group != last && field.Group != last + 1)
                throw new ArgumentException(at + ": groups follow in order 0, 1, 2 and on, each group's fields together");
            last = Math.Max(last, field.Group);
            if (field.Coding == FieldCoding.Bits
                    ? field.BitCount is < 1 or > 32
                    : field.BitCount != 0)
                throw new ArgumentException(at + ": bit count");
            if (field.Step < 1) throw new ArgumentException(at + ": step must be at least 1");
            if (field.Delta && (field.Coding == FieldCoding.Bits || field.Group == -1))
                throw new ArgumentException(at + ": delta coding needs a byte-coded field outside the identity");
            if (field.Condition >= 0) {
                // Reading tests the condition against a value already in wire, so the condition
                // field must be decoded first: either earlier in the same group or in the
                // identity.
                if (field.Condition >= f) throw new ArgumentException(at + ": a condition names an earlier field");
                var c = fields[field.Condition];
                if (c.Group != field.Group && c.Group != -1)
                    throw new ArgumentException(at + ": a condition names a field of its own group or the identity");
                if (c.Condition >= 0) throw new ArgumentException(at + ": a condition field cannot be conditional itself");
                // SizeRange and WriteRange pack bit fields before any presence test, so a
                // condition on a bit field would not be honoured.
                if (field.Coding == FieldCoding.Bits) throw new ArgumentException(at + ": a bit field cannot be conditional");
                // A zero mask would leave the field absent forever.
                if (field.ConditionMask == 0) throw new ArgumentException(at + ": empty condition mask");
            } else if (field.Condition != -1)
                throw new ArgumentException(at + ": bad condition");
        }
        groups = last + 1;
        if (groups == 0) throw new ArgumentException("a layout needs at least one group");
        // A run of bit fields in one group is packed into one 64-bit accumulator.
        for (int i = 0, run = 0; i < fields.Length; i++) {
            bool same = i > 0 && fields[i].Coding == FieldCoding.Bits
                && fields[i - 1].Coding == FieldCoding.Bits && fields[i - 1].Group == fields[i].Group;
            // A byte-coded field or a change of group ends the run, because the writer flushes at
            // those points. Runs of 40 and 32 bits in one group add to 72 and are rejected.
            run = fields[i].Coding == FieldCoding.Bits ? (same ? run : 0) + fields[i].BitCount : 0;
            if (run > MaxFields) throw new ArgumentException("field " + i + ": a run of bit fields over 64 bits");
        }
    }

    /// Precomputed per field.
    private struct Plan
    {
        public int Group;   // -1 identity
        public int Whole;   // 1 / 2 / 4 bytes for the fixed-width codings, 0 otherwise
        public int Bits;    // 1..32 for a bit field; 0 for byte-coded
        public int Step;    // wire = value / Step (stored), value = wire * Step (read)
        public int Cond;    // condition field (-1 none): the field is absent when its bits are clear
        public int Shift;   // 0, or (64 - bits) for the sign-extending codings: one shift pair, no byte switch
        public long And;    // otherwise the mask
        public long CondMask; // the present bits (0 = unconditional)
        public FieldCoding Coding;
        public bool Delta; // varint of value - baseline in place of the absolute coding
        public bool Plain; // step 1 and unconditional: compared by Norm alone
    }

    private static class Cache<T, TSchema> where T : unmanaged where TSchema : IEntitySchema<T>
    {
        static Cache() => EntitySchemaCheck.Verify<T, TSchema>();
        public static readonly EntityLayout Layout = From(TSchema.Fields);
    }

    // ---- coding ---------------------------------------------------------

    /// Field f's value in wire form: divided by its step and normalised to its coding.
    internal long Wire(int f, long v) => Wire(in _plan[f], v);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Wire(in Plan p, long v)
    {
        // Floor division keeps every step bucket the same width across zero. With step 4, -5 gives
        // -2 and -4 gives -1; truncation would send all of -3 to 3 to 0.
        if (p.Step > 1) v = FloorDiv(v, p.Step);
        // Norm then masks U8 511 to 255, or turns I8 200 into -56.
        return Norm(in p, v);
    }

    /// Shift pair for the signed codings, mask for the unsigned: value is already wire form.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static long Norm(in Plan p, long v)
        => p.Shift != 0 ? (v << p.Shift) >> p.Shift : v & p.And;

    private static long FloorDiv(long v, int step)
    {
        long q = v / step;
        return (v % step == 0 || v >= 0) ? q : q - 1;
    }

    /// Converts values to wire form in place; a field whose condition is clear
    /// becomes zero.
    internal void ToWire(Span<long> values)
    {
        var plan = _plan.AsSpan();
        values = values[..plan.Length];
        // Every field goes to wire form first, because a condition tests the condition field's
        // wire value, the same test PresentRaw makes on raw values.
        for (int f = 0; f < plan.Length; f++) values[f] = Wire(in plan[f], values[f]);
        // Absent fields become zero. The writer counts an absent baseline field as zero for
        // deltas, and a reader adding a delta starts from this value.
        for (int f = 0; f < plan.Length; f++)
            if (plan[f].Cond >= 0 && (values[plan[f].Cond] & plan[f].CondMask) == 0) values[f] = 0;
    }

    /// Back from wire form: stepped fields are multiplied by their step.
    internal void FromWire(Span<long> values)
    {
        var plan = _plan.AsSpan();
        // The remainder dropped by the step is not restored: 7 with step 4 becomes wire 1 and
        // reads back as 4.
        for (int f = 0; f < plan.Length; f++)
            if (plan[f].Step > 1) values[f] *= plan[f].Step;
    }

    /// <summary>
    /// Wraps to 32 bits. The reader adds the delta back and re-normalises, which undoes the wrap:
    /// U32 0 against 0xFFFFFFFF gives delta 1, and the reader recovers 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int DeltaOf(long cur, long @base) => (int)(cur - @base);

    /// <summary>
    /// Bits 0 to GroupCount - 1, so 3 groups give 0b111. Masking a group set with it drops the
    /// spawn bit.
    /// </summary>
    internal uint AllGroups => GroupCount < 32 ? (1u << GroupCount) - 1 : uint.MaxValue;

    /// <summary>The body bytes Write will produce for this set of groups: the same
    /// loop, summing.</summary>
    internal int Size(ReadOnlySpan<long> raw, ReadOnlySpan<long> baseline, uint groups, bool identity)
    {
        // Must mirror Write field for field, or the sized buffer and the written bytes disagree.
        // Groups are visited lowest first, as in Write and Read.
        int n = identity ? SizeRange(0, IdentityCount, raw, baseline) : 0;
        for (uint m = groups & AllGroups; m != 0; m &= m - 1) {
            int g = BitOperations.TrailingZeroCount(m);
            n += SizeRange(_groupStart[g], _groupStart[g + 1], raw, baseline);
        }
        return n;
    }

    private int SizeRange(int f0, int f1, ReadOnlySpan<long> raw, ReadOnlySpan<long> baseline)
    {
        var plan = _plan.AsSpan();
        int size = 0, bits = 0;
        for (int f = f0; f < f1; f++) {
            ref readonly var p = ref plan[f];
            // Adjacent bit fields share bytes. A byte-coded field or the range end rounds the run
            // up to whole bytes, so 3 + 6 bits take 2 bytes.
            if (p.Bits > 0) { bits += p.Bits; continue; }
            size += (bits + 7) >> 3; bits = 0;
            // An absent conditional field takes no bytes.
            if (!PresentRaw(p, raw)) continue;
            // A fixed width without a delta costs the same for any value; only a delta or a varint
            // needs the value itself.
            if (p.Whole > 0 && (!p.Delta || baseline.IsEmpty)) { size += p.Whole; continue; }
            long v = Wire(in p, raw[f]);
            size += p.Delta && !baseline.IsEmpty ? WireWriter.VarSSize(
                        DeltaOf(v, EffectiveWire(p, f, baseline))) :
                    p.Coding == FieldCoding.VarS ? WireWriter.VarSSize((int)v) :
                    WireWriter.VarUSize((uint)v);
        }
        return size + ((bits + 7) >> 3);
    }

    /// <summary>Writes the identity (when asked) and the given groups of raw. An empty
    /// baseline means no deltas: every value at its full coding.</summary>
    internal void Write(ref WireWriter w, scoped ReadOnlySpan<long> raw, scoped ReadOnlySpan<long> baseline,
        uint groups, bool identity)
    {
        if (identity) WriteRange(ref w, 0, IdentityCount, raw, baseline);
        for (uint m = groups & AllGroups; m != 0; m &= m - 1) {
            int g = BitOperations.TrailingZeroCount(m);
            WriteRange(ref w, _groupStart[g], _groupStart[g + 1], raw, baseline);
        }
    }

    private void WriteRange(ref WireWriter w, int f0, int f1, scoped ReadOnlySpan<long> raw, scoped ReadOnlySpan<long> baseline)
    {
        var plan = _plan.AsSpan();
        ulong acc = 0; int bits = 0;
        for (int f = f0; f < f1; f++) {
            ref readonly var p = ref plan[f];
            // Wire masks the value to its width, so it cannot spill into the next field's bits.
            if (p.Bits > 0) { acc |= (ulong)Wire(in p, raw[f]) << bits; bits += p.Bits; continue; }
            // Byte-coded fields start on a byte boundary. ReadRange drops the rest of the partial
            // byte at the same point.
            if (bits > 0) Flush(ref w, ref acc, ref bits);
            if (!PresentRaw(p, raw)) continue;
            long v = Wire(in p, raw[f]);
            // An absent baseline field counts as zero, matching the zero ToWire leaves for absent
            // fields on the reading side.
            if (p.Delta && !baseline.IsEmpty) {
                w.VarS(DeltaOf(v, EffectiveWire(p, f, baseline)));
                continue;
            }
            switch (p.Coding) {
                // The casts keep the low bytes. Signed values go out in two's complement and
                // regain their sign on reading.
                case FieldCoding.U8 or FieldCoding.I8: w.U8((byte)v); break;
                case FieldCoding.U16 or FieldCoding.I16: w.U16((ushort)v); break;
                case FieldCoding.U32 or FieldCoding.I32: w.U32((uint)v); break;
                case FieldCoding.VarU: w.VarU((uint)v); break;
                default: w.VarS((int)v); break;
            }
        }
        if (bits > 0) Flush(ref w, ref acc, ref bits);
    }

    private static void Flush(ref WireWriter w, ref ulong acc, ref int bits)
    {
        // Writes whole bytes, low first, so 9 bits take 2 bytes. bits can drop below zero here,
        // hence the reset after the loop.
        while (bits > 0) { w.U8((byte)acc); bits -= 8; acc >>= 8; }
        bits = 0; acc = 0;
    }

    // ---- reading --------------------------------------------------------

    /// <summary>Reads the identity (when asked) and the given groups into wire, in wire
    /// form. Fields outside them keep whatever the caller put there; with delta set, a
    /// delta field adds to the value already present.</summary>
    internal void Read(ref WireReader r, scoped Span<long> wire, uint groups, bool identity, bool delta)
    {
        if (identity) ReadRange(ref r, 0, IdentityCount, wire, delta);
        for (uint m = groups & AllGroups; m != 0; m &= m - 1) {
            int g = BitOperations.TrailingZeroCount(m);
            ReadRange(ref r, _groupStart[g], _groupStart[g + 1], wire, delta);
        }
    }

    private void ReadRange(ref WireReader r, int f0, int f1, scoped Span<long> wire, bool delta)
    {
        var plan = _plan.AsSpan();
        ulong acc = 0;
        int bits = 0;
        for (int f = f0; f < f1; f++) {
            ref readonly var p = ref plan[f];
            if (p.Bits > 0) {
                // Takes bytes only as needed, so the leftover bits of a byte serve the next bit
                // field of the run. Bit fields read back unsigned.
                for (; bits < p.Bits; bits += 8) acc |= (ulong)r.U8() << bits;
                wire[f] = (long)acc & ((1L << p.Bits) - 1);
                acc >>= p.Bits; bits -= p.Bits;
                continue;
            }
            bits = 0; acc = 0;  // a byte boundary: switch to bytes
            // The condition field is earlier in this range or in the identity, so it is already in
            // wire. When the identity is not read, the caller's value stands in.
            if (p.Cond >= 0 && (wire[p.Cond] & p.CondMask) == 0) { wire[f] = 0; continue; }
            // A delta adds to the baseline value the caller loaded into wire, then re-normalises.
            wire[f] = delta && p.Delta
                ? Norm(in p, wire[f] + r.VarS())
                : p.Coding switch {
                    FieldCoding.U8 => r.U8(),
                    FieldCoding.I8 => (sbyte)r.U8(),
                    FieldCoding.U16 => r.U16(),
                    FieldCoding.I16 => r.I16(),
                    FieldCoding.U32 => r.U32(),
                    FieldCoding.I32 => (int)r.U32(),
                    FieldCoding.VarU => r.VarU(),
                    _ => r.VarS()
                };
        }
    }

    /// <summary>Bitset of the groups whose fields differ in wire form; false if an
    /// identity field differs.</summary>
    internal bool ChangedGroups(ReadOnlySpan<long> cur, ReadOnlySpan<long> bas, out uint groups)
    {
        var plan = _plan.AsSpan();
        // Raw equality first; only the fields whose two sides differ are compared
        // again through the condition and the step.
        cur = cur[..plan.Length]; bas = bas[..plan.Length];
        // Bit f is set where field f differs raw; 64 fields at most fit a ulong. Each vector
        // compare yields four lane bits, shifted up to f.
        ulong mask = 0;
        int f = 0;
        // Four fields per compare where 256-bit vectors are accelerated.
        if (Vector256.IsHardwareAccelerated)
            for (; f + 4 <= plan.Length; f += 4)
                mask |= (ulong)Vector256.ExtractMostSignificantBits(~Vector256.Equals(
                            Vector256.Create(cur.Slice(f, 4)),
                            Vector256.Create(bas.Slice(f, 4)))) << f;
        for (; f < plan.Length; f++) if (cur[f] != bas[f]) mask |= 1UL << f;
        groups = 0;
        for (; mask != 0; mask &= mask - 1) {
            f = BitOperations.TrailingZeroCount(mask);
            ref readonly var p = ref plan[f];
            // Once a group is marked, no further field of it needs checking. Identity fields are
            // always checked.
            if (p.Group >= 0 && ((int)groups & (1 << p.Group)) != 0) continue;
            bool diff = p.Plain
                ? Norm(in p, cur[f]) != Norm(in p, bas[f])
                : EffectiveWire(p, f, cur) != EffectiveWire(p, f, bas);
            if (!diff) continue;   // different raw values, equal in wire form
            if (p.Group < 0) return false; // the identity changed
            groups |= 1u << p.Group;
        }
        return true;
    }

    /// <summary>
    /// An absent field counts as 0, so a field hidden on both sides never counts as changed.
    /// </summary>
    private long EffectiveWire(in Plan p, int f, ReadOnlySpan<long> raw)
        => PresentRaw(p, raw) ? Wire(in p, raw[f]) : 0;

    /// <summary>
    /// The condition is tested on the condition field's wire form, after its step and mask, as the
    /// reader sees it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool PresentRaw(in Plan p, ReadOnlySpan<long> raw) => p.Cond < 0 || (Wire(_plan[p.Cond], raw[p.Cond]) & p.CondMask) != 0;
}
