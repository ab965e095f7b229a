/*
 * Keeps each character's fishing log, one entry per fish def, addressed by index into
 * FishTable.Defs. The per-character slice (Export/Import) writes only non-empty entries tagged by
 * fish hash, so it tolerates defs being added or reordered. The whole-table Write/Read stores
 * every entry by position, so it depends on the def list matching the one at save time.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The fishing ladders: one per character, keyed by hash.</summary>
internal sealed class FishLogTable : IFishingSection, ICharacterSection
{
    public readonly EntityTable<FishLogRow> Rows = new("skills");
    public const ushort SectionVersion = 1;
    public const int EntryBytes = 16;
    private readonly FishTable _fish;

    public FishLogTable(FishTable fish) => _fish = fish;

    /// <summary>
    /// Creates the character's row on first use, so writing through this ref always lands in a
    /// stored row.
    /// </summary>
    public ref FishLogEntry At(EntityId e, int fish) => ref Rows.Ensure(e).Entries[fish];

    /// <summary>
    /// Characters with no row read the entries of a default row rather than failing.
    /// </summary>
    public FishLogEntries Log(EntityId entity) => Rows.GetOr(entity, default).Entries;

    public ushort SectionId => 18;
    public ushort Version => SectionVersion;
    public ushort OldestVersion => SectionVersion;

    /// <summary>
    /// Needs version 1, a count byte of at most 32, and exactly 1 + count × 16 bytes; three entries
    /// make 49.
    /// </summary>
    public static bool SliceParses(System.ReadOnlySpan<byte> bytes, ushort version)
        => version == SectionVersion && bytes.Length >= 1 && bytes[0] <= 32 && bytes.Length == 1 + bytes[0] * EntryBytes;

    public bool Export(EntityId e, SimWriter w)
    {
        if (!Rows.TryGet(e, out var row)) return false;
        var defs = _fish.Defs;
        var used = 0;
        for (var i = 0; i < defs.Length; i++) if (!row.Entries[i].Empty) used++;
        if (used == 0) return false;
        w.WriteByte((byte)used);
        for (var i = 0; i < defs.Length; i++)
        {
            var entry = row.Entries[i];
            if (entry.Empty) continue;
            w.WriteUInt32(defs[i].Hash);
            WriteEntry(w, in entry);
        }
        return true;
    }

    public void Import(EntityId e, ushort version, System.ReadOnlySpan<byte> bytes)
    {
        // Resets the log first, so a slice that fails SliceParses leaves an empty log rather than
        // the old one.
        Rows.Set(e, new FishLogRow());
        if (!SliceParses(bytes, version)) return;
        var r = new SimReader(bytes);
        var n = r.ReadByte();
        for (var i = 0; i < n; i++)
        {
            var hash = r.ReadUInt32();
            var entry = ReadEntry(ref r);
            var fish = _fish.IndexOf(hash);
            if (fish >= 0) At(e, fish) = entry;
        }
    }

    private static void WriteEntry(SimWriter w, in FishLogEntry x)
    {
        w.WriteInt32(x.Count);
        w.WriteUInt16((ushort)x.BestCm);
        w.WriteInt32(x.Perfects);
        w.WriteBool(x.Seen);
        w.WriteByte((byte)x.Pity);
    }

    private static FishLogEntry ReadEntry(ref SimReader r)
        => new(IntMath.Max(0, r.ReadInt32()), IntMath.Min(r.ReadUInt16(), 250), IntMath.Max(0, r.ReadInt32()), r.ReadBool(), IntMath.Min(r.ReadByte(), byte.MaxValue));

    public void Write(SimWriter w)
    {
        var defs = _fish.Defs;
        Rows.Write(w, (w, in row) =>
        {
            for (var i = 0; i < defs.Length; i++) WriteEntry(w, in row.Entries[i]);
        });
    }

    public void Read(ref SimReader r, int version)
    {
        var count = _fish.Defs.Length;
        Rows.Read(ref r, version, version, version, (ref r, _) =>
        {
            var row = new FishLogRow();
            for (var i = 0; i < count; i++) row.Entries[i] = ReadEntry(ref r);
            return row;
        });
    }
}
