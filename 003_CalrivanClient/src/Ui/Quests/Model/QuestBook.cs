using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.Client.Ui.Onboarding.Model;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Quests.Model;

/// <summary>The journey readout: which quests are tracked on the HUD, and
/// each quest's current step written out as a legible list of ways. Nothing
/// here is rules. The server's rows say where a quest stands, and this only
/// writes down which steps are done and which are next.</summary>
public sealed class QuestBook
{
    /// <summary>
    /// Also the prefix of the localisation keys the ui.quests lines are built from.
    /// </summary>
    public const string Module = "quests";
    public const int MaxTracked = 3;
    private readonly IReadOnlyList<QuestDef> _defs;
    private readonly List<uint> _tracked = [];
    /// <summary>
    /// Quests already offered to the HUD list while active. A quest the player untracks stays off
    /// until it stops being active and comes back.
    /// </summary>
    private readonly HashSet<uint> _seen = [];

    /// <param name="defs">The shared quest manifest.</param>
    public QuestBook(IReadOnlyList<QuestDef> defs) => _defs = defs;

    /// <summary>The quest manifest, for a caller that already holds a book.</summary>
    public IReadOnlyList<QuestDef> Defs => _defs;

    /// <summary>Bumps when the tracked set changes, so the HUD knows when
    /// to set it again.</summary>
    public int Version { get; private set; }

    /// <summary>Puts a quest on the HUD list, and keeps it to the three the
    /// panel has room to write down. Newest first.</summary>
    public void Track(uint quest)
    {
        // Removing first keeps a quest from being listed twice, so tracking one already on the
        // list just moves it to the front.
        _tracked.Remove(quest);
        _tracked.Insert(0, quest);
        // Only one can be over the limit at a time, so dropping the oldest is enough.
        if (_tracked.Count > MaxTracked)
            _tracked.RemoveAt(_tracked.Count - 1);
        Version++;
    }

    public void Untrack(uint quest)
    {
        // Version bumps even when the quest was not on the list.
        _tracked.Remove(quest);
        Version++;
    }

    /// <summary>Whether a quest is on the HUD list once the list has
    /// followed this row set.</summary>
    public bool IsTracked(IReadOnlyDictionary<uint, QuestRowEntry> rows, uint quest) => Tracked(rows).Contains(quest);

    /// <summary>Drops what the character has finished or given up, and picks
    /// up what they have just been given, so the HUD follows the world
    /// without anyone having to manage it.</summary>
    public List<uint> Tracked(IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        // Sync edits the stored list. The filter below still runs because Sync skips an empty map,
        // and then nothing counts as active. An empty map shows an empty HUD but keeps the stored
        // list for when rows arrive.
        Sync(rows);
        var kept = new List<uint>(MaxTracked);
        foreach (var q in _tracked)
            if (Active(rows, q)) kept.Add(q);
        return kept;
    }

    private void Sync(IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        // An empty map says nothing yet, so the list is left as it is.
        if (rows.Count == 0) return;
        // Inactive quests go first, so newly given quests can fill the freed room in the same
        // pass.
        _tracked.RemoveAll(q => !Active(rows, q));
        // The seen mark is set before the room check, so a quest given while the list is full is
        // never added later on its own.
        foreach (var line in ObjectiveFromQuests.All(rows, _defs))
            if (_seen.Add(line.Quest) && _tracked.Count < MaxTracked)
                _tracked.Add(line.Quest);
        // Forgetting inactive quests lets a quest that becomes active again be picked up anew.
        _seen.RemoveWhere(q => !Active(rows, q));
    }

    private static bool Active(IReadOnlyDictionary<uint, QuestRowEntry> rows, uint quest)
        => rows.TryGetValue(quest, out var r) && r.Status == ProgressStatus.Active;

    public int IndexOf(uint hash)
    {
        for (int i = 0; i < _defs.Count; i++)
            if (_defs[i].Hash == hash) return i;
        // -1 when the hash is not in the manifest.
        return -1;
    }

    /// <summary>Every quest the character has taken, in manifest order, with
    /// the finished ones last.</summary>
    public IReadOnlyList<QuestEntry> Entries(IReadOnlyDictionary<uint, QuestRowEntry> rows, QuestText text)
    {
        var taken = new List<QuestEntry>();
        var done = new List<QuestEntry>();
        foreach (var d in _defs)
        {
            // A missing or Locked row means the quest was never taken, so it is not listed.
            if (!rows.TryGetValue(d.Hash, out var r) || r.Status == ProgressStatus.Locked) continue;
            (r.Status == ProgressStatus.Done ? done : taken).Add(Entry(d, r, text));
        }
        // Each group keeps manifest order, and finished quests come after every open one.
        taken.AddRange(done);
        return taken;
    }

