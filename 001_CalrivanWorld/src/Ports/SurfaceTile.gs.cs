namespace Calrivan.World.Ports;

/// <summary>
/// One tile's condition. <see cref="Since"/> dates what <see cref="Type"/> dates; <see cref="BurntAt"/> dates when
/// the tile last stopped burning.
/// </summary>
public struct SurfaceTile : IEquatable<SurfaceTile>
{
    public SurfaceType Type;

    /// <summary>Tar laid over rot: the rot comes back when the tar runs out.</summary>
    public bool RotUnder;
    /// <summary>
    /// Since is reset on every change of type. An Expiry of zero means no end.
    /// </summary>
    public long Since, Expiry;

    /// <summary>When a fire on the tile last went out; zero if it never burnt.</summary>
    public long BurntAt;

    /// <summary>
    /// Empty means no surface and no record of burning.
    /// </summary>
    public readonly bool IsEmpty => Type == SurfaceType.None && BurntAt == 0;

    /// <summary>
    /// True only within TendedAfterBurnTicks of the last fire going out. A BurntAt of zero counts
    /// as never burnt.
    /// </summary>
    public readonly bool Burnt(long tick) => BurntAt != 0 && unchecked(tick - BurntAt) < Surfaces.TendedAfterBurnTicks;

    /// <summary>The condition, with bit 8 set once it is within <see cref="Surfaces.EndingTicks"/> of its end.</summary>
    public readonly byte Code(long tick) => (byte)((byte)Type | (Expiry != 0 && Expiry - tick <= Surfaces.EndingTicks ? 8 : 0));

    /// <summary>
    /// Every field takes part, so Combine sees any change as a change.
    /// </summary>
    public readonly bool Equals(SurfaceTile o) => Type == o.Type && RotUnder == o.RotUnder && Since == o.Since && Expiry == o.Expiry && BurntAt == o.BurntAt;
    public override readonly bool Equals(object? obj) => obj is SurfaceTile o && Equals(o);
    /// <summary>
    /// The hash uses only some fields, which still keeps equal tiles hashing equal.
    /// </summary>
    public override readonly int GetHashCode() => (byte)Type ^ (int)Since ^ (int)(Expiry << 3);
}
