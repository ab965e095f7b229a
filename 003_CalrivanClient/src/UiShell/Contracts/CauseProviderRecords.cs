namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// How a cause's units render: a plain count, cents, points or hundredths.
/// </summary>
public enum CauseUnit
{
    Count,
    Cents,
    Points,
    /// <summary>
    /// Hundredths scale by 100: 3456 reads as 34.56.
    /// </summary>
    Hundredths,
}

/// <summary>
/// One readout's cause of the current interval: a tooltip, a query or a dialog is a
/// read of the report it builds.
/// </summary>
public interface ICauseProvider
{
    CauseReport Report(string readoutId);
}
