using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Video;

/// <summary>
/// Of maps any preset it does not list to High.
/// </summary>
public sealed record GraphicsPresetValues(
    int ShadowSize,
    RenderingServer.ShadowQuality ShadowFilter,
    RenderingServer.ShadowQuality LampShadowFilter,
    Viewport.Msaa Msaa,
    bool Ssao,
    bool Ssil)
{
    /// <summary>
    /// True only where a preset leaves the default: High. Medium, Low and Handheld set it false.
    /// </summary>
    public bool SunPcss { get; init; } = true;

    /// <summary>
    /// SceneScale takes the smaller of this cap and the measured scale: a measured 0.9 stays 0.9
    /// under cap 1 but drops to 0.75 under Handheld.
    /// </summary>
    public float RenderScaleCap { get; init; } = 1f;

    public GraphicsPreset? GrassAs { get; init; }

    /// <summary>
    /// High is the only preset with SSIL on. At the Low shadow level, its 4096 atlas halves to
    /// 2048.
    /// </summary>
    public static readonly GraphicsPresetValues High =
        new(ShadowSize: 4096, ShadowFilter: RenderingServer.ShadowQuality.SoftVeryLow, LampShadowFilter: RenderingServer.ShadowQuality.SoftMedium, Msaa: Viewport.Msaa.Disabled, Ssao: true, Ssil: true);

    public static readonly GraphicsPresetValues Medium =
        new(ShadowSize: 4096, ShadowFilter: RenderingServer.ShadowQuality.SoftVeryLow, LampShadowFilter: RenderingServer.ShadowQuality.SoftLow, Msaa: Viewport.Msaa.Disabled, Ssao: true, Ssil: false) { SunPcss = false };

    /// <summary>
    /// At the Low shadow level, this 2048 atlas halves to 1024. Handheld's 1024 would halve to 512,
    /// but the floor keeps it at 1024.
    /// </summary>
    public static readonly GraphicsPresetValues Low =
        new(ShadowSize: 2048, ShadowFilter: RenderingServer.ShadowQuality.SoftVeryLow, LampShadowFilter: RenderingServer.ShadowQuality.Hard, Msaa: Viewport.Msaa.Disabled, Ssao: false, Ssil: false) { SunPcss = false };

    /// <summary>
    /// The handheld profile: a 1024 sun atlas, soft sun shadows, hard local-light shadows, PCSS off,
    /// 0.75 render scaling and the Low grass tier.
    /// </summary>
    public static readonly GraphicsPresetValues Handheld =
        new(ShadowSize: 1024, ShadowFilter: RenderingServer.ShadowQuality.SoftVeryLow, LampShadowFilter: RenderingServer.ShadowQuality.Hard, Msaa: Viewport.Msaa.Disabled, Ssao: false, Ssil: false)
        {
            SunPcss = false,
            RenderScaleCap = 0.75f,
            GrassAs = GraphicsPreset.Low,
        };

    /// <summary>The render scale cap under Handheld.</summary>
    public const float HandheldRenderScale = 0.75f;

    /// <summary>The floor of the sun atlas at the Low shadow level.</summary>
    public const int LowSunAtlasMin = 1024;

    /// <summary>The values for a preset; anything unlisted is High.</summary>
    public static GraphicsPresetValues Of(GraphicsPreset preset) =>
        preset switch
        {
            GraphicsPreset.Low => Low,
            GraphicsPreset.Handheld => Handheld,
            GraphicsPreset.Medium => Medium,
            _ => High,
        };

    /// <summary>The whole-scene factor: the measured scaling rule under this preset's cap.</summary>
    public float SceneScale(Vector2I windowPixels, float screenScale) =>
        Mathf.Min(RenderScaleCap, RenderScale.For(windowPixels, screenScale));

    /// <summary>The sun atlas at this user shadow level: Low halves it, floored at 1024.</summary>
    public int SunAtlas(ShadowLevel shadows) =>
        shadows == ShadowLevel.Low ? Mathf.Max(LowSunAtlasMin, ShadowSize / 2) : ShadowSize;
}
