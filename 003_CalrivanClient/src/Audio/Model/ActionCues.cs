/*
 * Turns the own player's latest swing, work-step counter, level and quest rows into at most one
 * cue per call. Each method remembers the last value it saw and signals only on a change. It
 * stores the new value even on a quiet call, so a quiet call takes in state without a cue. Quest
 * statuses are kept per quest id, and ids that drop out of the incoming rows are pruned.
 */
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Audio.Model;

public sealed class ActionCues
{
    /// <summary>
    /// Starts at -1 so that the first counter value is treated as fresh, as long as that value is
    /// not -1.
    /// </summary>
    private long _workSteps = -1;
    private int _level = -1;
    private readonly Dictionary<uint, byte> _quests = new();
    private readonly List<uint> _gone = [];
    private SwingResultPacket? _swing;

    /// <summary>A new swing that does not miss plays the cue of the work being gathered.</summary>
    public ActionCue Swing(SwingResultPacket? swing, WorkKind work, bool quiet)
    {
        // Fresh only when a swing is present and differs from the stored one, so the same result
        // seen on later ticks stays silent.
        var fresh = swing is { } s && !s.Equals(_swing);
        _swing = swing;
        // Reading swing.Value is reached only when fresh is true, which means swing is non-null.
        if (quiet || !fresh || swing.Value.Grade == SwingGrade.Miss) return ActionCue.None;
        return work switch
        {
            WorkKind.Chop => ActionCue.GatherChop,
            WorkKind.Forage => ActionCue.GatherForage,
            WorkKind.Mine => ActionCue.GatherMine,
            _ => ActionCue.None,
        };
    }

    /// <summary>Crafting and cooking share one path; the own work picks cooking.</summary>
    public ActionCue Work(long workStepsReceived, WorkStepPacket? step, byte ownWork, bool quiet)
    {
        var fresh = workStepsReceived != _workSteps;
        _workSteps = workStepsReceived;
        if (quiet || !fresh || step is not { Outcome: WorkOutcome.Running or WorkOutcome.Done or WorkOutcome.Cracked })
            return ActionCue.None;
        // An own work value of 4 selects CookWork; any other value selects CraftWork.
        return ownWork == 4 ? ActionCue.CookWork : ActionCue.CraftWork;
    }

    public ActionCue Level(int level, bool quiet)
    {
        // The _level > 0 test keeps the first level seen from counting: -1 then 5 gives no cue,
        // while 5 then 6 gives LevelUp.
        var gained = _level > 0 && level > _level;
        _level = level;
        return quiet || !gained ? ActionCue.None : ActionCue.LevelUp;
    }

    public ActionCue Quests(IReadOnlyDictionary<uint, QuestRowEntry> quests, bool quiet)
    {
        var cue = ActionCue.None;
        foreach (var (quest, row) in quests)
        {
            var known = _quests.TryGetValue(quest, out var before);
            _quests[quest] = row.Status;
            if (quiet || (known && before == row.Status)) continue;
            // QuestComplete overrides QuestAccept within one call, so a quest moving to 1 and
            // another to 2 yield QuestComplete.
            if (row.Status == 2) cue = ActionCue.QuestComplete;
            else if (row.Status == 1 && cue == ActionCue.None) cue = ActionCue.QuestAccept;
        }
        // Every incoming id was just stored, so a larger stored count means some stored ids are
        // missing from the input.
        if (_quests.Count > quests.Count) Forget(quests);
        return cue;
    }

    private void Forget(IReadOnlyDictionary<uint, QuestRowEntry> quests)
    {
        // Ids are collected in a reused list first because removing from _quests while enumerating
        // its keys would throw.
        _gone.Clear();
        foreach (var quest in _quests.Keys)
            if (!quests.ContainsKey(quest)) _gone.Add(quest);
        foreach (var quest in _gone) _quests.Remove(quest);
    }
}
