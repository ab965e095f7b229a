/*
 * Defines the fishing content records: treasure tables and leaderboard spots, each parsed from a
 * JSON element, checked, and written field by field through a SimWriter, plus two small value
 * structs for a per-species log and a single find. Each Parse passes its allowed keys to
 * DefJson.Only, reads fields through DefJson, builds the record, and then runs its checks before
 * returning it. WriteCanonical writes fields in a fixed order, so reordering the writes changes
 * the serialized bytes.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;

namespace Calrivan.World.Ports;

/// One treasure entry: an item with a count, or coins, and its draw weight.
public sealed record FishTreasure(string Item, int Count, int Coins, int Weight)
{
    /// <summary>
    /// A coin-only entry has an empty Item, so it skips hashing and gets 0, the same value FishFind
    /// uses for no item.
    /// </summary>
    public uint ItemHash { get; } = Item.Length == 0 ? 0 : ContentId.Hash(Item);
}

/// A treasure table (`fish_treasure:<pack>:<name>`): the waters it applies
/// to, a chance per mille, and its entries in weight order.
public sealed record FishTreasureDef(
    string Id,
    IReadOnlyList<string> Waters,
    int ChancePerMille,
    IReadOnlyList<FishTreasure> Entries) : Obririx.Sim.Kernel.IDef
{
    public const string TypeName = "fish_treasure";
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>
    /// This is a linear scan with ordinal string equality, which is cheap because Validate allows
    /// at most 4 waters.
    /// </summary>
    public bool In(string water)
    {
        foreach (var w in Waters) if (w == water) return true;
        return false;
    }

    public void WriteCanonical(Obririx.Sim.Kernel.SimWriter w)
    {
        w.WriteString(Id);
        // Each list is preceded by its count so a reader knows where it ends, and the waters keep
        // the order they had in the JSON array.
        w.WriteInt32(Waters.Count); foreach (var lake in Waters) w.WriteString(lake);
        w.WriteInt32(ChancePerMille);
        w.WriteInt32(Entries.Count);
        // Entries are written in stored order, which is the JSON array order kept by Parse.
        foreach (var e in Entries) { w.WriteString(e.Item); w.WriteInt32(e.Count); w.WriteInt32(e.Coins); w.WriteInt32(e.Weight); }
    }

    public static FishTreasureDef Parse(System.Text.Json.JsonElement e)
    {
        Obririx.Sim.Kernel.DefJson.Only(e, "id", "waters", "chance_per_mille", "entries");
        var id = Obririx.Sim.Kernel.DefJson.Str(e, "id");
        // The id is read first so that this error, and every later one, can name the table.
        if (!e.TryGetProperty("entries", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            throw new System.FormatException($"fish treasure {id}: entries must be an array");
        var entries = new System.Collections.Generic.List<FishTreasure>();
        foreach (var row in arr.EnumerateArray())
        {
            // An entry may omit item, count or coins, which default to empty, 1 and 0, but weight
            // has no default.
            Obririx.Sim.Kernel.DefJson.Only(row, "item", "count", "coins", "weight");
            entries.Add(new FishTreasure(
                Obririx.Sim.Kernel.DefJson.Str(row, "item", ""),
                Obririx.Sim.Kernel.DefJson.Int(row, "count", 1),
                Obririx.Sim.Kernel.DefJson.Int(row, "coins", 0),
                Obririx.Sim.Kernel.DefJson.Int(row, "weight")));
        }
        var d = new FishTreasureDef(
            id,
            Obririx.Sim.Kernel.DefJson.Strs(e, "waters"),
            Obririx.Sim.Kernel.DefJson.Int(e, "chance_per_mille"),
            entries);
        // Validation runs on the finished record, so a table that breaks a rule never leaves
        // Parse.
        d.Validate();
        return d;
    }

    private void Validate()
    {
        if (!ContentId.IsValid(Id))
            throw new System.FormatException($"fish treasure id '{Id}' is not <pack>:<name>");
        if (Waters.Count is < 1 or > 4)
            throw new System.FormatException($"fish treasure {Id}: 1 to 4 waters");
        if (ChancePerMille is < 1 or > 1000)
            throw new System.FormatException($"fish treasure {Id}: chance_per_mille is 1 to 1000");
        if (Entries.Count is < 1 or > 16)
            throw new System.FormatException($"fish treasure {Id}: 1 to 16 entries");
        foreach (var e in Entries)
        {
            bool hasItem = e.Item.Length > 0;
            // This requires exactly one of the two. An item with 5 coins makes both sides true and
            // throws, and an empty item with 0 coins makes both false and also throws.
            if (hasItem == (e.Coins > 0))
                throw new System.FormatException($"fish treasure {Id}: each entry is an item or coins");
            // Count is only checked for item entries, so a coin entry keeps its count of 1 without
            // any check.
            if (hasItem && (!ContentId.IsValid(e.Item) || e.Count is < 1 or > 99))
                throw new System.FormatException($"fish treasure {Id}: item '{e.Item}' with count 1 to 99");
            // Once the check above passes, a coin entry already has Coins above 0, so this only
            // enforces the upper bound.
            if (e.Coins is < 0 or > 10000)
                throw new System.FormatException($"fish treasure {Id}: coins 1 to 10000");
            // With at most 16 entries of weight up to 10000, the total weight stays within 160000.
            if (e.Weight is < 1 or > 10000)
                throw new System.FormatException($"fish treasure {Id}: weight is 1 to 10000");
        }
    }
}

/// A fish leaderboard (`fish_board:<pack>:<name>`): a named spot in a zone,
/// at X and Y in millimetres.
public sealed record FishBoardDef(string Id, string Zone, int X, int Y, string Name) : Obririx.Sim.Kernel.IDef
{
    public const string TypeName = "fish_board";
    public uint Hash { get; } = ContentId.Hash(Id);

    public void WriteCanonical(Obririx.Sim.Kernel.SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Zone);
        w.WriteInt32(X);
        w.WriteInt32(Y);
        w.WriteString(Name);
    }

    public static FishBoardDef Parse(System.Text.Json.JsonElement e)
    {
        Obririx.Sim.Kernel.DefJson.Only(e, "id", "zone", "x_mm", "y_mm", "name");
        var d = new FishBoardDef(
            Obririx.Sim.Kernel.DefJson.Str(e, "id"),
            Obririx.Sim.Kernel.DefJson.Str(e, "zone"),
            Obririx.Sim.Kernel.DefJson.Int(e, "x_mm"),
            Obririx.Sim.Kernel.DefJson.Int(e, "y_mm"),
            Obririx.Sim.Kernel.DefJson.Str(e, "name"));
        // A board has its checks inline instead of a separate Validate, and X and Y are not
        // range-checked.
        if (!ContentId.IsValid(d.Id))
            throw new System.FormatException($"fish board '{d.Id}' is not <pack>:<name>");
        if (d.Zone.Length == 0 || d.Name.Length == 0)
            throw new System.FormatException($"fish board {d.Id}: zone and name are required");
        return d;
    }
}

/// One fish species' lifetime record: fish caught, the longest in
/// centimetres, perfect-cast hook-ups, whether it has ever been seen, and
/// the dry misses since the last catch.
public readonly record struct FishLogEntry(int Count, int BestCm, int Perfects, bool Seen, int Pity)
{
    public bool Empty => Count == 0 && !Seen && Pity == 0;
}

/// What fishing turns up: an item with a count, or coins. Item 0 is no item.
public readonly record struct FishFind(uint Item, int Count, int Coins)
{
    public static readonly FishFind None = default;
    /// <summary>
    /// None is the default value, with Item 0 and Coins 0, so Any is false for it.
    /// </summary>
    public bool Any => Item != 0 || Coins > 0;
}
