using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// The item def JSON shape lives here while the content compiler is Calrivan.Records's;
// the shape is the compiler's to own once it lands.
internal static class ItemDefJson
{
    public static ItemDef Parse(JsonElement e)
    {
        // Every key the parser reads is listed here; a new field has to be added to this list as
        // well as read below.
        DefJson.Only(e, "id", "slot", "kind", "stack_max", "bind", "rarity", "name_key", "icon_key",
            "weight", "family", "stats", "fine_bonus", "grade", "property", "max_durability", "rune_slots", "power",
            "base_value", "part_tier", "gear_tier");
        var id = DefJson.Str(e, "id");
        // The id is checked before DefaultKey derives the name and icon keys from it.
        if (!ContentId.IsValid(id)) throw new FormatException($"item id '{id}' is not <pack>:<name>");
        var d = new ItemDef(id, DefJson.OptEnum<ItemSlot>(e, "slot"))
        {
            Kind = DefJson.Enum(e, "kind", ItemKind.Gear),
            StackMax = DefJson.Int(e, "stack_max", 1),
            Bind = DefJson.Enum(e, "bind", ItemBind.Pickup),
            Rarity = DefJson.Enum(e, "rarity", ItemRarity.Common),
            NameKey = DefJson.Str(e, "name_key", ItemDef.DefaultKey(id)),
            IconKey = DefJson.Str(e, "icon_key", ItemDef.DefaultKey(id)),
            Family = DefJson.OptStr(e, "family"), Grade = DefJson.Enum(e, "grade", MaterialGrade.None),
            Property = DefJson.OptStr(e, "property"),
            MaxDurability = DefJson.Int(e, "max_durability", 0), PowerPerMille = DefJson.Int(e, "power", 1000),
            BaseValue = DefJson.Int(e, "base_value", 0), PartTier = DefJson.Int(e, "part_tier", 0), GearTier = DefJson.Int(e, "gear_tier", 0),
            RuneSlots = DefJson.Int(e, "rune_slots", 0)
        };
        // fine_bonus reads first - the gear's own stats already fold it in (00-4 §4.6),
        // so the field is recorded, not re-derived at use-time.
        var fine = StatsOf(e, "fine_bonus", 0);
        d = d with { FineBonus = fine };
        // no "stats" block keeps the weight-only form - the bandits' gear declares weight, nothing more
        d.Gear = GearStats.Sum(StatsOf(e, "stats", DefJson.Int(e, "weight", 0)), fine);
        if (d.Family is { } f && !ContentId.IsValid(f))
            throw new FormatException($"item {id}: family '{f}' is not <pack>:<name>");
        // Runs after FineBonus and Gear are set, so it checks the final stats.
        d.Validate();
        return d;
    }

    internal static GearStats StatsOf(JsonElement parent, string name, int weight)
    {
        // A missing block still carries the passed weight; fine_bonus is read with weight 0, so
        // only the stats block holds the def's top-level weight.
        if (!parent.TryGetProperty(name, out var s))
            return GearStats.None with { Weight = weight };
        // A new stat has to be listed here and passed to the constructor below.
        DefJson.Only(s, "might", "finesse", "lore", "vigour", "health", "stamina", "armour_per_mille",
            "poise", "rot_resistance", "crit_per_mille");
        return new GearStats(
            Might: I(s, "might"), Finesse: I(s, "finesse"), Lore: I(s, "lore"), Vigour: I(s, "vigour"),
            Health: I(s, "health"), Stamina: I(s, "stamina"),
            ArmourPerMille: I(s, "armour_per_mille"), Poise: I(s, "poise"),
            RotResistance: I(s, "rot_resistance"),
            CritPerMille: I(s, "crit_per_mille"), Weight: weight);
    }

    /// <summary>
    /// An absent stat reads as 0.
    /// </summary>
    private static int I(JsonElement e, string name) => DefJson.Int(e, name, 0);
}
