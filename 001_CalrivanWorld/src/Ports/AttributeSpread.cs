namespace Calrivan.World.Ports;

/// <summary>A four-way attribute split: Might, Finesse, Lore and Vigour, everything integer. A named
/// value, so an equality test holds by value.</summary>
public readonly record struct AttributeSpread(int Might, int Finesse, int Lore, int Vigour)
{
    public static readonly AttributeSpread None = default;

    /// <summary>
    /// A plain int sum with no overflow check.
    /// </summary>
    public int Total => Might + Finesse + Lore + Vigour;

    /// <summary>
    /// An attribute outside the four reads as 0 rather than throwing.
    /// </summary>
    public int this[CoreAttribute a] => a switch
    {
        CoreAttribute.Might => Might,
        CoreAttribute.Finesse => Finesse,
        CoreAttribute.Lore => Lore,
        CoreAttribute.Vigour => Vigour,
        _ => 0,
    };
}
