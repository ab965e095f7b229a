using Godot;
using Calrivan.Client.Game;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// How the aim cues are drawn: the colour, the edge width and alpha, the fill alpha and the
/// reticle's size, in metres on the ground. Soft is a warm outline with a faint fill; Crisp is a
/// cool outline with full edges and no fill.
/// </summary>
public sealed record AimLook(
    AimLookStyle Style, Color Colour, float EdgeMetres, float EdgeAlpha,
    float FillAlpha, float ReticleMetres)
{
    /// <summary>A warm outline with a faint translucent fill.</summary>
    public static readonly AimLook Soft = new(AimLookStyle.Soft, new Color(1f, 0.90f, 0.66f, 1f),
        EdgeMetres: 0.12f, EdgeAlpha: 0.9f, FillAlpha: 0.15f, ReticleMetres: 0.55f);

    /// <summary>A cool white outline with full edges and no fill.</summary>
    public static readonly AimLook Crisp = new(AimLookStyle.Crisp, new Color(0.9f, 0.96f, 1f, 1f),
        EdgeMetres: 0.08f, EdgeAlpha: 1f, FillAlpha: 0f, ReticleMetres: 0.6f);

    /// <summary>The look a style names - the one place the enum is turned into colours, so no caller grows a twin switch.</summary>
    public static AimLook Of(AimLookStyle style) => style switch
    {
        AimLookStyle.Crisp => Crisp,
        _ => Soft,
    };

    /// <summary>A preview's share of a held shape's strength.</summary>
    public const float PreviewShare = 0.35f;

    /// <summary>How much of a decal's colour survives on its emission map.</summary>
    public const float Emission = 0.3f;
}
