/*
 * Decides how many monsters each encounter group spawns for a party size and weighs that against
 * the unscaled counts to give a kill-value share. Only the biggest group in a slot scales, with
 * ties going to the group listed first; other groups keep their count. Every count is capped at
 * 16.
 */
using System;
using System.Collections.Generic;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

internal static class EncounterPacks
{
    private const int MaxMonsters = 16;
    private const int MaxParty = 4;

    /// <summary>
    /// Unscaled groups keep their count. A solo party shrinks the group through SoloCount, though
    /// bosses stay whole. Larger parties add ExtraMonsters for the whole slot: groups of 3 and 2 in
    /// one slot pass 5.
    /// </summary>
    public static int Spawned(
        IReadOnlyList<EncounterFile.Group> groups, EncounterFile.Group g, int party, DescentScaling scaling, bool boss)
    {
        if (!Biggest(groups, g))
            return Math.Min(g.Count, MaxMonsters);
        if (party <= 1)
            return Math.Min(boss ? g.Count : scaling.SoloCount(g.Count), MaxMonsters);
        return Math.Min(
            g.Count + scaling.ExtraMonsters(PackSize(groups, g.Slot), party),
            MaxMonsters);
    }

    /// <summary>
    /// Party must be 1 to 4; one player always gets Whole. Each group counts in both sums, weighted
    /// by its rank's kill value: unscaled in total, scaled in scaled. A rank of 2 or more counts as
    /// a boss.
    /// </summary>
    public static KillShare ShareOf(
        this DescentAct act,
        IReadOnlyList<EncounterFile.Group> groups,
        int party,
        IReadOnlyDictionary<string, MonsterSpeciesDef> species,
        RunEconomyDef economy)
    {
        if (party is < 1 or > MaxParty)
            throw new ArgumentOutOfRangeException(nameof(party));
        if (party == 1)
            return KillShare.Whole;

        long total = 0, scaled = 0;
        foreach (var g in groups)
        {
            if (!species.TryGetValue(g.Species, out var def))
                throw new ArgumentException($"descent act: unknown species '{g.Species}'");
            var value = (long)economy.KillValue(def.Rank);
            total += value * Math.Min(g.Count, MaxMonsters);
            scaled += value * Spawned(groups, g, party, act.Scaling, (int)def.Rank >= 2);
        }

        // A zero total, from no groups or zero kill values, gives Whole rather than a share over
        // nothing.
        return total == 0 ? KillShare.Whole : new KillShare(total, scaled);
    }

    public static int PackSize(IReadOnlyList<EncounterFile.Group> groups, string slot)
    {
        int size = 0;
        foreach (var g in groups)
            if (g.Slot == slot)
                size += g.Count;
        return size;
    }

    /// <summary>
    /// Groups equal to g are skipped. Among equal counts, IndexOf finds the first match, so the
    /// earlier group wins.
    /// </summary>
    public static bool Biggest(IReadOnlyList<EncounterFile.Group> groups, EncounterFile.Group g)
    {
        foreach (var other in groups)
        {
            if (other.Slot != g.Slot || other.Equals(g))
                continue;
            if (other.Count > g.Count)
                return false;
            if (other.Count == g.Count && IndexOf(groups, other) < IndexOf(groups, g))
                return false;
        }
        return true;
    }

    private static int IndexOf(IReadOnlyList<EncounterFile.Group> groups, EncounterFile.Group g)
    {
        for (var i = 0; i < groups.Count; i++)
            if (groups[i].Equals(g))
                return i;
        return -1;
    }
}
