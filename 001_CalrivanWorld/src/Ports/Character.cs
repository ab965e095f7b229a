using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Calrivan.World.Ports;

/// <summary>One section's own version and its whole bytes (spec society/20). The bytes ride opaque:
/// the family's versioned, bounds-checked envelope, the section's own.</summary>
public readonly record struct CharacterSlice(ushort Id, ushort Version, byte[] Bytes);

/// <summary>One registered section's own version number and the span its records carry (spec
/// society/20's section table). The floor is the oldest version a record may still be at, the
/// live one the newest.</summary>
public readonly record struct CharacterSectionVersion(ushort Id, ushort Oldest, ushort Current);

/// <summary>
/// The character record: the durable person saved and loaded by id. This codec is the
/// artifact's only reader and writer: a fixed header, then its sections in ascending id order,
/// each its own id, its own version and its own length. Every length is range checked against
/// the tail actually present; no cursor is trusted.
/// </summary>
public static class CharacterRecord
{
    /// <summary>
    /// The record's first four bytes; any other value is rejected as character.bad-record.
    /// </summary>
    public const uint Magic = 0x52434748;

    /// <summary>The record's own format generation; the layout above never changes in place.</summary>
    public const ushort Version = 1;

    /// <summary>Every in-bounds hero state is orders of magnitude under this; the ceiling is a decode guard.</summary>
    public const int MaxBytes = 65536;

    /// <summary>
    /// Layout: magic u32, version u16, character id i64, saved tick i64, section count u16 (24
    /// bytes), then per section: id u16, version u16, length u32 and the bytes (8 bytes plus the
    /// payload).
    /// </summary>
    public static byte[] Write(long characterId, long savedTick, IReadOnlyList<CharacterSlice> sections)
    {
        var w = new Obririx.Sim.Kernel.SimWriter(256);
        w.WriteUInt32(Magic);
        w.WriteUInt16(Version);
        w.WriteInt64(characterId);
        w.WriteInt64(savedTick);
        w.WriteUInt16((ushort)sections.Count);
        // previous starts at 0, so section id 0 is refused; ids must run 1 upward, strictly
        // increasing. Read applies the same rule.
        var previous = 0;
        for (var i = 0; i < sections.Count; i++)
        {
            var s = sections[i];
            if (s.Id <= previous) throw new ArgumentException("sections must be in ascending id order without repeats", nameof(sections));
            previous = s.Id;
            w.WriteUInt16(s.Id);
            w.WriteUInt16(s.Version);
            w.WriteUInt32((uint)s.Bytes.Length);
            w.WriteRaw(s.Bytes);
        }
        return w.ToArray();
    }

    /// <summary>Decodes one record; null when it was read clean, an error code when it was not.
    /// <paramref name="sections"/> is cleared first and filled in ascending id order as sections
    /// are read; a section the reader does not register, or one taken below its floor or ahead
    /// of its version, is a version error.</summary>
    public static string? Read(ReadOnlySpan<byte> record, IReadOnlyList<CharacterSectionVersion> known,
        out long characterId, out long savedTick, List<CharacterSlice> sections)
    {
        characterId = 0;
        savedTick = 0;
        sections.Clear();
        // The size cap is checked before any field is parsed.
        if (record.Length > MaxBytes) return "character.bad-record";
        var at = 0;
        if (!U32(record, ref at, out var magic) || magic != Magic) return "character.bad-record";
        if (!U16(record, ref at, out var version)) return "character.bad-record";
        // Any version other than the exact current one gets its own code,
        // character.record-version, instead of bad-record.
        if (version != Version) return "character.record-version";
        // On any error return, characterId, savedTick and sections may already hold what was read
        // before the failure.
        if (!I64(record, ref at, out characterId) || !I64(record, ref at, out savedTick)) return "character.bad-record";
        if (!U16(record, ref at, out var count)) return "character.bad-record";

        var previous = 0;
        for (var i = 0; i < count; i++)
        {
            if (!U16(record, ref at, out var id) || !U16(record, ref at, out var sectionVersion) || !U32(record, ref at, out var length)) return "character.bad-record";
            // length is compared as uint against the bytes left, so the int casts that follow
            // cannot exceed record.Length.
            if (id <= previous || length > (uint)(record.Length - at)) return "character.bad-record";
            previous = id;
            // Structure is checked first: a truncated section is bad-record even when its id is
            // unknown. An unknown id, or a version outside Oldest to Current, is record-version.
            if (!Known(known, id, sectionVersion)) return "character.record-version";
            // ToArray copies the bytes, so the slice does not refer to the caller's span.
            sections.Add(new CharacterSlice(id, sectionVersion, record.Slice(at, (int)length).ToArray()));
            at += (int)length;
        }
        // Bytes left after the last section reject the record.
        return at == record.Length ? null : "character.bad-record";
    }

    /// <summary>
    /// The first entry with a matching id decides; later entries with the same id are never read.
    /// </summary>
    static bool Known(IReadOnlyList<CharacterSectionVersion> known, ushort id, ushort version)
    {
        for (var i = 0; i < known.Count; i++)
        {
            if (known[i].Id == id) return version >= known[i].Oldest && version <= known[i].Current;
        }
        return false;
    }

    static bool U16(ReadOnlySpan<byte> s, ref int p, out ushort v)
    {
        v = 0;
        // Written as a subtraction so p + 2 is never computed past the end.
        if (s.Length - p < 2) return false;
        // Little-endian: bytes 0x34, 0x12 give 0x1234.
        v = (ushort)(s[p] | (s[p + 1] << 8));
        p += 2;
        return true;
    }

    static bool U32(ReadOnlySpan<byte> s, ref int p, out uint v)
    {
        v = 0;
        if (s.Length - p < 4) return false;
        v = s[p] | ((uint)s[p + 1] << 8) | ((uint)s[p + 2] << 16) | ((uint)s[p + 3] << 24);
        p += 4;
        return true;
    }

    static bool I64(ReadOnlySpan<byte> s, ref int p, out long v)
    {
        v = 0;
        if (!U32(s, ref p, out var lo) || !U32(s, ref p, out var hi)) return false;
        // lo zero-extends as a uint. For example, hi 1 and lo 2 give 0x1_0000_0002.
        v = (long)(((ulong)hi << 32) | lo);
        return true;
    }
}
