using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Onboarding.Model;

/// <summary>The first objective's contract; the island fixture must keep these true.</summary>
public static class FirstObjective
{
    /// <summary>
    /// The same text as OnboardingStrings.FirstObjective.
    /// </summary>
    public const string Text = "Talk to Inga by the farmstead hearth";
    public const string MapPlace = "b6";
    public const string Quest = "tardale:first_steps";

    /// <summary>Opening quests, in the order they are shown.</summary>
    public static IReadOnlyList<string> Opening { get; } = new[] { "tardale:first_steps", "tardale:quiet_kilns" };
}

/// <summary>
/// The HUD's map row is an area counter keyed by definition; this map's opening
/// names are exact. A reuse of an area (another camp elsewhere some day) must
/// not light this dot, which is the same honest-marker rule the smith dot follows.
/// </summary>
public static class ExactPlaces
{
    /// <summary>Areas that can stand for this place exactly.</summary>
    public static string? DefOf(string mapPlace) =>
        Defs.TryGetValue(mapPlace, out string? id) ? id : null;

    /// <summary>
    /// Place given to a quest step with no area; through Defs it is the charcoal camp.
    /// </summary>
    public const string NoArea = "v2";

    /// <summary>
    /// Ordinal keys: place names match exactly, case included.
    /// </summary>
    private static readonly Dictionary<string, string> Defs = new(System.StringComparer.Ordinal)
    {
        // The hearth inside the farmstead courtyard.
        ["b6"] = "tardale:farmstead_hearth",
        // The charcoal camp.
        ["v2"] = "tardale:charcoal_camp",
    };
}

/// <summary>
/// What the character is to do next, read from the quests they hold: an active
/// quest's current step gives the text and the place. The null answer means
/// there is nothing to show.
/// </summary>
public static class ObjectiveFromQuests
{
    /// <summary>The preferred quest's line when it is held, else the first
    /// line of <see cref="All"/>.</summary>
    public static Line? From(
        IReadOnlyDictionary<uint, QuestRowEntry> rows,
        IReadOnlyList<QuestDef> defs,
        uint? prefer = null)
    {
        IReadOnlyList<Line> held = All(rows, defs);
        foreach (Line line in held)
        {
            // Matched by quest hash. A preferred quest that is not held falls through to the first
            // line.
            if (prefer is { } p && line.Quest == p)
            {
                return line;
            }
        }

        // Null when no quest is active at a valid step.
        return held.Count > 0 ? held[0] : null;
    }

    /// <summary>Every held quest's current line, opening ones first, the rest in definition order.</summary>
    public static IReadOnlyList<Line> All(
        IReadOnlyDictionary<uint, QuestRowEntry> rows,
        IReadOnlyList<QuestDef> defs)
    {
        List<(int Rank, Line Line)> opening = new();
        List<Line> rest = new();
        foreach (QuestDef def in defs)
        {
            // Skipped: quests with no row, quests whose status is not 1, and quests whose step is
            // past the last defined step.
            if (!rows.TryGetValue(def.Hash, out QuestRowEntry row) || row.Status != 1
                || row.Step >= def.Steps.Count)
            {
                continue;
            }

            QuestStep step = def.Steps[(int)row.Step];
            Line line = new(step.Text, step.Area.Length > 0 ? step.Area : ExactPlaces.NoArea, def.Hash, row.Step);
            // Rank is the index in FirstObjective.Opening: first_steps is 0, quiet_kilns is 1, and
            // any other quest is -1.
            int r = IndexOf(FirstObjective.Opening, def.Id);
            if (r >= 0)
            {
                opening.Add((r, line));
            }
            else
            {
                rest.Add(line);
            }
        }

        // Opening quests follow Opening's order whatever their order in defs. The rest keep
        // definition order.
        opening.Sort((a, b) => a.Rank.CompareTo(b.Rank));
        List<Line> all = new(opening.Count + rest.Count);
        foreach ((_, Line line) in opening)
        {
            all.Add(line);
        }

        all.AddRange(rest);
        return all;
    }

    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        for (int i = 0; i < ids.Count; i++)
        {
            if (ids[i] == id)
            {
                return i;
            }
        }

        return -1;
    }

    public readonly record struct Line(string Text, string Place, uint Quest, int Step);
}
