namespace Calrivan.Protocol;

/// <summary>
/// A player's look: four small palette indices, a freckles flag and a name. The indices are checked against
/// the palette counts below. An out-of-range index never throws; <see cref="IndicesValid"/> reports it.
/// </summary>
public readonly record struct Appearance : IEquatable<Appearance>
{
    /// <summary>The palette counts the indices are validated against.</summary>
    public const byte Builds = 3, Outfits = 2, Skins = 3, Hairs = 5, FrecklesKinds = 2;

    /// <summary>The raw backing string. <see cref="Name"/> is what callers go through.</summary>
    readonly string _name;

    public Appearance(byte build, byte outfit, byte skin, byte hair, byte freckles = 0, string name = "")
    {
        // A default-constructed Appearance leaves _name null; Name reads that as empty, so callers
        // never see null.
        Build = build; Outfit = outfit; Skin = skin; Hair = hair; Freckles = freckles; _name = name;
    }

    public byte Build    { get; init; }
    public byte Outfit   { get; init; }
    public byte Skin     { get; init; }
    public byte Hair     { get; init; }
    public byte Freckles { get; init; }
    /// <summary>The nickname, never null.</summary>
    public string Name   { get => _name ?? string.Empty; init => _name = value; }

    /// <summary>True when every index is in range AND the name is canonical.</summary>
    public bool IsValid => IndicesValid && Nickname.IsCanonical(Name);

    /// <summary>True when every index is below its palette count.</summary>
    public bool IndicesValid =>
        Build   < Builds  && Outfit < Outfits && Skin < Skins &&
        Hair    < Hairs   && Freckles < FrecklesKinds;

    /// <summary>
    /// The name compares ordinally, matching the ordinal hash below, so equal looks always hash
    /// equal.
    /// </summary>
    public bool Equals(Appearance other) =>
        Build == other.Build && Outfit == other.Outfit && Skin == other.Skin && Hair == other.Hair &&
        Freckles == other.Freckles && string.Equals(Name, other.Name, StringComparison.Ordinal);

    public override int GetHashCode() =>
        HashCode.Combine(Build, Outfit, Skin, Hair, Freckles, StringComparer.Ordinal.GetHashCode(Name));

    /// <summary>A player's default look, derived from the player number.</summary>
    public static Appearance Default(int player)
    {
        // The cast to uint keeps a negative player number from giving negative remainders.
        // Example: player 7 gives build 1, outfit 1, skin 1, hair 3, no freckles and an empty
        // name.
        uint n = (uint)player;
        return new Appearance((byte)(n % Builds), (byte)(n % Outfits), (byte)(n % Skins), (byte)(n % 4));
    }
}
