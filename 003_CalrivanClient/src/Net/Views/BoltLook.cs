namespace Calrivan.Client.Net.Views;

/// <summary>
/// Read-only bolt glow tuning values.
/// </summary>
public readonly record struct BoltLook(
    float RadiusM,
    float SpeedMps,
    float TrailM,
    float TrailWidthM,
    float Energy,
    int EmbersPerS,
    float FlashM,
    int Sparks);
