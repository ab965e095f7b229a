using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Calrivan.Client.Video;

/// <summary>
/// Carries the 3D scene's internal render resolution: the preset and window pick the
/// scale each confined scene applies through VideoNode, FSR scales the output image, and
/// the HUD, menus and widgets always render at native resolution above it.
/// </summary>
/// <remarks>
/// The budget is the pixel count of a 2560x1440 frame. Windows at or below it, or on a
/// display scale at or below 1.0, render at native resolution; larger windows on a
/// high-density display shrink the scene to that pixel count, but never below half scale.
/// </remarks>
public static class RenderScale
{
  /// <summary>Launch override of the chosen scale ("renderscale=0.6").</summary>
  public const string LaunchKey = "renderscale";

  /// <summary>Internal pixel budget, the pixels of a 2560x1440 frame.</summary>
  public const int BudgetPixels = 3686400;

  /// <summary>The smallest scale FSR downsamples by.</summary>
  public const float MinScale = 0.5f;

  /// <summary>Native resolution, the value when a display scale is at or below 1.0.</summary>
  public const float FullScale = 1f;

  /// <summary>Sharpening the scaled scene carries.</summary>
  public const float FsrSharpness = 1f;

  /// <summary>
  /// The scale for a window of this size on a display of this logical scale: the square
  /// root of the budget over the window's native pixels, clamped to what FSR downsamples
  /// by.
  /// </summary>
  public static float For(Vector2I windowPixels, float screenScale)
  {
    // The product is taken in long so very large windows cannot overflow int.
    var pixels = (long)windowPixels.X * windowPixels.Y;
    // Scale applies per axis, so the square root is used. A 3840x2160 window has 8294400 pixels:
    // sqrt(3686400/8294400) ≈ 0.667. A 7680x4320 window gives about 0.333, which is clamped to
    // 0.5.
    return screenScale <= 1f || pixels <= BudgetPixels
      ? FullScale
      : System.Math.Clamp(MathF.Sqrt(BudgetPixels / (float)pixels), MinScale, FullScale);
  }

  /// <summary>The startup override, when it names a finite scale above zero.</summary>
  public static float? Override(IReadOnlyDictionary<string, string> launchValues)
  {
    if (!launchValues.TryGetValue(LaunchKey, out var raw)) return null;
    // Invariant culture makes "0.6" parse the same in every locale; unparsable text yields null.
    if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)) return null;
    // NaN, infinity, zero and negatives yield null; other values are clamped, so 0.3 becomes 0.5
    // and 2 becomes 1.
    return float.IsFinite(scale) && scale > 0f
      ? Mathf.Clamp(scale, MinScale, FullScale)
      : null;
  }
}
