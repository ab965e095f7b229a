using System;
using System.Globalization;

namespace Calrivan.Client.Ui.Quests.Model;

public sealed class QuestText
{
    /// O nome do NPC; vazio por omissão.
    public System.Func<string, string> Npc { get; init; } = _ => "";
    public required Func<string, string> T { get; init; }
    /// <summary>
    /// Invariant culture, so numbers in args never take the player's locale separators.
    /// </summary>
    internal string F(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(key), args);

    /// O nome do item pelo hash; sem tradução, "#hash".
    public Func<uint, string> Item{get;init;}= h=> "#" + h.ToString(CultureInfo.InvariantCulture);

    /// Quantos há na mochila pelo mesmo hash; 0 por omissão.
    public Func<uint, int> Bag{get;init;}= _=> 0;
    /// <summary>
    /// Identity by default: the raw species string is shown.
    /// </summary>
    public Func<string,string> Species{get;init;}= s=> s;
    /// O nome da área; vazio por omissão.
    public Func<string,string> Area{get;init;}= _=> "";
}
