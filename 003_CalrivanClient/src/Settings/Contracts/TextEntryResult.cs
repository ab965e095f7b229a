namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// Result of a plain-text entry prompt: the entered text, or a cancellation.
/// </summary>
public readonly record struct TextEntryResult(string? Text, bool Cancelled)
{
    /// <summary>Modal dismissed: nothing to submit.</summary>
    public static TextEntryResult Cancel => new(null, true);

    /// <summary>
    /// Text is stored as passed, so check Cancelled, not Text, to tell a dismissal apart.
    /// </summary>
    public static TextEntryResult Accept(string text) => new(text, false);
}
