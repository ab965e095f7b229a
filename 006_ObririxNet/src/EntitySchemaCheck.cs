using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Obririx.Net;


/// <summary>
/// Checks a schema's hand-written codec against the bytes the field layout
/// produces for the same entity.
/// </summary>
public static partial class EntitySchemaCheck
{
    /// <summary>
    /// Null means the hand code agrees. Otherwise the message describes the first of size, written
    /// length or bytes that differs.
    /// </summary>
    private static string? Compare(string what, int size, int sizeHand, ReadOnlySpan<byte> want, ReadOnlySpan<byte> got)
    {
        if (sizeHand != size) return what + " size: fields " + size + ", hand code " + sizeHand;
        if (got.Length != sizeHand) return what + ": hand code wrote " + got.Length + " bytes, sized " + sizeHand;
        return got.SequenceEqual(want) ? null
            : what + " bytes: fields " + Convert.ToHexString(want) + ", hand code " + Convert.ToHexString(got);
    }

    /// Upper bound of one entry's bytes: at most five per field plus eight more.
    private static int MaxEntryBytes(EntityLayout l) => 5 * l.FieldCount + 8;

    /// <summary>
    /// Throws when a hand-coded schema disagrees with its fields on a sample spawn, or on a sample
    /// update where every field changed: in the groups, the sizes or the bytes. A schema that is
    /// not hand-coded has nothing to check.
    /// </summary>
    public static void Verify<T, TSchema>() where T : unmanaged where TSchema : IEntitySchema<T>
    {
        if (!TSchema.HandCoded) return;
        var l = EntityLayout.Of<T, TSchema>();
        Span<long> was = stackalloc long[l.FieldCount], now = stackalloc long[l.FieldCount];
        for (int f = 0; f < l.FieldCount; f++)
        {
            // The update keeps the identity; every other field goes from a small value to all ones,
            // which also sets every condition's bits.
            was[f] = f + 1 & Width(l.Fields[f]);
            now[f] = f < l.IdentityCount ? was[f] : Width(l.Fields[f]);
        }
        T before = default, after = default;
        TSchema.Set(ref before, was);
        TSchema.Set(ref after, now);
        TSchema.Get(in before, was);
        TSchema.Get(in after, now);

        Span<byte> want = stackalloc byte[MaxEntryBytes(l)], got = stackalloc byte[MaxEntryBytes(l)];
        var fields = new WireWriter(want);
        var hand = new WireWriter(got);
        l.Write(ref fields, now, default, l.AllGroups, true);
        TSchema.WriteSpawn(ref hand, in after);
        string? problem = Compare("spawn", l.Size(now, default, l.AllGroups, true), TSchema.SpawnSize(in after), fields.Written, hand.Written);
        if (problem == null)
        {
            bool same = l.ChangedGroups(now, was, out uint groups);
            bool handSame = TSchema.Changed(in before, in after, out uint handGroups);
            if (!same || !handSame || handGroups != groups)
                problem = "changed groups: fields " + groups + ", hand code " + handGroups;
            else
            {
                fields = new WireWriter(want);
                hand = new WireWriter(got);
                l.Write(ref fields, now, was, groups, false);
                TSchema.WriteUpdate(ref hand, in before, in after, groups);
                problem = Compare("update", l.Size(now, was, groups, false), TSchema.UpdateSize(in before, in after, groups), fields.Written, hand.Written);
            }
        }
        if (problem != null) throw new InvalidOperationException(typeof(TSchema).Name + ": " + problem);
    }

    /// <summary>All ones in a field's wire width; 32 bits for the var codings.</summary>
    private static long Width(EntityField f) => f.Coding switch
    {
        FieldCoding.U8 or FieldCoding.I8 => 0xFF,
        FieldCoding.U16 or FieldCoding.I16 => 0xFFFF,
        FieldCoding.Bits => (1L << f.BitCount) - 1,
        _ => 0xFFFF_FFFF,
    };
}
