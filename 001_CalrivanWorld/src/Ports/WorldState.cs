using System;
using System.Collections.Generic;
using System.Globalization;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One section of the world's state blob (document 11 §11.3): an id the consuming
/// subsystem owns, that subsystem's own format version, and the bytes it wrote as its own
/// canonical fields.</summary>
public readonly record struct WorldSlice(ushort Id, ushort Version, byte[] Bytes);

/// <summary>
/// One gameplay save's world state, as a sectioned envelope (document 11
/// §11.3): a magic, one wrapper <see cref="Version"/>, the saved tick, and the sections.
///
/// <para>Sections are kept in strictly ascending id order without repeats. The reader checks
/// the envelope only; each consumer parses its own section's contents.</para>
/// </summary>
public static class WorldState
{
    /// <summary>`HGWS`, little-endian (G009).</summary>
    public const uint Magic = 0x53574748;
    /// <summary>This release's wrapper version (docs §24.5).</summary>
    public const ushort Version = 1;

    /// <summary>Checked before the length field is believed (G074).</summary>
    public const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>Assemble a state blob. <paramref name="sections"/> must be in strictly
    /// ascending id order; an empty list is the state before any subsystem has a section,
    /// not an error.</summary>
    public static byte[] Write(long savedTick, IReadOnlyList<WorldSlice> sections)
    {
        // The header is 16 bytes: 4 magic, 2 version, 8 tick and 2 count. Each section adds 8: 2
        // id, 2 version and 4 length.
        var total = 16;
        foreach (var s in sections) total += 8 + s.Bytes.Length;
        var w = new SimWriter(total);
        w.WriteUInt32(Magic);
        w.WriteUInt16(Version);
        w.WriteInt64(savedTick);
        w.WriteUInt16((ushort)sections.Count);
        // Starting at 0 rejects id 0, so ids run from 1 and at most 65 535 sections can pass.
        var previous = 0;
        for (var i = 0; i < sections.Count; i++)
        {
            var s = sections[i];
            // This throws partway through the write, so no blob is returned for a bad list.
            if (s.Id <= previous) throw new ArgumentException("sections must be in ascending id order without repeats", nameof(sections));
            previous = s.Id;
            w.WriteUInt16(s.Id);
            w.WriteUInt16(s.Version);
            w.WriteUInt32((uint)s.Bytes.Length);
            w.WriteRaw(s.Bytes);
        }
        return w.ToArray();
    }

    /// <summary>Read <paramref name="blob"/> whole: <c>null</c> with
    /// <paramref name="sections"/> holding every section it declared, as bytes but not
    /// parsed (a consumer knows its own section's contents), or a diagnostic. Never
    /// reads past the end of <paramref name="blob"/>, never allocates from an unvalidated
    /// count (G074, G015).</summary>
    public static string? Read(ReadOnlySpan<byte> blob, out long savedTick, List<WorldSlice> sections)
    {
        // The outputs are reset first, so every early return leaves a known tick and list.
        savedTick = 0;
        sections.Clear();
        // The size cap is checked before any field is read.
        if (blob.Length > MaxBytes)
            return string.Create(CultureInfo.InvariantCulture, $"world state: larger than {MaxBytes} bytes");
        try
        {
            var r = new SimReader(blob);
            if (r.ReadUInt32() != Magic) return "world state: bad magic";
            var wrapper = r.ReadUInt16();
            if (wrapper != Version)
                return string.Create(CultureInfo.InvariantCulture, $"world state: blob version {wrapper}, this build reads {Version}");
            savedTick = r.ReadInt64();
            var count = r.ReadUInt16();
            var previous = 0;
            for (var i = 0; i < count; i++)
            {
                var id = r.ReadUInt16();
                var sectionVersion = r.ReadUInt16();
                var length = r.ReadUInt32();
                // This is the writer's rule: strictly ascending ids, with 0 and repeats refused.
                if (id <= previous) return "world state: sections out of order";
                // The length is bounded by the bytes left before it is cast to int and read, so a
                // large declared length cannot overrun the blob.
                if (length > r.Remaining) return "world state: a section runs past the end";
                previous = id;
                sections.Add(new WorldSlice(id, sectionVersion, r.ReadRaw((int)length).ToArray()));
            }
            // A blob with bytes after its last declared section is rejected.
            return r.End ? null : "world state: trailing bytes";
        }
        catch (SimFormatException e)
        {
            // A truncated read returns with the list emptied.
            sections.Clear();
            return "world state: " + e.Message;
        }
    }
}
