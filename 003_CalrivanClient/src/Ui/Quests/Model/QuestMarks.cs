using System;
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests.Model;

/// <summary>The quest marks worn over NPCs, taken off what the server says.
/// "!" on someone who would give a quest a character has not had, "?" on
/// whoever a character's step is waiting on. The requirements and the step
/// are read off the server's rows.</summary>
public static class QuestMarks
{
    /// <summary>What the viewer can take from boards, whatever their row
    /// says about it.</summary>
    public static HashSet<uint> BoardQuests(IEnumerable<NoticeBoardDef> boards)
    {
        var hashes = new HashSet<uint>();
        foreach (var b in boards)
            foreach (var r in b.Requests)
                hashes.Add(r.Quest.Hash);
        return hashes;
    }

    /// <summary>The marked names and their kind. A giver that is also who may
    /// be turned back in to keeps whichever is more urgent, so the "!" does
    /// not hide a return the quest is already asking for.</summary>
    public static Dictionary<string, QuestMarkKind> For(
        IReadOnlyDictionary<uint, QuestRowEntry> rows, IReadOnlyList<QuestDef> defs,
        Func<uint, int> bag, IReadOnlySet<uint> boardQuests)
    {
        var marks = new Dictionary<string, QuestMarkKind>(StringComparer.Ordinal);
        // With 16 or more active quests no "!" is raised, though progress and ready marks still
        // show.
        bool room = ActiveCount(rows) < 16;
        foreach (var d in defs)
        {
            if (!rows.TryGetValue(d.Hash, out var row) || row.Status == ProgressStatus.Locked)
            {
                // Board quests are taken from boards, so they raise no "!" over their giver. Every
                // required quest must be Done.
                if (d.Giver is { } giver && room && !boardQuests.Contains(d.Hash) && RequiresDone(d, rows))
                    Raise(marks, giver, QuestMarkKind.Available);
                continue;
            }
            // Done quests and rows whose step is past the manifest mark nobody.
            if (row.Status != ProgressStatus.Active || row.Step >= d.Steps.Count) continue;
            var step = d.Steps[(int)row.Step];
            TalkTargets(marks, step, row);
            if (d.TurnInNpc is { } end)
            {
                bool last = row.Step == d.Steps.Count - 1;
                // Ready appears only on the last step once a way is met. Earlier steps show
                // progress over the hand-in NPC.
                Raise(marks, end,
                    last && StepMet(step, row, bag) ? QuestMarkKind.Ready : QuestMarkKind.Progress);
            }
        }
        return marks;
    }

    /// <summary>Whether some way through a step is finished. A step with no
    /// ways is met as it stands.</summary>
    public static bool StepMet(QuestStep step, QuestRowEntry row, Func<uint, int> bag)
    {
        if (step.Ways.Count == 0) return true;
        int k = 0;
        foreach (var way in step.Ways)
        {
            bool met = true;
            foreach (var o in way)
            {
                // k counts slots across all ways in order, the same flat layout QuestBook.Entry
                // reads.
                if (Have(o, row, k, bag) < o.Count) met = false;
                k++;
            }
            if (met) return true;
        }
        return false;
    }

    /// <summary>Marks everyone a talk in the step is still waiting on.</summary>
    private static void TalkTargets(Dictionary<string, QuestMarkKind> marks, QuestStep step, QuestRowEntry row)
    {
        int k = 0;
        foreach (var o in step.Objectives)
        {
            if (o.Kind == QuestObjectiveKind.Talk
                && Have(o, row, k, _ => 0) < Math.Max(1, o.Count))
                Raise(marks, o.Target, QuestMarkKind.Ready);
            k++;
        }
    }

    /// <summary>What one objective has been given, read off the slot the
    /// server keeps or the bag the player carries it in.</summary>
    private static int Have(QuestObjective o, QuestRowEntry row, int k, Func<uint, int> bag)
        => o.Kind == QuestObjectiveKind.Deliver
            ? bag(o.TargetHash) : row.Counters is { } c && k < c.Length ? c[k] : 0;

    private static bool RequiresDone(QuestDef d, IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        foreach (var req in d.Requires)
            if (!rows.TryGetValue(ContentId.Hash(req), out var r) || r.Status != ProgressStatus.Done)
                return false;
        return true;
    }

    private static int ActiveCount(IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        int n = 0;
        foreach (var r in rows.Values)
            if (r.Status == ProgressStatus.Active) n++;
        return n;
    }

    private static void Raise(Dictionary<string, QuestMarkKind> marks, string npc, QuestMarkKind kind)
    {
        // The kinds rank by enum order, Progress < Available < Ready. Reordering QuestMarkKind
        // changes which mark wins.
        if (!marks.TryGetValue(npc, out var existing) || existing < kind) marks[npc] = kind;
    }
}
