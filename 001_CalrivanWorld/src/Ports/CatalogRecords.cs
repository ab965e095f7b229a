using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>What discovering a place gives. Zero of anything is none. Item and quest
/// are <pack>:<name> content ids; night means only at night.</summary>
public sealed record PlaceReward(int Level, int XpPerMille, string? Item, int Count,
    int Coins, string? Quest, bool Night)
{
    /// <summary>
    /// All zero and null, so it passes Validate and PaysXp is false.
    /// </summary>
    public static readonly PlaceReward None = new(0, 0, null, 0, 0, null, false);

    /// <summary>xp_per_mille is in 1/1000 of the next tier, so 500 is half a level and
    /// 1000 an instant one.</summary>
    public int XpPerMille { get; init; } = XpPerMille;

    /// <summary>The content id of the item given, if any.</summary>
    public string? Item { get; init; } = Item;

    /// <summary>How many of Item are owed, once this is taken.</summary>
    public int Count { get; init; } = Count;

    /// <summary>Coins paid out, 0 to 500.</summary>
    public int Coins { get; init; } = Coins;

    /// <summary>The content id of the quest offered, if any.</summary>
    public string? Quest { get; init; } = Quest;

    /// <summary>Discoverable after dark only.</summary>
    public bool Night { get; init; } = Night;

    /// <summary>ContentId.Hash of the item, cached.</summary>
    public uint ItemHash { get; } = Item == null ? 0u : ContentId.Hash(Item);

    /// <summary>ContentId.Hash of the quest, cached.</summary>
    public uint QuestHash { get; } = Quest == null ? 0u : ContentId.Hash(Quest);

    public bool PaysXp => Level > 0 && XpPerMille > 0;

    /// <summary>Zero is none; level and xp_per_mille come both or neither, and nothing
    /// may be negative.</summary>
    public void Validate(string place)
    {
        // Both zero means no xp. Otherwise both must be in range, so level 3 with xp_per_mille 0,
        // or level 0 with 500, is rejected.
        if ((Level != 0 || XpPerMille != 0) &&
            (!(Level is >= 1 and <= 50) ||
            (XpPerMille is not (> 0 and <= 5000))))
            throw new FormatException(
                $"{place}: level is 1 to 50 and xp_per_mille 1 to 5000, both or neither");
        // Count is capped at 65535, the ushort maximum.
        if (Item != null && (!ContentId.IsValid(Item) || Count is < 1 or > ushort.MaxValue))
            throw new FormatException($"{place}: item must be <pack>:<name> with count 1 or more");
        // Parse defaults count to 0 when there is no item, so an omitted count passes.
        if (Item == null && Count != 0)
            throw new FormatException($"{place}: count needs an item");
        if (Coins is < 0 or > 500)
            throw new FormatException($"{place}: coins is 0 to 500");
        if (Quest != null && !ContentId.IsValid(Quest))
            throw new FormatException($"{place}: quest must be <pack>:<name>");
    }

    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(Level);
        w.WriteInt32(XpPerMille);
        // A missing item or quest is written as an empty string, so every reward writes the same
        // seven fields.
        w.WriteString(Item ?? "");
        w.WriteInt32(Count);
        w.WriteInt32(Coins);
        w.WriteString(Quest ?? "");
        w.WriteByte(Night ? (byte)1 : (byte)0);
    }
}

