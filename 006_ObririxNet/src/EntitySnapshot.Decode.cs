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
}
