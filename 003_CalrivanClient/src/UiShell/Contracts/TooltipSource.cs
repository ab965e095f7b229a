using System.Diagnostics.CodeAnalysis;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Identity envelope for a tooltip-producing control.
/// </summary>
///   <param name="Text">Canonical plain-text content.</param>
///   <param name="Context">Optional secondary wording.</param>
///   <param name="GlobalTextId">Optional canonical text identifier.</param>
public sealed record TooltipSource(
    string Text,
    string? Context = null,
    string? GlobalTextId = null
);
