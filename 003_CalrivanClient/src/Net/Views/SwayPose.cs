namespace Calrivan.Client.Net.Views;

/// <summary>A body sway pose: lean, twists, dip and whether the feet stay planted.</summary>
public readonly record struct SwayPose(
    float Pitch,
    float Roll,
    float HipsTwist,
    float HeadTwist,
    float AimTwist = 0f,
    float Dip = 0f,
    bool FootLock = false);
