namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>What a tooltip shows: plain text, or a factory for a rich panel.</summary>
public sealed record TooltipContent(string? Text, object? RichFactory)
{
    /// <summary>
    /// A factory makes content rich even when Text is also set.
    /// </summary>
    public bool IsRich => RichFactory != null;
}
