using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>
/// How one modifier reads on the world: its <see cref="Shape"/> and the
/// colour a sprite tints the flash with — each channel is the colour's
/// multiplier, so (0.7, 0.15, 0.9) paints toward indigo. Renderer numbers,
/// not game truth: which modifier ran is the run, this is only its face.
/// </summary>
/// <param name="Shape">What the burst looks like.</param>
/// <param name="R">Red multiplier of the tint.</param>
/// <param name="G">Green multiplier of the tint.</param>
/// <param name="B">Blue multiplier of the tint.</param>
/// <param name="Alpha">Opacity the burst shows with.</param>
/// <param name="BurstSeconds">How long the burst lasts at its longest.</param>
public readonly record struct ModifierFxStyle(
    ModifierFxShape Shape,
    float R,
    float G,
    float B,
    float Alpha,
    float BurstSeconds);

/// <summary>
/// The look of a modifier's burst. Own and ally bursts are the same flash at
/// different opacity (<see cref="For"/>).
/// </summary>
public static class ModifierFxLook
{
    /// Opacity of a burst from the player's own fighter.
    public const float OwnAlpha = 0.85f;

    /// Longest a burst shows.
    public const float BurstSeconds = 0.6f;

    /// What one receded burst's colour is pulled toward — the lighting bed.
    public const float RecedeR = 0.52f;
    /// <summary>
    /// With RecedeMix 0.7, a receded channel keeps 30% of its own value and takes 70% of this bed.
    /// </summary>
    public const float RecedeG = 0.54f;
    public const float RecedeB = 0.46f;

    /// How far one receded burst is pulled toward the bed.
    public const float RecedeMix = 0.7f;

    public const float AllySaturationShare = 0.6f;

    /// <summary>
    /// The look for a burst of <paramref name="modifier"/> when one fires.
    /// When the <paramref name="own"/> fighter acts, the burst shows at
    /// <see cref="OwnAlpha"/>; a teammate's burst shows fainter and pulled
    /// toward the lighting bed, so own and ally bursts are distinguishable
    /// in a crowd.
    /// </summary>
    public static ModifierFxStyle For(ModifierBlock block, string modifier, bool own)
    {
        // A receded burst sits in the scene's own lighting: its colour is
        // pulled toward the bed and it shows at a quarter of OwnAlpha.
        var alpha = own ? OwnAlpha : 0.2125f;
        // Recede changes only R, G and B, so shape, alpha and BurstSeconds stay as OwnColour set
        // them. The ally alpha 0.2125 is 0.85 / 4 written out, so it does not follow a change to
        // OwnAlpha.
        var styled = OwnColour(block, modifier, alpha);
        // Example: Split's (0.99, 0.86, 0.48) recedes to (0.661, 0.636, 0.466). Red is 0.99 +
        // (0.52 - 0.99) * 0.7.
        return own ? styled : Recede(styled);
    }

    /// A receded burst: pulled toward the lighting bed by
    /// <see cref="RecedeMix"/>.
    private static ModifierFxStyle Recede(ModifierFxStyle own) => own with
    {
        R = own.R + (RecedeR - own.R) * RecedeMix,
        G = own.G + (RecedeG - own.G) * RecedeMix,
        B = own.B + (RecedeB - own.B) * RecedeMix,
    };

    // The block's hue is the energy's meaning. A guard's modifier may pick
    // its own colour; anything else keeps the family's honey.
    private static ModifierFxStyle OwnColour(ModifierBlock block, string modifier, float alpha) => block switch
    {
        ModifierBlock.Split => new(ModifierFxShape.Shards, 0.99f, 0.86f, 0.48f, alpha, BurstSeconds),
        ModifierBlock.Patch => new(ModifierFxShape.Patch, 0.98f, 0.72f, 0.26f, alpha, BurstSeconds),
        ModifierBlock.Heal => new(ModifierFxShape.Ring, 0.55f, 0.85f, 0.45f, alpha, BurstSeconds),
        ModifierBlock.Shockwave when modifier == "base:mod_mending_guard" => new(ModifierFxShape.Ring, 0.55f, 0.85f, 0.45f, alpha, BurstSeconds),
        ModifierBlock.Shockwave when modifier == "base:mod_glacial_guard" => new(ModifierFxShape.Ring, 0.62f, 0.84f, 0.98f, alpha, BurstSeconds),
        _ => new(ModifierFxShape.Ring, 0.98f, 0.78f, 0.34f, alpha, BurstSeconds),
    };
}
