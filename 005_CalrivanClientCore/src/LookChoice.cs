using System.Globalization;
using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>
/// How a new character looks. Every body part is stored as an index into its own catalogue, so
/// each number names one thing in one table. The nickname goes with the look and shows on the
/// nameplate. The choice is sent to the zone as an <see cref="Appearance"/>.
/// </summary>
/// <param name="Build">Index into <see cref="BuildNames"/>.</param>
/// <param name="Outfit">Index into <see cref="OutfitNames"/>.</param>
/// <param name="Skin">Index into <see cref="SkinNames"/>.</param>
/// <param name="Hair">Index into <see cref="HairNames"/>.</param>
/// <param name="Freckles">Optional marking. A Boolean, not a part.</param>
/// <param name="Nickname">The name on the nameplate; empty for none.</param>
public sealed record LookChoice(byte Build, byte Outfit, byte Skin, byte Hair,
    bool Freckles = false, string Nickname = "")
{
    public const int NicknameMax = 16;

    public static readonly string[] BuildNames = ["lean", "average", "sturdy"];
    public static readonly string[] OutfitNames = ["wanderer", "warden"];
    public static readonly string[] SkinNames = ["light", "medium", "deep"];
    public static readonly string[] HairNames = ["brown", "black", "auburn", "blond", "ginger"];
    /// <summary>
    /// Average build, warden outfit, light skin, blond hair, no freckles and no nickname.
    /// </summary>
    public static LookChoice Default { get; } = new(1, 1, 0, 3);

    /// <summary>How many builds can actually be played — the names, capped by the sprite's three.</summary>
    public static int Builds => Math.Min(BuildNames.Length, 3);
    /// <summary>How many outfits can actually be played.</summary>
    public static int Outfits => Math.Min(OutfitNames.Length, 2);
    /// <summary>How many skins can actually be played.</summary>
    public static int Skins => Math.Min(SkinNames.Length, 3);
    /// <summary>How many hair colours can actually be played.</summary>
    public static int Hairs => Math.Min(HairNames.Length, 5);

    /// <summary>
    /// Every index is a whole-number position in its catalogue, and the nickname is empty or
    /// normalises. Anything out of range is dropped, never clamped to a neighbouring part.
    /// </summary>
    public bool IsValid => Build < Builds && Outfit < Outfits && Skin < Skins && Hair < Hairs
                           && CleanNickname(Nickname) is not null;

    public Appearance ToAppearance()
        => new(Build, Outfit, Skin, Hair, Freckles ? (byte)1 : (byte)0, CleanNickname(Nickname) ?? "");

    /// <summary>The choice in the form a launcher hands its client, and the client reads back.</summary>
    public string Format() => string.Join(',',
        Build.ToString(CultureInfo.InvariantCulture), Outfit.ToString(CultureInfo.InvariantCulture),
        Skin.ToString(CultureInfo.InvariantCulture), Hair.ToString(CultureInfo.InvariantCulture),
        Freckles ? "1" : "0");

    /// <summary>
    /// Reads <see cref="Format"/>'s four or five fields, else leaves the default and returns false.
    /// The nickname is not part of the text.
    /// </summary>
    public static bool TryParse(string? text, out LookChoice look)
    {
        // Set first so that every false return leaves the default in the out parameter.
        look = Default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Trimmed, so " 1 , 2" reads as "1" and "2". A field that is empty after trimming fails in
        // Field.
        var parts = text.Split(',', StringSplitOptions.TrimEntries);
        // Strict: four or five fields, or nothing.
        if (parts.Length is < 4 or > 5) return false;
        // Each of these fields takes a catalogue name or its index, so "sturdy" and "2" give the
        // same build.
        if (!Field(parts[0], BuildNames, out var build) || !Field(parts[1], OutfitNames, out var outfit)
            || !Field(parts[2], SkinNames, out var skin) || !Field(parts[3], HairNames, out var hair)) return false;
        // Freckles is a switch, not a body part of the catalogues.
        var freckles = false;
        if (parts.Length == 5)
        {
            // The fifth field reads "none" or "freckles", or 0 or 1. Any other value fails the
            // whole parse.
            if (!Field(parts[4], ["none", "freckles"], out var flag)) return false;
            freckles = flag == 1;
        }
        // No nickname is given here because the text never carries one.
        look = new LookChoice(build, outfit, skin, hair, freckles);
        return true;
    }

    /// <summary>The nickname in its normalised form, empty for none, or null when it is not acceptable.</summary>
    public static string? CleanNickname(string? raw)
    {
        // A blank or whitespace-only nickname counts as no nickname, not as a bad one.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Null when normalising fails. IsValid is then false, and ToAppearance sends an empty
        // nickname.
        return Calrivan.Protocol.Nickname.TryNormalize(raw, out var clean) ? clean : null;
    }

    /// <summary>A players fantasy look: one feature each, freckles sometimes.</summary>
    public LookChoice Randomised(Random random) => this with
    {
        Build = (byte)random.Next(Builds),
        Outfit = (byte)random.Next(Outfits),
        Skin = (byte)random.Next(Skins),
        Hair = (byte)random.Next(Hairs),
        Freckles = random.Next(2) == 1,
    };

    /// <summary>Index → text, or back. Both ends strict: nothing falls back quietly.</summary>
    /// <remarks>
    /// Name or number. The number end runs under <c>InvariantCulture</c>; the name end is
    /// culture-free already.
    /// </remarks>
    private static bool Field(string text, string[] names, out byte index)
    {
        index = 0;
        // Names are checked first, ignoring case, so "Lean" finds index 0.
        var position = Array.FindIndex(names, n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        // NumberStyles.None takes digits only, so "+1", "-1" and " 1" fail. A number too large for
        // an int also fails.
        if (position < 0 && (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out position) || position >= names.Length)) return false;
        // This cast cannot wrap, since position is below names.Length.
        index = (byte)position;
        return true;
    }
}
