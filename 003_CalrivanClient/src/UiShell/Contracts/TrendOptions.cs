namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Dead-bands used when reducing fixed-point samples to trend buttons.
/// Thresholds are inclusive; a move at either threshold remains flat.
/// </summary>
public sealed record TrendOptions(
    long AbsoluteDeadBand = 0,
    int RelativeDeadBandPermille = 0,
    bool UpIsGood = true)
{
    /// <summary>
    /// At 1000 permille, any move no larger than the previous magnitude stays flat.
    /// </summary>
    public bool IsValid => AbsoluteDeadBand >= 0 &&
        RelativeDeadBandPermille is >= 0 and <= 1000;
}
