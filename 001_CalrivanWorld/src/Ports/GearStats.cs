/*
 * Holds gear stat bonuses as integers. Sum combines two sets field by field, and the two scaling
 * methods multiply every field except weight by a per-mille factor, one truncating and one
 * rounding with negatives mirrored. WriteCanonical serialises the eleven fields, in declaration
 * order, to the simulation writer.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct GearStats(
    int Might,
    int Finesse,
    int Lore,
    int Vigour,
    int Health,
    int Stamina,
    int ArmourPerMille,
    int Poise,
    int RotResistance,
    int CritPerMille,
    int Weight)
{
    /// <summary>
    /// The default value, with every field zero, so adding it with Sum changes nothing.
    /// </summary>
    public static readonly GearStats None = default;

    public static GearStats Sum(in GearStats a, in GearStats b) => new(
        a.Might + b.Might,
        a.Finesse + b.Finesse,
        a.Lore + b.Lore,
        a.Vigour + b.Vigour,
        a.Health + b.Health,
        a.Stamina + b.Stamina,
        a.ArmourPerMille + b.ArmourPerMille,
        a.Poise + b.Poise,
        a.RotResistance + b.RotResistance,
        a.CritPerMille + b.CritPerMille,
        a.Weight + b.Weight);

    /// <summary>Scales every stat but weight by a per-mille factor, truncating.</summary>
    public GearStats Scaled(int perMille) => new(
        Might * perMille / 1000,
        Finesse * perMille / 1000,
        Lore * perMille / 1000,
        Vigour * perMille / 1000,
        Health * perMille / 1000,
        Stamina * perMille / 1000,
        ArmourPerMille * perMille / 1000,
        Poise * perMille / 1000,
        RotResistance * perMille / 1000,
        CritPerMille * perMille / 1000,
        Weight);

    /// <summary>Scales every stat but weight by a per-mille factor, rounding half away from zero.</summary>
    public GearStats ScaledHalfUp(int perMille) => new(
        H(Might, perMille),
        H(Finesse, perMille),
        H(Lore, perMille),
        H(Vigour, perMille),
        H(Health, perMille),
        H(Stamina, perMille),
        H(ArmourPerMille, perMille),
        H(Poise, perMille),
        H(RotResistance, perMille),
        H(CritPerMille, perMille),
        Weight);

    /// <summary>
    /// Rounds the magnitude and then restores the sign, so the result for -v is exactly the
    /// negation of the result for v. The long product keeps v times perMille from overflowing
    /// before the division.
    /// </summary>
    public static int H(int v, int perMille) => v >= 0
        ? (int)StatMath.DivRound((long)v * perMille, 1000L)
        : -(int)StatMath.DivRound(-(long)v * perMille, 1000L);

    /// <summary>
    /// Writes the fields in one fixed order. Reordering or adding a field changes the encoded
    /// bytes.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(Might);
        w.WriteInt32(Finesse);
        w.WriteInt32(Lore);
        w.WriteInt32(Vigour);
        w.WriteInt32(Health);
        w.WriteInt32(Stamina);
        w.WriteInt32(ArmourPerMille);
        w.WriteInt32(Poise);
        w.WriteInt32(RotResistance);
        w.WriteInt32(CritPerMille);
        w.WriteInt32(Weight);
    }
}
