using Godot;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// One window's place and size, remembered – where an overlay was last parked,
/// the size the pilot last gave it, and whether it is docked (docked unless
/// set otherwise).
/// </summary>
public sealed record WindowRecord(Vector2 AnchoredPosition, Vector2 PreferredSize)
{
    /// <summary>
    /// Records made only through the constructor are always docked.
    /// </summary>
    public bool Docked { get; init; } = true;
}