/// <summary>A navigable place. Bit is its place-map bit; Reward is what the first
/// visit gives.</summary>
public sealed record PlaceDef(string Id, int Bit, PlaceKind Kind, string Zone,
    int X, int Y, int RadiusMm, string Name, string Map) : IDef
{
    public const string TypeName = "place";

    /// <summary>
    /// Computed once from Id when built. A with-expression copies it as it stands.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);
    public uint ZoneHash { get; } = ContentId.Hash(Zone);

    public void WriteCanonical(SimWriter w)
    {
        // The field order here is the canonical form, and Reward always follows Map. Reordering,
        // adding or retyping a field changes every place's bytes.
        w.WriteString(Id); w.WriteInt32(Bit); w.WriteByte((byte)Kind); w.WriteString(Zone);
        w.WriteInt32(X); w.WriteInt32(Y); w.WriteInt32(RadiusMm); w.WriteString(Name); w.WriteString(Map);
        Reward.WriteCanonical(w);
    }

    public PlaceReward Reward { get; init; } = PlaceReward.None;

    public static PlaceDef Parse(JsonElement e)
    {
        // xp_per_mille omits to 0 (no xp), count to 1 with an item and 0 without.
        DefJson.Only(e, new[] { "id", "bit", "kind", "zone", "x_mm", "y_mm", "radius_mm", "name", "map",
                                "level", "xp_per_mille", "item", "count", "coins", "quest", "night" });
        var item = DefJson.OptStr(e, "item");
        // A missing map becomes an empty string, while the other strings are required.
        var p = new PlaceDef(DefJson.Str(e, "id"), DefJson.Int(e, "bit"), KindOf(DefJson.Str(e, "kind")),
            DefJson.Str(e, "zone"), DefJson.Int(e, "x_mm"), DefJson.Int(e, "y_mm"), DefJson.Int(e, "radius_mm"),
            DefJson.Str(e, "name"), e.TryGetProperty("map", out _) ? DefJson.Str(e, "map") : "")
        { Reward = new PlaceReward(DefJson.Int(e, "level", 0), DefJson.Int(e, "xp_per_mille", 0),
            item, DefJson.Int(e, "count", item == null ? 0 : 1), DefJson.Int(e, "coins", 0),
            DefJson.OptStr(e, "quest"), DefJson.Bool(e, "night", false)) };
        // This runs after the initializer, so Reward is checked along with the rest.
        p.Validate();
        return p;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"place id '{Id}' is not <pack>:<name>");
        // Bits run from 0 to 255, so a place map needs 256 bits.
        if (Bit is < 0 or >= 256) throw new FormatException($"{Id}: bit is 0 to 255");
        if (Zone.Length == 0 || Name.Length == 0) throw new FormatException($"{Id}: zone and name must be set");
        // Both coordinates run from 0 to 2047999 mm, just short of 2048 m.
        if (X is < 0 or >= 2048000 || Y is < 0 or >= 2048000) throw new FormatException($"{Id}: x_mm and y_mm must lie on the map");
        if (RadiusMm is < 1 or > 100000) throw new FormatException($"{Id}: radius_mm is 1 to 100000");
        Reward.Validate(Id);
        // A non-secret may still pay xp. Items, coins, quests and the night flag are for secrets
        // only.
        if (Kind != PlaceKind.Secret && (Reward.Item != null || Reward.Coins != 0 ||
                Reward.Quest != null || Reward.Night))
            throw new FormatException($"{Id}: only a secret holds an item, coins, a quest or a night flag");
        if (Kind == PlaceKind.Secret && RadiusMm > 3000)
            throw new FormatException($"{Id}: a secret's radius_mm is at most 3000 (the search reach)");
    }

    private static PlaceKind KindOf(string s) => s switch
    {
        "village" => PlaceKind.Village,
        "town" => PlaceKind.Town,
        "hearth" => PlaceKind.Hearth,
        "shared-cave" => PlaceKind.SharedCave,
        "dungeon-door" => PlaceKind.DungeonDoor,
        "landmark" => PlaceKind.Landmark,
        "viewpoint" => PlaceKind.Viewpoint,
        "ruin" => PlaceKind.Ruin,
        "secret" => PlaceKind.Secret,
        _ => throw new FormatException(
            $"place: unknown kind '{s}' (village, town, hearth, shared-cave, dungeon-door, landmark, viewpoint, ruin, secret)")
    };

}

public sealed record SetDiscoveryZoneCommand(uint Zone) : Command;

public sealed record FindSecretCommand(uint Place) : Command;
