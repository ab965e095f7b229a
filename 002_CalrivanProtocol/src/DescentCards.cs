using System.Text.Json;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// A card's pack: Slot is a slot name, EncounterSlotKind's textual form;
/// From names the encounter that fills it.
/// </summary>
internal readonly record struct CardPack(string Slot, string From);

/// <summary>1 to MaxPacks packs per card: a boss card is the boss alone.</summary>
/// <param name="Intensity">1 to MaxIntensity: the punch of the card.</param>
internal sealed record DescentCard(
    string Id,
    int Intensity,
    IReadOnlyList<CardPack> Packs)
{
    public bool Boss
    {
        get
        {
            foreach (var p in Packs)
                if (p.Slot == "boss") return true;
            return false;
        }
    }

    public bool MiniBoss
    {
        get
        {
            foreach (var p in Packs)
                if (p.Slot == "miniboss") return true;
            return false;
        }
    }

    /// <summary>A level can hold a card when only a boss card goes into a
    /// boss arena, and the arena has at least as many slots of each kind as
    /// the card's packs name.</summary>
    public bool Fits(DescentArena arena)
    {
        // A boss card fits only a boss arena, and a boss arena takes only a boss card; a miniboss
        // gets no such rule.
        if (Boss != (arena.Role == ArenaRole.Boss)) return false;
        foreach (var p in Packs)
        {
            var want = 0;
            // Repeated slot names add up: packs melee, melee, ranged need two melee slots and one
            // ranged slot in the arena.
            foreach (var q in Packs)
                if (q.Slot == p.Slot) want++;
            var have = 0;
            foreach (var (slot, _) in arena.SlotKinds()) if (slot == p.Slot) have++;
            if (have < want) return false;
        }
        return true;
    }
}

/// <summary>The shared card set.</summary>
internal sealed class DescentCards
{
    public const string RootcellarPath = "data/descent/cards/rootcellar.json";

    /// <summary>The intensity ceiling: a card's intensity is 1..3, and a
    /// card above it is a file error.</summary>
    public const int MaxIntensity = 3;

    public required string Biome { get; init; }
    public required IReadOnlyList<DescentCard> All { get; init; }

    /// <summary>Read from the file's peak_from, 2 to 3.</summary>
    public required int PeakFrom { get; init; }

    private const int MaxPacks = 4;

    /// <summary>The cap each objective kind places on a level's cards, read
    /// from the file's peak_max.</summary>
    public required IReadOnlyDictionary<ObjectiveKind, int> PeakMax { get; init; }

    /// <summary>A level's own cap for its objective kind, MaxIntensity when
    /// the file names none.</summary>
    public int PeakCap(ObjectiveKind kind) =>
        PeakMax.TryGetValue(kind, out var c) ? c : MaxIntensity;

    public DescentCard this[string id]
    {
        get
        {
            foreach (var c in All)
                if (c.Id == id) return c;
            throw new FormatException($"descent cards: no card '{id}'");
        }
    }

    public static DescentCards Load(string path) => Parse(File.ReadAllBytes(path));

    private static readonly string[] Keys = new[] { "id", "intensity", "packs", "note" };

    public static DescentCards Parse(ReadOnlySpan<byte> utf8)
    {
        // JsonDocument keeps the memory it is given, so the span is copied; strings read out by
        // GetString outlive the disposed document.
        using var doc = JsonDocument.Parse(utf8.ToArray());
        var root = doc.RootElement;
        // A missing key throws KeyNotFoundException and a value of the wrong type throws
        // InvalidOperationException, not FormatException.
        if (root.GetProperty("version").GetInt32() != 1)
            throw new FormatException("descent cards: version must be 1");
        var cards = new List<DescentCard>();
        foreach (var e in root.GetProperty("cards").EnumerateArray())
        {
            var c = Card(e);
            // Ids must be unique, since the indexer returns the first card with a matching id.
            if (cards.Exists(x => x.Id == c.Id))
                throw new FormatException($"descent cards: '{c.Id}' is listed twice");
            cards.Add(c);
        }
        // An empty cards array is a file error, like a missing one.
        if (cards.Count == 0) throw new FormatException("descent cards: no cards");
        var peak = Range(root, "peak_from", 2, 3, "peak_from");
        var cap = new Dictionary<ObjectiveKind, int> { };
        foreach (var c in root.GetProperty("peak_max").EnumerateObject())
        {
            var kind = c.Name switch
            {
                "clear" => ObjectiveKind.Clear,
                "hold" => ObjectiveKind.Hold,
                "light" => ObjectiveKind.Light,
                "hunt" => ObjectiveKind.Hunt,
                "boss" => ObjectiveKind.Boss,
                _ => throw new FormatException(
                    $"descent cards: peak_max names no objective '{c.Name}' (clear, hold, light, hunt, boss)"),
            };
            var n = c.Value.GetInt32();
            if (n < 1 || n > MaxIntensity)
                throw new FormatException($"descent cards: peak_max {c.Name} is 1 to {MaxIntensity}");
            cap[kind] = n;
        }
        return new DescentCards
        {
            Biome = root.GetProperty("biome").GetString() ?? "",
            PeakFrom = peak,
            PeakMax = cap,
            All = cards,
        };
    }

    private static DescentCard Card(JsonElement e)
    {
        var id = e.GetProperty("id").GetString() ?? "";
        if (id.Length == 0) throw new FormatException("descent cards: a card has no id");
        // Only id, intensity, packs and note are allowed; note is accepted but never read. Ids are
        // checked first so that errors can name the card.
        foreach (var p in e.EnumerateObject())
            if (Array.IndexOf(Keys, p.Name) < 0)
                throw new FormatException($"descent card '{id}': unknown key {p.Name}");
        var packs = new List<CardPack>();
        foreach (var q in e.GetProperty("packs").EnumerateArray())
        {
            var slot = q.GetProperty("slot").GetString() ?? "";
            DungeonFile.SlotKind(slot); // the slot name names a real kind
            var from = q.GetProperty("from").GetString() ?? "";
            if (from.Length == 0)
                throw new FormatException($"descent card '{id}': a pack names no encounter");
            packs.Add(new CardPack(slot, from));
        }
        // The pack count is checked before the boss rule, so an empty boss card fails here.
        if (packs.Count is 0 or > MaxPacks)
            throw new FormatException($"descent card '{id}': 1 to {MaxPacks} packs");
        var card = new DescentCard(id,
            Range(e, "intensity", 1, 3, $"card '{id}' intensity"), packs);
        // A card with any boss pack must have exactly one pack.
        if (card.Boss && packs.Count != 1)
            throw new FormatException($"descent card '{id}': a boss card is its boss alone");
        return card;
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static int Range(JsonElement e, string key, int min, int max, string what)
    {
        var n = e.GetProperty(key).GetInt32();
        if (n < min || n > max)
            throw new FormatException($"descent cards: {what} is {min} to {max}");
        return n;
    }
}
