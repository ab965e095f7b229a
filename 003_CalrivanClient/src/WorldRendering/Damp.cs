using System;

namespace Calrivan.Client.WorldRendering;

/// Frame-rate-independent exponential smoothing shared by the renderer parts that follow a target.
public static class Damp
{
    /// The blend factor for `1 - exp(-rate*dt)`, so a value drifts toward its target in `1/rate` seconds
    /// however fast frames arrive.
    public static float Rate(float rate, float dt) => 1f - MathF.Exp(-rate * dt);

    /// As `Rate`, in seconds: the factor that closes the gap in `seconds` whatever the frame rate.
    public static float Seconds(float seconds, float dt) => 1f - MathF.Exp(-dt / seconds);
}
