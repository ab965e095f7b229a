namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// The overlay's font size and padding after the display-scale multiply.
/// At unity scale the styling is identity.
/// </summary>
public readonly record struct PerfStyle(
    int FontSize,
    int Padding,
    int VerticalPadding,
    int Margin);
