using System.Collections.Generic;

namespace Calrivan.World.Ports;

/// <summary>One readable step: its player-facing text, its area, and its satisfaction, carried as Ways. A way is the objectives of one alternative path; the step is satisfied by any one way, and a way needs all of its objectives.</summary>
public sealed record QuestStep
{
    public string Text { get; init; }

    public string Area { get; init; }

    public IReadOnlyList<IReadOnlyList<QuestObjective>> Ways { get; init; }

    public IReadOnlyList<QuestObjective> Objectives { get; } // Ways flattened: every way's objectives, in order

    /// <summary>
    /// Objectives is built only here, so a with-expression that replaces Ways leaves Objectives as
    /// it was.
    /// </summary>
    public QuestStep(string Text, string Area, IReadOnlyList<IReadOnlyList<QuestObjective>> Ways)
    {
        this.Text = Text; this.Area = Area; this.Ways = Ways;
        Objectives = Flatten(Ways);
    }

    /// <summary>
    /// Mirrors the positional shape; Objectives is derived and not part of it.
    /// </summary>
    public void Deconstruct(out string Text, out string Area, out IReadOnlyList<IReadOnlyList<QuestObjective>> Ways)
    {
        Text = this.Text; Area = this.Area; Ways = this.Ways;
    }

    private static QuestObjective[] Flatten(IReadOnlyList<IReadOnlyList<QuestObjective>> ways)
    {
        var all = new List<QuestObjective>();
        // No ways give an empty Objectives; a null way throws in AddRange.
        foreach (var way in ways) all.AddRange(way);
        return all.ToArray();
    }
}
