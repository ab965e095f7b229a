using System;

namespace Calrivan.Client.WorldRendering.Camera;

/// <summary>
/// The headless settings for distance-band DoF.
/// </summary>
public sealed record MiniatureFocusSettings
{
    public bool On { get; init; } = false;

    /// <summary>
    /// Maximum blur weight, before fading with distance.
    /// </summary>
    public float Amount { get; init; } = 0.10f;

    public float NearBand { get; init; } = 0.25f;
    public float FarBand { get; init; } = 0.25f;
    public float MinimumSharpMetres { get; init; } = 4.0f;

    /// <summary>
    /// Distance interpolation between full shallow DoF close to a subject and
    /// none at a distance where the ordinary wider camera already reads well.
    /// </summary>
    public float FadeStartMetres { get; init; } = 25.0f;
    public float FadeEndMetres { get; init; } = 80.0f;

    /// <summary>
    /// When off, <see cref="FixedFocusMetres"/> is used instead of the sampled
    /// focus distance.
    /// </summary>
    public bool FollowFocus { get; init; } = true;
    public float FixedFocusMetres { get; init; } = 20.0f;
}

/// <summary>
/// The distance boundaries handed to Godot's practical camera attributes.
/// </summary>
public readonly record struct DepthOfFieldFrame(
    bool Enabled,
    bool NearEnabled,
    float NearDistance,
    float NearTransition,
    float FarDistance,
    float FarTransition,
    float Amount)
{
}

public static class MiniatureFocusRules
{
    public const float MinimumAmount = 0.001f;

    /// <summary>
    /// The near transition is this share of the near distance; the far
    /// transition is this multiple of the depth between focus and far distance.
    /// </summary>
    public const float NearTransitionShare = 0.5f;
    public const float FarTransitionBands = 2.0f;

    public static readonly DepthOfFieldFrame Off =
        new(false, false, 0f, 0f, 0f, 0f, 0f);

    public static float FocusDistance(
        float? playerCameraDistance,
        float bookmarkDistance) =>
        playerCameraDistance ?? bookmarkDistance;

    /// <summary>
    /// Converts the in-focus distance into a DoF frame. Non-finite or
    /// non-positive distances, disabled settings or a fully faded amount
    /// produce a normal, undistorted camera.
    /// </summary>
    public static DepthOfFieldFrame Frame(
        float focusDistanceMetres,
        MiniatureFocusSettings settings)
    {
        float focus = settings.FollowFocus
            ? focusDistanceMetres
            : settings.FixedFocusMetres;
        // Checked before fading, so a missing subject turns DoF off whatever the settings.
        if (!float.IsFinite(focus) || focus <= 0f) return Off;

        // With defaults, the full 0.10 applies up to 25 m, 0.05 at 52.5 m and zero from 80 m.
        float amount = settings.Amount * (1f - SmoothStep(
            settings.FadeStartMetres,
            settings.FadeEndMetres,
            focus));
        // Below MinimumAmount the whole effect is dropped rather than applied faintly.
        if (!settings.On || amount < MinimumAmount) return Off;

        // The sharp band reaches at least MinimumSharpMetres either side of focus. At 10 m with
        // defaults, near is 6 and far is 14; at 3 m near clamps to 0, so near blur is disabled.
        float near = Math.Max(
            0f,
            focus - Math.Max(
                focus * settings.NearBand,
                settings.MinimumSharpMetres));
        float far = focus + Math.Max(
            focus * settings.FarBand,
            settings.MinimumSharpMetres);

        // At 10 m the transitions are 3 (half of 6) and 8 (twice 14 − 10).
        return new DepthOfFieldFrame(
            Enabled: true,
            NearEnabled: near > 0f,
            NearDistance: near,
            NearTransition: near * NearTransitionShare,
            FarDistance: far,
            FarTransition: (far - focus) * FarTransitionBands,
            Amount: amount);
    }

    private static float SmoothStep(float from, float to, float value)
    {
        // If the fade end is not past the start, the fade becomes a hard cut at the start.
        if (to <= from) return value < from ? 0f : 1f;

        float weight = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return weight * weight * (3f - 2f * weight);
    }
}
