using System.Collections.Generic;

namespace Calrivan.Client.Localization.Contracts;

/// <summary>
/// This takes list names, so a caller picks which lists apply per call.
/// </summary>
public interface IProfanityFilter
{
    /// <summary>Censors player-entered text against the named lists.</summary>
    string Censor(string text, IReadOnlyList<string> listNames);
}
