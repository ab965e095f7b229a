using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
///     The palette and bolt numbers the staff view draws with.
/// </summary>
public static partial class StaffLook
{
    /// <summary>
    ///     Where along the muzzle-to-wielder segment the bolts sit.
    /// </summary>
    public const float MuzzleShare = 0.55f;

    /// <summary>
    ///     How far past the wielder a bolt ends.
    /// </summary>
    public const float BoltEndM = 0.9f;

    /// <summary>
    ///     How long a bolt takes to fade in, in seconds.
    /// </summary>
    public const float WaveSeconds = 0.45f;

    /// <summary>
    ///     Where on the bolt's clock the flare starts.
    /// </summary>
    public const float FlareFrom = 0.9f;

    /// <summary>
    ///     One colour per slot age, from orange toward pale.
    /// </summary>
    public static readonly Color[] Colours =
    [
        new(1f, 0.55f, 0.2f, 1f), new(1f, 0.66f, 0.28f, 1f),
        new(1f, 0.8f, 0.42f, 1f), new(1f, 0.94f, 0.72f, 1f)
    ];

    /// <summary>
    ///     The glow core's diameter per slot age, in metres.
    /// </summary>
    public static readonly float[] GlowM = [0.07f, 0.12f, 0.17f, 0.24f];

    /// <summary>
    ///     The glow's light energy per slot age.
    /// </summary>
    public static readonly float[] GlowLight = [0.4f, 1f, 1.8f, 2.8f];

    /// <summary>
    ///     The glow material's emission per slot age.
    /// </summary>
    public static readonly float[] GlowEnergy = [1.1f, 1.5f, 2f, 2.8f];

    /// <summary>
    ///     The share of the glow's motes that spawn per slot age.
    /// </summary>
    public static readonly float[] GlowGather = [0.35f, 0.55f, 0.8f, 1f];

    /// <summary>
    ///     The bolt look per slot age.
    /// </summary>
    public static readonly BoltLook[] Bolts =
    [
        new(BoltM(0), Speed(0), 2.6f, 0.28f, 2.4f, 60, 1.4f, 16),
        new(BoltM(3), Speed(3), 3.2f, 0.34f, 2.7f, 80, 1.7f, 22),
        new(BoltM(4), Speed(4), 5f, 0.3f, 3f, 70, 1.5f, 18),
        new(BoltM(5), Speed(5), 3.6f, 0.44f, 3.2f, 120, 2.8f, 34)
    ];
}
