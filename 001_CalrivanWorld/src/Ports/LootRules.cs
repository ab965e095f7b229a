/*
 * Holds the looting constants and the loot table definition. LootRules gives reach distances in
 * millimetres, durations in ticks, roll and entry limits, and a per-mille curve chosen by credit
 * count. LootTableDef is built from JSON by Parse, which reads the entries, the fields and the
 * chest flag and then calls Validate. Validate checks the table against the LootRules limits.
 * WriteCanonical emits the table's fields in a fixed order.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Looting limits and reaches: piles, roll tables and chests.
/// </summary>
public static class LootRules
{
    /// <summary>
    /// Normalisation per mille by how many have been credited, counted from
    /// one; the last value holds for every count past the end.
    /// </summary>
    public static System.ReadOnlySpan<int> NormalisePerMille => new[] { 1000, 600, 450, 375 };

    /// <summary>
    /// Clamps the count into the table: 0 or less uses index 0 (1000), 2 uses index 1 (600), and 9
    /// uses the last index (375).
    /// </summary>
    public static int NormaliseFor(int credited) =>
        NormalisePerMille[credited < 1 ? 0 : credited > NormalisePerMille.Length ? NormalisePerMille.Length - 1 : credited - 1];

    public const int CreditPerMille = 50;
    public const int PickUpReachMm = 3000;
    public const long PileTicks = 15_000;
    public const int MaxRolls = 8;
    public const int MaxEntries = 32;

    //: chests. The open world has no place key.
    public const uint OpenWorld = 0;
    public const int ChestReachMm = 3000;
    public const int ChestCloseMm = 6000;
    public const long ChestOpenTicks = 3000;

    public const uint ChestDrawBase = 0x80000000u;
}

/// <summary>One roll line of a loot table.</summary>
public readonly record struct LootEntry(uint Item, string ItemId, int WeightPerMille, int MinQty, int MaxQty);

/// <summary>
/// A drop table: the monster it belongs to, Rolls rolls, each weighted and
/// possibly empty. Chest tables carry a Place; the open world's have no key.
/// `loot_table` in the content; written canonically.
/// </summary>
public sealed record LootTableDef(
    string Id,
    string Monster,
    string Place,
    int Rolls,
    System.Collections.Generic.IReadOnlyList<LootEntry> Entries) : IDef
{
    public bool Chest { get; init; }

    public const string TypeName = "loot_table";

    public uint Hash { get; } = ContentId.Hash(Id);
    public uint MonsterHash { get; } = ContentId.Hash(Monster);
    /// <summary>
    /// A table with no place hashes to 0, the same value as LootRules.OpenWorld.
    /// </summary>
    public uint PlaceHash { get; } = Place is null ? 0 : ContentId.Hash(Place);

    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Monster);
        // A null place is written as an empty string.
        w.WriteString(Place ?? "");
        w.WriteInt32(Rolls);
        // The entry count is written before the entries.
        w.WriteInt32(Entries.Count);
        foreach (var e in Entries)
        {
            w.WriteString(e.ItemId);
            w.WriteInt32(e.WeightPerMille);
            w.WriteInt32(e.MinQty);
            w.WriteInt32(e.MaxQty);
        }
        // The chest byte is written only for chest tables, so a non-chest table gets no trailing
        // byte at all.
        if (Chest) w.WriteByte(1);
    }

    public static LootTableDef Parse(System.Text.Json.JsonElement e)
    {
        DefJson.Only(e, ["id", "monster", "place", "rolls", "entries", "chest"]);
        var id = DefJson.Str(e, "id");
        var entries = new System.Collections.Generic.List<LootEntry>();
        // A missing or non-array entries value throws before any entry is read.
        if (!e.TryGetProperty("entries", out var es) || es.ValueKind is not System.Text.Json.JsonValueKind.Array)
            throw new System.FormatException($"loot table {id}: entries must be an array");
        foreach (var x in es.EnumerateArray())
        {
            DefJson.Only(x, ["item", "weight_per_mille", "min_qty", "max_qty"]);
            var item = DefJson.Str(x, "item");
            // Each entry keeps both the item string and its hash; Validate checks the string form.
            entries.Add(new LootEntry(ContentId.Hash(item), item,
                DefJson.Int(x, "weight_per_mille"), DefJson.Int(x, "min_qty"), DefJson.Int(x, "max_qty")));
        }
        // Place is read only when its key exists and stays null otherwise. Chest is false when its
        // key is absent, and GetBoolean throws if the value is not a JSON boolean.
        var t = new LootTableDef(id,
            DefJson.Str(e, "monster"),
            e.TryGetProperty("place", out var p) ? DefJson.Str(e, "place") : null,
            DefJson.Int(e, "rolls"),
            entries) { Chest = e.TryGetProperty("chest", out var c) && c.GetBoolean() };
        // Parse validates before returning, so a table that breaks a limit never leaves Parse.
        t.Validate();
        return t;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new System.FormatException($"loot table id '{Id}' is not <pack>:<name>");
        if (!ContentId.IsValid(Monster))
            throw new System.FormatException($"loot table {Id}: monster '{Monster}' is not <pack>:<name>");
        if (Place is not null && !ContentId.IsValid(Place))
            throw new System.FormatException($"loot table {Id}: place '{Place}' is not <pack>:<name>");
        // Rolls must be from 1 to MaxRolls (8).
        if (Rolls is < 1 or > LootRules.MaxRolls)
            throw new System.FormatException($"loot table {Id}: rolls must be 1 to {LootRules.MaxRolls}");
        if (Entries.Count is < 1 or > LootRules.MaxEntries)
            throw new System.FormatException($"loot table {Id}: 1 to {LootRules.MaxEntries} entries");
        // Weights are summed across all entries and checked once after the loop; for example,
        // three entries of 400 sum to 1200 and are rejected.
        int weights = 0;
        foreach (var e in Entries)
        {
            if (!ContentId.IsValid(e.ItemId))
                throw new System.FormatException($"loot table {Id}: item '{e.ItemId}' is not <pack>:<name>");
            if (e.WeightPerMille < 1)
                throw new System.FormatException($"loot table {Id}: {e.ItemId} needs a positive weight");
            // Quantities must satisfy 1 <= min <= max <= 50, so min 3 with max 2 fails.
            if (e.MinQty < 1 || e.MaxQty < e.MinQty || e.MaxQty > 50)
                throw new System.FormatException($"loot table {Id}: {e.ItemId} quantity must be 1 <= min <= max <= 50");
            weights += e.WeightPerMille;
        }
        if (weights > 1000)
            throw new System.FormatException($"loot table {Id}: weights sum to {weights}, over 1000 per mille");
        // This check comes last, after the entry checks, so a chest table without a place reaches
        // it only if every entry is valid.
        if (Chest && Place is null)
            throw new System.FormatException($"loot table {Id}: a chest table needs a place (boss chests are in dungeons)");
    }
}
