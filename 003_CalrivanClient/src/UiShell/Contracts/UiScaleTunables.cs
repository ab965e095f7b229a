namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Tunable constants for UI scaling (<c>UiScaleTunables</c>).</summary>
public sealed record UiScaleTunables(
    float ReferenceWidth = 1280.0f,
    float ReferenceHeight = 800.0f,
    float ResolutionHeight = 1080.0f,
    float UnitsPerInch = 96.0f,
    float FallbackDpi = 96.0f,
    float BigPictureFactor = 1.5f,
    float ScaleCeiling = 4.0f,
    float MinUserScale = 0.5f,
    float MaxUserScale = 2.5f,
    float SliderMultiple = 10.0f,
    float MinScale = 0.25f,
    float MinTextSize = 0.75f,
    float MaxTextSize = 2.0f);
