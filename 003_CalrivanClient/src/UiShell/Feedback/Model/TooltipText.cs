using System;
using System.Text.RegularExpressions;
using Calrivan.Client.Localization.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// Turns a tooltip's authored text into its displayed text: each "{key:action}" is replaced
/// by the text the player must press to perform the bound action, resolved through the
/// current input bindings (REQ-UI-057). Naming the key here, not at the call site, is the
/// point -- a hard-coded letter goes stale the moment the action is rebound
/// (REQ-UI-049 .. REQ-UI-051).
/// </summary>
public static class TooltipText
{
    /// <summary>
    /// The localization key a key reference renders through when its action is unbound (REQ-UI-057).
    /// </summary>
    public const string Unbound = "unbound";

    /// <summary>
    /// The action is one or more characters with no brace or whitespace, so "{key:}" or "{key:
    /// jump}" stays as literal text. A match that runs past 250 ms throws
    /// RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex KeyPlaceholder = new(
        @"\{key:(?<action>[^{}\s]+)\}",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Replaces every "{key:action}" in <paramref name="text"/> with the text
    /// <paramref name="keyName"/> names for it (REQ-UI-057). An action with nothing
    /// bound renders as the localized <see cref="Unbound"/>, so the sentence still reads as complete.
    /// </summary>
    public static string ReplaceKeys(string text, ILocalizer localizer, Func<string, string> keyName) =>
        KeyPlaceholder.Replace(text, match => KeyText(match.Groups["action"].Value, localizer, keyName));

    /// <summary>
    /// The bound action's own text, or <see cref="Unbound"/> when it has none -- an empty
    /// pressable name renders as that word rather than as a gap in the sentence (REQ-UI-057).
    /// </summary>
    private static string KeyText(string actionId, ILocalizer localizer, Func<string, string> keyName)
    {
        // A null or empty result from keyName counts as unbound. Any other string, even
        // whitespace, is shown exactly as given.
        var key = keyName(actionId);
        return string.IsNullOrEmpty(key) ? localizer.Get(Unbound) : key;
    }
}
