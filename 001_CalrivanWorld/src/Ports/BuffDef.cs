/*
 * Describes a food buff loaded from JSON. Parse accepts only the four known keys, treats a missing
 * amount as 0, and rejects a malformed id, any amount outside 0 to MaxBonus, or a buff with all
 * amounts zero. WriteCanonical writes the id, then the three amounts in a fixed order.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// A bonus called a buff, which food can grant.
public sealed record BuffDef(string Id) : IDef
{
    public const string TypeName = "buff";
    public string Id { get; init; } = Id;
    public uint Hash { get; } = ContentId.Hash(Id);
    /// Each amount 0 to 1000; 0 is off, and a buff must add
    /// something on at least one line.
    public int Health { get; init; }
    public int Stamina { get; init; }
    public int RotResistance { get; init; }


    /// <summary>
    /// Health and stamina go in the fifth and sixth slots, and rot resistance in the ninth; every
    /// other slot is zero.
    /// </summary>
    public GearStats Stats => new(0, 0, 0, 0, Health, Stamina, 0, 0,
        RotResistance, 0, 0);

    /// The most any one line may add.
    public const int MaxBonus = 1000;

    public static BuffDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "health", "stamina", "rot_resistance"
    );
        var b = new BuffDef(DefJson.Str(e, "id"))
        {
            Health = DefJson.Int(e, "health", 0),
            Stamina = DefJson.Int(e, "stamina", 0),
            RotResistance = DefJson.Int(e, "rot_resistance", 0)
        };
        if (!ContentId.IsValid(b.Id))
            throw new FormatException($"buff id '{b.Id}' is not <pack>:<name>");
        // For example, health 1001 or stamina -1 fails here.
        if (b.Health is < 0 or > MaxBonus || b.Stamina is < 0 or > MaxBonus || b.RotResistance is < 0 or > MaxBonus)
            throw new FormatException($"buff {b.Id}: health, stamina and rot_resistance 0 to {MaxBonus}");
        if (b.Health == 0 && b.Stamina == 0 && b.RotResistance == 0)
            throw new FormatException($"buff {b.Id}: adds nothing");
        return b;
    }

    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteInt32(Health);
        w.WriteInt32(Stamina);
        w.WriteInt32(RotResistance);
    }
}
