using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>Turning the facts a screen already keeps into the lines its log says — on the client,
/// because the client is the one that knows its own screen's history.</summary>
public static class GameLogEntries
{
    /// <summary>A packet that says the pile is gone — "somebody earlier": whoever took it sent
    /// their own line, and <paramref name="entry"/> comes back empty.</summary>
    public static bool FromLoot(in LootGrantedPacket p, out GameLogEntry entry)
    {
        entry = p.IsPileGone ? default : new GameLogEntry(GameLogKind.Loot, p.Item.Count, p.Source, p.Rarity, !p.InBag) { Item = p.Item };
        return !p.IsPileGone;
    }

    /// <summary>One strike. <paramref name="self"/> is this player's entity; <paramref name="other"/>
    /// is the creature on the other end of it — the one we are linked to when it was a hit of ours,
    /// the attacker when we were the one struck.</summary>
    public static bool FromCombat(in CombatEvent e, uint self, uint other, out GameLogEntry entry)
    {
        entry = default;
        // A wipe is reported whoever the attacker and target were.
        if (e.Outcome == CombatOutcome.Wipe)
        {
            entry = new(GameLogKind.Wipe);
            return true;
        }

        // Our own strike on an immune target is not reported here; it falls through to the target
        // check below.
        if (e.Attacker == self && !e.Immune
            && e.Outcome is CombatOutcome.Hit or CombatOutcome.Crit or CombatOutcome.Kill or CombatOutcome.KillCrit)
        {
            bool kill = e.Outcome is CombatOutcome.Kill or CombatOutcome.KillCrit;
            entry = new(kill ? GameLogKind.Killed : GameLogKind.Hit, e.Damage, other, (byte)e.Affinity, e.Crit);
            return true;
        }
        // Strikes between other creatures give no line.
        if (e.Target != self)
            return false;

        GameLogKind? k = e.Outcome switch
        {
            CombatOutcome.Struck or CombatOutcome.Death or CombatOutcome.Timeout => GameLogKind.Struck,
            CombatOutcome.Miss or CombatOutcome.Blocked or CombatOutcome.Out or
                 CombatOutcome.Immune or CombatOutcome.Counter => GameLogKind.Guarded,
            CombatOutcome.Expired => GameLogKind.PetGone,
            CombatOutcome.Revived => GameLogKind.Revived,   // no damage to print — nothing was struck
            _ => null,
        };
        if (k is null)
            return false;
        // The outcome is passed along, so the log can tell a miss from a block or a counter.
        entry = k == GameLogKind.Revived ? new(k.Value) : new(k.Value, e.Damage, other, (byte)e.Outcome);
        return true;
    }

    /// <summary>Level ups and XP between two snapshots — at most two lines (a level‑up report can
    /// also say the fill that did not finish it), written into <paramref name="into"/>.</summary>
    public static int FromStats(in StatsPacket before, in StatsPacket now, Span<GameLogEntry> into)
    {
        int n = 0;
        // level loss is no xp either way; what lies between is stats, not grind.
        long dx = now.Level > before.Level ? before.XpToNext - before.Xp + now.Xp
                : now.Level == before.Level ? now.Xp - before.Xp : 0;
        // Across a level-up the gain is the rest of the old bar plus the new fill: Xp 80 of 100,
        // then 30 at the next level, gives 20 + 30 = 50.
        if (dx > 0)
            into[n++] = new(GameLogKind.Xp, (int)Math.Min(dx, int.MaxValue));
        // The xp line always comes before the level line, so into must have room for two entries.
        if (now.Level > before.Level)
            into[n++] = new(GameLogKind.Level, now.Level);
        return n;
    }

    /// <summary>A skill's level or xp moving between two sightings. Only what was earned is
    /// reported — a new level first, otherwise the xp gained within the same level.</summary>
    public static bool FromSkill(in SkillXpEntry before, in SkillXpEntry now, out GameLogEntry entry)
    {
        entry = now.Level > before.Level ? new(GameLogKind.SkillLevel, now.Level, now.Skill)
              : now.Level == before.Level && now.Xp > before.Xp ? new(GameLogKind.SkillXp, (int)(now.Xp - before.Xp), now.Skill)
              : default;
        return entry.Kind != 0;
    }

    /// <summary>A quest row between two sightings: finished, newly taken, or moved on a step;
    /// otherwise silent.</summary>
    public static bool FromQuest(QuestRowEntry? before, in QuestRowEntry now, out GameLogEntry entry)
    {
        entry = default;
        // Only the change into finished reports, so later sightings of a done row stay silent. A
        // row first seen finished reports done, not taken.
        if (now.Status == 2 && before?.Status != 2)
            entry = new GameLogEntry(GameLogKind.QuestDone, now.Step, now.Quest);
        else if (now.Status == 1 && before is null)
            entry = new GameLogEntry(GameLogKind.QuestTaken, now.Step, now.Quest);
        else if (now.Status == 1 && before is { } l && now.Step > l.Step)
            entry = new GameLogEntry(GameLogKind.QuestStep, now.Step, now.Quest);
        return entry.Kind != 0;
    }
}
