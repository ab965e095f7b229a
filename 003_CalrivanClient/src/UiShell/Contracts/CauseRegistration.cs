namespace Calrivan.Client.UiShell.Contracts;

/// <summary>The outcome of registering a cause provider for a readout.</summary>
public enum CauseRegistration
{
    Added,
    Replaced,
    /// <summary>
    /// Register returns this when another provider already owns the id. Replace takes the id over
    /// instead.
    /// </summary>
    Rejected,
}
