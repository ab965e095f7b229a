using System;
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests.Model;

/// <param name="Kind">Which call this names.</param>
/// <param name="Village">The village's hash, or the quest's for
/// <see cref="Calrivan.Client.Ui.Quests.Model.QuestPromptKind.Point"/>, or the place's for
/// <see cref="Calrivan.Client.Ui.Quests.Model.QuestPromptKind.Secret"/>.</param>
/// <param name="Index">The kiln position for <see cref="Calrivan.Client.Ui.Quests.Model.QuestPromptKind.Kiln"/>,
/// the objective's position in the quest step for
/// <see cref="Calrivan.Client.Ui.Quests.Model.QuestPromptKind.Point"/>, and nothing else.</param>
public readonly record struct QuestPrompt(QuestPromptKind Kind, uint Village, int Index);

/// <summary>The nearest place that is still asking something of this
/// character. Deliberately a guide, not a second rules engine: it ranks by
/// distance and leaves every accept to the server's own validation.</summary>
public static class VillagePrompt
{
    /// <summary>How far inside a place's own reach the character must be
    /// before the prompt appears.</summary>
    public const int Margin = 200;

    public static QuestPrompt Pick(IReadOnlyList<VillageDef> villages,
        IReadOnlyDictionary<uint, VillageRowEntry> rows, bool brand,
        IReadOnlyList<QuestDef> quests, IReadOnlyDictionary<uint, QuestRowEntry> questRows,
        int x, int y, IReadOnlyList<PlaceDef>? places = null, Func<uint, bool>? found = null,
        bool night = false)
    {
        var best = new QuestPrompt();
        // With nothing in reach, best stays default, whose Kind is None.
        long bestD = long.MaxValue;

        void Offer(int px, int py, int reach, QuestPrompt r)
        {
            // Squares are taken in long because int overflows: dx = 50000 gives 2.5e9.
            long dx = px - x, dy = py - y;
            long d = dx * dx + dy * dy;
            // With a reach of 3000 the prompt shows within 2800.
            reach -= Margin;
            // A tie keeps the earlier offer, so villages come before quest points and quest points
            // before places.
            if (d > (long)reach * reach || d >= bestD) return;
            (bestD, best) = (d, r);
        }

        foreach (var v in villages)
        {
            if (rows.TryGetValue(v.Hash, out var row))
            {
                // A village with no row offers nothing. Without the brand only Kindle is offered,
                // and with it only kilns.
                if (!brand && (VillageState)row.State == VillageState.Cold) Offer(v.FrameX, v.FrameY, 3000, new(QuestPromptKind.Kindle, v.Hash, -1));
                if (brand)
                    for (int k = 0; k < v.Kilns.Count; k++)
                        if ((row.Kilns >> k & 1) == 0) Offer(v.Kilns[k].Item1, v.Kilns[k].Item2, 3000, new(QuestPromptKind.Kiln, v.Hash, k));
            }
        }

        foreach (var q in quests)
        {
            if (!questRows.TryGetValue(q.Hash, out var row) || row.Status != ProgressStatus.Active
                || row.Step >= q.Steps.Count) continue;
            var objectives = q.Steps[(int)row.Step].Objectives;
            for (int i = 0; i < objectives.Count; i++)
            {
                var o = objectives[i];
                // Here counters are read by the objective's index in Objectives, and that index is
                // what the prompt returns.
                int have = row.Counters is { } c && i < c.Length ? c[i] : 0;
                if (o.Kind == QuestObjectiveKind.Interact && have < o.Count)
                    Offer(o.X, o.Y, 3000, new(QuestPromptKind.Point, q.Hash, i));
            }
        }

        // Places are offered only when both the list and the found check are given.
        if (places is not null && found is not null)
            for (int i = 0; i < places.Count; i++)
            {
                var p = places[i];
                if (p.Kind != PlaceKind.Secret) continue;
                // A place that only shows at night waits for the night.
                if (!night && p.Reward.Night) continue;
                if (!found(p.Hash)) Offer(p.X, p.Y, p.RadiusMm, new(QuestPromptKind.Secret, p.Hash, -1));
            }

        return best;
    }
}
