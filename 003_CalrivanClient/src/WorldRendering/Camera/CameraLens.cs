using System;
using Godot;

namespace Calrivan.Client.WorldRendering.Camera;

/// <summary>
/// The camera's lens — how a framing projects, and how the reader's zoom offset acts on it: the
/// distance one extent takes, keeping the zoom in bounds, the wheel and preset steps, and the held
/// offset's pitch. Pure and engine-free, so the tests verify these rules without spinning up a scene.
/// </summary>
public static class CameraLens
{
    /// <summary>Orthographic rigs have no focal length to fan, so the camera backs off by this much —
    /// far enough that nothing the game draws is clipped.</summary>
    public const float OrthoBackOffM = 30f;

    /// <summary>Zoom bounds for the reader's offset — the closest view, the default, and the pulled-
    /// back view.</summary>
    public const float ZoomInM = 10f;

    public const float ZoomDefaultM = 13f;
    public const float ZoomOutM = 16f;

    /// <summary>One mousewheel notch, in metres.</summary>
    public const float ZoomStepM = 1f;

    /// <summary>The held offset's pitch at the close view: pitch rides the zoom in lockstep — zoom in,
    /// a lower gaze; zoom out, a steeper one.</summary>
    public const float ZoomInPitchDegrees = 40f;

    /// <summary>The pitch at the default offset — the framing's own elevation, so the default view
    /// adds no pitch.</summary>
    public const float ZoomDefaultPitchDegrees = 45f;

    /// <summary>The wide view's pitch.</summary>
    public const float ZoomOutPitchDegrees = 52f;

    /// <summary>The distance an extent of a given physical size takes in this lens — the orthographic
    /// back-off when there is no FOV. A perspective extent fits vertically: half the size over the
    /// tangent of half the field.</summary>
    public static float DistanceM(float sizeM, float? fovDegrees)
        => fovDegrees is { } fov
            ? sizeM / 2 / MathF.Tan(fov / 2 * (MathF.PI / 180))
            : OrthoBackOffM;

    /// <summary>Keep a zoom offset inside its bounds — a held key, a mousewheel notch, or a controller
    /// step can all run it past them. NaN passes through (≤/≥ are both false), so a poisoned value is
    /// the caller's loud check rather than a silent clamp.</summary>
    public static float ClampZoomM(float sizeM) => Math.Clamp(sizeM, ZoomInM, ZoomOutM);

    /// <summary>A zoom offset moved by mousewheel notches, <see cref="ZoomStepM"/> each, kept inside
    /// the bounds.</summary>
    public static float WheelZoomM(float sizeM, int notches) => ClampZoomM(sizeM + (float)notches * ZoomStepM);

    /// <summary>The keyboard/controller step: the default/wide/close presets cycling in that order.
    /// Steps to the preset after the one sitting nearest, so an offset the wheel left between presets
    /// still takes the next jump.</summary>
    public static float PadZoomM(float sizeM)
    {
        // The array order is the cycle: default, then wide, then close, then back to default.
        float[] presets = { ZoomDefaultM, ZoomOutM, ZoomInM };
        int nearest = 0;
        for (int i = 1; i < presets.Length; i++)
            if (MathF.Abs(presets[i] - sizeM) < MathF.Abs(presets[nearest] - sizeM)) nearest = i;
        return presets[(nearest + 1) % presets.Length];
    }

    /// <summary>The held offset's pitch, relative to the default view: linear from
    /// <see cref="ZoomInPitchDegrees"/> to <see cref="ZoomDefaultPitchDegrees"/> across the close band,
    /// and on to <see cref="ZoomOutPitchDegrees"/> across the wide band.</summary>
    public static float ZoomPitchOffsetDegrees(float sizeM)
    {
        // Clamped, so offsets past the bounds hold the end pitches.
        float z = ClampZoomM(sizeM);
        // For example, 14.5 m gives 45 + 7 × 1.5 / 3 = 48.5°, which is +3.5° over the default.
        float pitch = z <= ZoomDefaultM
            ? ZoomInPitchDegrees + (ZoomDefaultPitchDegrees - ZoomInPitchDegrees) * (z - ZoomInM) / (ZoomDefaultM - ZoomInM)
            : ZoomDefaultPitchDegrees + (ZoomOutPitchDegrees - ZoomDefaultPitchDegrees) * (z - ZoomDefaultM) / (ZoomOutM - ZoomDefaultM);
        return pitch - ZoomDefaultPitchDegrees;
    }
}
