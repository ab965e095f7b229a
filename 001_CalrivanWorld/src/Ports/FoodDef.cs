/*
 * Describes one eatable read from JSON. Parse fills defaults for absent keys (no heal, no buff,
 * the bread prop), then Validate throws FormatException on the first out-of-range or inconsistent
 * field, so Parse only returns a def that passed every check. WriteCanonical writes the id, heal
 * and buff fields in a fixed order; Prop and the hashes are not written.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One eatable. Healing is a percentage of health. 0 is a food that only ever buffs.
/// </summary>
public sealed record FoodDef(string Id) : IDef
{
    public const string TypeName   = "food";
    public const int    MaxTicks   = 180_000;

    /// <summary>
    /// Computed once from Id when the record is built. BuffHash, by contrast, is recomputed on each
    /// read and is 0 when there is no buff.
    /// </summary>
    public uint   Hash          { get; } = ContentId.Hash(Id);
    public int    HealPercent   { get; init; }
    public int    HealTicks     { get; init; }

    /// <summary>
    /// The buff it gives and its length in ticks: null and 0 when none.
    /// </summary>
    public string? Buff      { get; init; }
    public uint    BuffHash  => Buff is null ? 0 : ContentId.Hash(Buff);
    public int     BuffTicks { get; init; }

    /// <summary>
    /// The prop the held food shows, a lowercase model name.
    /// </summary>
    public const string DefaultProp = "bread";
    public string       Prop        { get; init; } = DefaultProp;

    public static FoodDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "heal_percent", "heal_ticks", "buff", "buff_ticks", "prop");
        var food = new FoodDef(DefJson.Str(e, "id"))
        {
            HealPercent = DefJson.Int(e, "heal_percent", 0),
            HealTicks   = DefJson.Int(e, "heal_ticks", 0),
            Buff        = e.TryGetProperty("buff", out _) ? DefJson.Str(e, "buff") : null,
            BuffTicks   = DefJson.Int(e, "buff_ticks", 0),
            Prop        = e.TryGetProperty("prop", out _) ? DefJson.Str(e, "prop") : DefaultProp,
        };
        food.Validate();
        return food;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id))
        {
            throw new FormatException($"food id '{Id}' is not <pack>:<name>");
        }

        // Both bounds are inclusive, so a heal of 100 percent over 180000 ticks passes.
        if (HealPercent is < 0 or > 100 || HealTicks is < 0 or > MaxTicks)
        {
            throw new FormatException($"food {Id}: heal_percent 0 to 100, heal_ticks 0 to {MaxTicks}");
        }

        if (Buff is not null && !ContentId.IsValid(Buff))
        {
            throw new FormatException($"food {Id}: buff '{Buff}' is not <pack>:<name>");
        }

        // Buff and BuffTicks must agree. A buff with 0 ticks fails, and so do ticks without a
        // buff. A buff with 200000 ticks fails the range check instead.
        if (((Buff is null) != (BuffTicks == 0)) || BuffTicks is < 0 or > MaxTicks)
        {
            throw new FormatException($"food {Id}: a buff needs buff_ticks 1 to {MaxTicks}, and only a buff has them");
        }

        // A heal of 0 is allowed only with a buff, so every food heals or buffs.
        if (HealPercent == 0 && Buff is null)
        {
            throw new FormatException($"food {Id}: heals nothing and gives no buff");
        }

        if (Prop.Length == 0)
        {
            throw new FormatException($"food {Id}: an empty prop");
        }

        foreach (char c in Prop)
        {
            // Only a to z and underscore are allowed, so "Bread2" fails on both the B and the 2.
            if (c is not ((>= 'a' and <= 'z') or '_'))
            {
                throw new FormatException($"food {Id}: prop '{Prop}' is not a lowercase model name");
            }
        }
    }

    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteInt32(HealPercent);
        w.WriteInt32(HealTicks);
        // A missing buff is written as an empty string, which keeps the field order fixed.
        w.WriteString(Buff ?? "");
        w.WriteInt32(BuffTicks);
    }
}