    public static QuestEntry Entry(QuestDef d, QuestRowEntry row, QuestText text)
    {
        bool finished = row.Status == ProgressStatus.Done;
        // The step is clamped so a server step past the manifest's end gives no ways and an empty
        // message, not an out-of-range read.
        int step = finished ? d.Steps.Count : Math.Min((int)row.Step, d.Steps.Count);
        string message = finished
            ? text.T("ui.quests.done_line")
            : step < d.Steps.Count ? text.T(d.Steps[step].Text) : "";
        // Before the first step is done, the beat names who gave the quest.
        string beat = step > 0 ? text.T(d.Steps[step - 1].Text) : text.F("ui.quests.taken_from", Giver(d, text));
        var ways = new List<QuestWayView>();
        string area = "";
        if (!finished && step < d.Steps.Count)
        {
            var current = d.Steps[step];
            // k runs across all ways of the step, because the counters are one flat list of slots.
            // With ways [[a, b], [c]], c reads slot 2.
            int k = 0;
            foreach (var way in current.Ways)
            {
                var lines = new List<string>();
                bool all = true;
                foreach (var o in way)
                {
                    // Deliver reads the bag, not a counter, but still uses up its slot in k.
                    int have = o.Kind == QuestObjectiveKind.Deliver
                        ? text.Bag(o.TargetHash)
                        : row.Counters is { } c && k < c.Length ? c[k] : 0;
                    k++;
                    all &= have >= Math.Max(1, o.Count);
                    lines.Add(Objective(o, have, text));
                }
                // A way with no objectives is never shown as done.
                ways.Add(new QuestWayView(lines, all && way.Count > 0));
            }
            // A last step with nothing left to do still tells the player where to hand the quest
            // in. That line is never marked done.
            if (current.Ways.Count == 0 && step == d.Steps.Count - 1 && d.TurnInNpc is { } end)
                ways.Add(new QuestWayView([text.F("ui.quests.way.turn_in", Name(end, text))], false));
            area = current.Area.Length > 0 ? text.Area(current.Area) : "";
        }
        var trail = new List<string>();
        for (int i = 0; i < step && i < d.Steps.Count; i++)
            trail.Add(text.T(d.Steps[i].Text));
        return new QuestEntry(d.Hash, d.Id, text.T(d.Title), Giver(d, text), finished, step, d.Steps.Count,
            message, beat, ways, trail, area, Reward(d, text))
        {
            RewardItems = d.Items
        };
    }

    /// <summary>One bullet, told in the player's terms, with the count where
    /// more than one is asked for.</summary>
    public static string Objective(QuestObjective o, int have, QuestText text)
    {
        int need = Math.Max(1, o.Count);
        string line = o.Kind switch
        {
            QuestObjectiveKind.Talk => text.F("ui.quests.way.talk", Name(o.Target, text)),
            QuestObjectiveKind.Kill => text.F("ui.quests.way.kill", text.Species(o.Target)),
            QuestObjectiveKind.CampClear => text.T("ui.quests.way.camp_clear"),
            QuestObjectiveKind.Gather => text.F("ui.quests.way.gather", text.Item(o.TargetHash)),
            QuestObjectiveKind.Deliver => text.F("ui.quests.way.deliver", text.Item(o.TargetHash)),
            QuestObjectiveKind.Interact => text.T("ui.quests.way.interact"),
            QuestObjectiveKind.PerfectGuard => text.T("ui.quests.way.perfect_guard"),
            QuestObjectiveKind.Kindle => text.T("ui.quests.way.kindle"),
            QuestObjectiveKind.VillageLit => text.T("ui.quests.way.village_lit"),
            QuestObjectiveKind.DungeonFloor => text.T("ui.quests.way.dungeon_floor"),
            QuestObjectiveKind.Craft => text.F("ui.quests.way.craft", text.Item(o.TargetHash)),
            QuestObjectiveKind.Fish => o.TargetHash == 0
                ? text.T("ui.quests.way.fish_any")
                : text.F("ui.quests.way.fish", text.Item(o.TargetHash)),
            QuestObjectiveKind.Hold => text.F("ui.quests.way.hold", text.Species(o.Species)),
            _ => text.T("ui.quests.way.mark")
        };
        // Have is capped, so 7 of 5 reads "(5/5)". Invariant culture keeps the digits the same in
        // every locale.
        if (need > 1) line += string.Create(CultureInfo.InvariantCulture, $" ({Math.Min(have, need)}/{need})");
        return line;
    }

    private static string Giver(QuestDef d, QuestText text) =>
        d.Giver is { } g ? Name(g, text) : d.TurnInNpc is { } t ? Name(t, text) : "";

    private static string Name(string npc, QuestText text)
    {
        string n = text.Npc(npc);
        // An NPC with no localised name still shows a readable label.
        return n.Length > 0 ? n : text.T("npc.unknown");
    }

    /// <summary>The reward paid at the end, as one comma-joined line: coins,
    /// items with their counts, and experience.</summary>
    public static string Reward(QuestDef d, QuestText text)
    {
        var parts = new List<string>();
        if (d.Coins > 0) parts.Add(CoinText.Format(d.Coins));
        foreach (var reward in d.Items)
            parts.Add(reward.Count <= 1
                ? text.Item(reward.Hash)
                : string.Create(CultureInfo.InvariantCulture, $"{text.Item(reward.Hash)} x{reward.Count}"));
        if (d.Xp > 0) parts.Add(text.F("ui.quests.xp", d.Xp));
        return string.Join(", ", parts);
    }
}
