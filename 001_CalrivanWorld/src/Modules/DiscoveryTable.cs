using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

// The map's memory: per character, one bit per place, marks are never removed, and the
// bits are save format 1.
internal sealed class DiscoveryTable : IDiscoveryView, IDiscoverySection, ICharacterSection
{
    public const int SaveVersion = 1;
    public const ushort SectionVersion = 1;
    public const int SectionBytes = 32;
    /// <summary>
    /// 4 words of 64 bits give 256 places, or 32 bytes, which matches SectionBytes.
    /// </summary>
    const int W = 4;

    public PlaceDef[] Defs = System.Array.Empty<PlaceDef>();
    public uint Zone;
    public int[] Live = System.Array.Empty<int>(); // Defs indices of the current zone

    public readonly EntityTable<DiscoveryRow> Rows = new("discovery");
    public readonly List<SimEvent> Journal = new();

    public IReadOnlyList<PlaceDef> Places => Defs;

    public int LiveIndexOf(uint hash)
    {
        // Returns an index into Defs, not a position in Live; -1 when the place is not in the
        // current zone.
        foreach (int i in Live) if (Defs[i].Hash == hash) return i;
        return -1;
    }

    public void SetDefs(DefDb defs)
    {
        var all = defs.All<PlaceDef>("discovery");
        Defs = new PlaceDef[all.Count];
        for (int i = 0; i < all.Count; i++) Defs[i] = all[i];
        // Array.Sort is not stable, so places that share a Bit end up in no fixed order.
        Array.Sort(Defs, static (a, b) => a.Bit.CompareTo(b.Bit)); // bit order
    }

    // The places of the zone; zone 0 has none.
    public void SetZone(uint zone)
    {
        Zone = zone;
        var live = new List<int>();
        for (int i = 0; i < Defs.Length; i++) if (zone != 0 && Defs[i].ZoneHash == zone) live.Add(i);
        Live = live.ToArray();
    }

    public bool Has(EntityId entity, int bit) =>
        (uint)bit < 256 && Rows.TryGet(entity, out var r) &&
        ((long)r[bit >> 6] & (1L << (bit & 63))) != 0;

    public bool Set(EntityId e, int bit)
    {
        ref var r = ref Rows.Ensure(e);
        ref ulong word = ref r[bit >> 6];
        ulong mask = 1UL << (bit & 63);
        // Returns true only on the first mark, so callers can treat a true result as a new
        // discovery.
        if ((word & mask) != 0) return false; // revisit is not news; marks never removed
        word |= mask;
        return true;
    }

    // --- ISection (version 1 — one i64 per word) -------------------------------
    public ushort SectionId => 14;
    public ushort Version => SaveVersion;
    public ushort OldestVersion => SaveVersion;

    public bool Export(EntityId e, SimWriter w)
    {
        if (!Rows.TryGet(e, out var r)) return false;
        WriteRow(w, in r);
        return true;
    }

    public void Import(EntityId e, ushort version, ReadOnlySpan<byte> bytes)
    {
        ref var r = ref Rows.Ensure(e);
        // The row is reset first, so a save with the wrong version or size loads as empty rather
        // than keeping the marks from before.
        r = default;
        if (version != SaveVersion || bytes.Length != SectionBytes) return; // the only version
        var rd = new SimReader(bytes);
        r = ReadRow(ref rd, version);
    }

    static void WriteRow(SimWriter w, in DiscoveryRow row)
    {
        // The long round trip keeps all 64 bits exactly.
        for (int i = 0; i < W; i++) w.WriteInt64((long)row[i]);
    }

    static DiscoveryRow ReadRow(ref SimReader r, int version)
    {
        _ = version;
        var row = new DiscoveryRow();
        for (int i = 0; i < W; i++) row[i] = (ulong)r.ReadInt64();
        return row;
    }

    // --- Save: the zone, then the table ----------------------------------------
    // The defs are not saved.
    public void Write(SimWriter w)
    {
        // Read must consume the same order: the zone, then the rows.
        w.WriteUInt32(Zone);
        Rows.Write(w, WriteRow);
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("discovery", version, SaveVersion, SaveVersion);
        // Journal entries from before the load are dropped.
        Journal.Clear();
        SetZone(r.ReadUInt32()); // recompute the prefilter before anything reads the rows
        Rows.Read(ref r, version, SaveVersion, SaveVersion, ReadRow);
    }
}
