using System;
using System.Buffers.Binary;

namespace Obririx.Net;

/// <summary>The client half: decodes the snapshot sections a builder wrote.</summary>
public static partial class EntitySnapshotDecoder<T,TSchema> where T: unmanaged where TSchema: IEntitySchema<T>
{
    /// <summary>
    /// The same cached layout instance a builder for this T and TSchema uses.
    /// </summary>
    private static readonly EntityLayout L = EntityLayout.Of<T, TSchema>();

    /// <summary>
    /// Decodes a whole snapshot section against the baseline: the resulting entities
    /// land in <paramref name="known"/>, the removed ids in
    /// <paramref name="removedScratch"/>. Returns the entity count.
    /// </summary>
    /// <param name="section">The whole section.</param>
    /// <param name="baseline">The versions the client holds.</param>
    /// <param name="known">Room for the result set.</param>
    /// <param name="removedScratch">Room for the removed ids.</param>
    /// <returns>how many entities result.</returns>
    /// <exception cref="FormatException">bytes are left over after the snapshot.</exception>
    public static int Decode(ReadOnlySpan<byte> section, ReadOnlySpan<T> baseline,
        Span<T> known, Span<uint> removedScratch)
    {
        // The overload reports how far it read. This form also requires the whole section to be
        // consumed, so a section followed by other data is rejected.
        int count = Decode(section, baseline, known, removedScratch, out var consumed);
        if (consumed != section.Length) throw new FormatException("trailing bytes in snapshot");
        return count;
    }

    /// <summary>
    /// Decodes the section at the front of <paramref name="section"/>: the removed ids (a VarU
    /// count, then ascending ids gap-coded as VarU), the entry count in
    /// <see cref="EntitySnapshotBuilder{T, TSchema}.UpdateCountBytes"/> bytes, then the entries in
    /// ascending id order, each a VarU id, the group mask and its payload. The result is the
    /// baseline less the removed, with every entry applied, in ascending id order: a written entity
    /// has age 0, a carried one is a snapshot older. <paramref name="consumed"/> is where the
    /// section ended.
    /// </summary>
    /// <exception cref="FormatException">the section is malformed or does not fit
    /// <paramref name="known"/>.</exception>
    public static int Decode(ReadOnlySpan<byte> section, ReadOnlySpan<T> baseline,
        Span<T> known, Span<uint> removedScratch, out int consumed)
    {
        var r = new WireReader(section);
        uint removed = r.VarU();
        if (removed > (uint)baseline.Length || removed > (uint)removedScratch.Length) throw new FormatException("more removals than the baseline holds");
        uint id = 0;
        for (int i = 0; i < removed; i++)
        {
            uint gap = r.VarU();
            // Strictly ascending: only the first id may repeat the starting 0.
            if (i > 0 && gap == 0 || id + gap < id) throw new FormatException("removed ids out of order");
            removedScratch[i] = id += gap;
        }
        var countBytes = r.Bytes(EntitySnapshotBuilder<T, TSchema>.UpdateCountBytes);
        int entries = countBytes[0] | countBytes[1] << 8 | countBytes[2] << 16;

        Span<long> values = stackalloc long[L.FieldCount];
        int n = 0, b = 0, ri = 0;
        long last = -1;
        for (int e = 0; e <= entries; e++)
        {
            // The last pass only carries what the baseline has past the final entry.
            long next = e < entries ? r.VarU() : long.MaxValue;
            if (next <= last) throw new FormatException("entries out of order");
            for (; b < baseline.Length && TSchema.IdOf(in baseline[b]) < next; b++)
                if (!Removed(TSchema.IdOf(in baseline[b]), removedScratch[..(int)removed], ref ri))
                    Put(known, ref n, Aged(baseline[b]));
            if (e == entries) break;
            uint mask = 0;
            for (int i = 0; i < L.MaskBytes; i++) mask |= (uint)r.U8() << (8 * i);
            bool inBaseline = b < baseline.Length && TSchema.IdOf(in baseline[b]) == next;
            bool held = inBaseline && !Removed((uint)next, removedScratch[..(int)removed], ref ri);
            if (!held && (mask & L.SpawnBit) == 0) throw new FormatException("update of an entity the baseline lacks");
            Put(known, ref n, ReadEntry(ref r, (uint)next, mask, held ? baseline[b] : default, values));
            if (inBaseline) b++;
            last = next;
        }
        if (ri != removed) throw new FormatException("removed id the baseline lacks");
        consumed = r.Position;
        return n;
    }

    /// <summary>
    /// One entry's payload over its base: a spawn reads the identity and every group into a blank
    /// entity, an update reads the masked groups over the base.
    /// </summary>
    internal static T ReadEntry(ref WireReader r, uint id, uint mask, in T based, scoped Span<long> values)
    {
        bool spawn = (mask & L.SpawnBit) != 0;
        T entity = spawn ? default : based;
        values.Clear();
        if (!spawn) { TSchema.Get(in based, values); L.ToWire(values); }
        L.Read(ref r, values, spawn ? L.AllGroups : mask, spawn, !spawn);
        L.FromWire(values);
        TSchema.Set(ref entity, values);
        TSchema.SetId(ref entity, id);
        TSchema.SetAge(ref entity, 0);
        return entity;
    }

    /// <summary>A carried entity ages by one snapshot, stopping at 255.</summary>
    internal static T Aged(T entity)
    {
        byte age = TSchema.AgeOf(in entity);
        if (age < byte.MaxValue) TSchema.SetAge(ref entity, (byte)(age + 1));
        return entity;
    }

    /// <summary>Whether <paramref name="id"/> is the next removed id; the cursor moves past it.</summary>
    private static bool Removed(uint id, ReadOnlySpan<uint> removed, ref int at)
    {
        if (at < removed.Length && removed[at] < id) throw new FormatException("removed id the baseline lacks");
        if (at >= removed.Length || removed[at] != id) return false;
        at++;
        return true;
    }

    private static void Put(Span<T> known, ref int n, in T entity)
    {
        if (n >= known.Length) throw new FormatException("snapshot larger than the room given");
        known[n++] = entity;
    }
}
