namespace Calrivan.World.Ports;

/// <summary>What one ability button calls: an <see cref="AbilityKind"/> and the catalog handle
/// beside it. <see cref="Empty"/> is the unbound button.</summary>
public readonly record struct AbilityBinding(AbilityKind Kind, uint Value)
{
    /// <summary>
    /// Kind's zero value with Value 0.
    /// </summary>
    public static readonly AbilityBinding Empty = default;
}
