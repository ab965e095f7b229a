namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// How an argument renders: a localized name plus a kind that decides the number's
/// form.
/// </summary>
public enum CauseArgumentKind
{
    /// <summary>Words, identifiers and names: occupant names, grid words, standing tiers.</summary>
    Text,

    /// <summary>Integer counts at attribute scale: necessity points, owed points.</summary>
    Count,

    /// <summary>Integer amounts at money scale: rent cents, oven-entry cents.</summary>
    Amount,
}
