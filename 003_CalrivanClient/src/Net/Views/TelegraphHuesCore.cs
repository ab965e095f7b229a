using System;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A colour, components 0 to 1.
/// </summary>
public readonly record struct Rgba(float R, float G, float B, float A = 1f);

/// <summary>
/// Whether a warning colour stays clear of the red-orange and purple hue ranges.
/// </summary>
/// <remarks>
/// Hue sits on [0, 360); the red-orange range wraps round 0.
/// </remarks>
public static class TelegraphHues
{
    /// <summary>The red range a warning hue must stay outside.</summary>
    public const float RedOrangeFrom = 340f;

    /// <summary>The red range a warning hue must stay outside.</summary>
    public const float RedOrangeTo = 25f;

    /// <summary>The purple range a warning hue must stay outside.</summary>
    public const float PurpleFrom = 260f;

    /// <summary>The purple range a warning hue must stay outside.</summary>
    public const float PurpleTo = 310f;

    /// <summary>Extra distance a client-chosen colour keeps from each red or purple limit.</summary>
    public const float WellClearMargin = 15f;

    /// <summary>Below this saturation a colour counts as grey, and so as clear.</summary>
    public const float GreyBelow = 0.12f;

    /// <summary>Hue in degrees, [0, 360), for a colour's components; 60 for a grey.</summary>
    public static float Hue(float r, float g, float b)
    {
        var hi = Math.Max(r, Math.Max(g, b));
        var lo = Math.Min(r, Math.Min(g, b));
        var chroma = hi - lo;
        // 60 lies outside both ranges, so an all-grey colour reads as clear here too.
        if (chroma <= 0f) return 60f;
        // C# % keeps the sign, so this can be negative. Pure red with b = 0.5 gives −0.5, which is
        // −30° before the line below makes it 330°.
        var h = hi == r ? (g - b) / chroma % 6f
            : hi == g ? (b - r) / chroma + 2f
            : (r - g) / chroma + 4f;
        return (h * 60f + 360f) % 360f;
    }

    /// <summary>0 achromatic, 1 pure.</summary>
    public static float Saturation(float r, float g, float b)
    {
        var hi = Math.Max(r, Math.Max(g, b));
        var lo = Math.Min(r, Math.Min(g, b));
        // Black has hi 0 and so saturation 0, which makes it grey and clear.
        return hi <= 0f ? 0f : (hi - lo) / hi;
    }

    /// <summary>True when the colour is grey or its hue is outside the red-orange and purple ranges.</summary>
    public static bool IsClear(Rgba c) => Clear(c, 0f);

    /// <summary>True when the colour clears the red and purple limits by the margin a client-chosen tint
    /// must keep, on top of <see cref="IsClear"/>.</summary>
    public static bool IsWellClear(Rgba c) => Clear(c, WellClearMargin);

    private static bool Clear(Rgba c, float margin)
    {
        // Greys pass before hue is looked at, since a near-grey's hue swings on tiny differences.
        if (Saturation(c.R, c.G, c.B) < GreyBelow) return true;
        var hue = Hue(c.R, c.G, c.B);
        // OR, because the red-orange range wraps through 0. At the 15° margin it spans 325° round
        // to 40°.
        var inRedOrange = hue >= RedOrangeFrom - margin || hue < RedOrangeTo + margin;
        // At the 15° margin purple spans 245° to 325°, meeting red-orange. Well clear is then only
        // hues from 40° to 245°. Plain clear is 25° to 260° and 310° to 340°.
        var inPurple = hue > PurpleFrom - margin && hue < PurpleTo + margin;
        return !inRedOrange && !inPurple;
    }
}

/// <summary>The descent bar's colours.</summary>
public static class DescentInks
{
    /// <summary>The idle aim lock.</summary>
    public static readonly Rgba HoldIdle = new(0.52f, 0.86f, 0.78f, 0.35f);

    /// <summary>The held aim lock: more saturated and a step brighter than the idle one.</summary>
    public static readonly Rgba HoldHeld = new(0.62f, 0.96f, 0.86f, 0.8f);

    /// <summary>A warning.</summary>
    public static readonly Rgba Warning = new(1f, 0.78f, 0.25f, 1f);
}
