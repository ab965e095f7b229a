using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// The talent content, resolved against its rune book (<c>game-systems.md</c> §Talents). The
/// server is the authority on unlocks and on what its books say — this is the client's copy of
/// the same data, used to label the two trees and to offer a node's residue as a target.
/// </summary>
public sealed class TalentBook
{
    public static readonly TalentBook Empty = new(TalentRulesDef.None, Array.Empty<TalentTreeDef>(), RuneBook.Empty);

    /// <summary>
    /// Keyed by node hash across both trees. A hash listed twice keeps the later tree's node,
    /// because the indexer overwrites instead of throwing.
    /// </summary>
    private readonly Dictionary<uint, (TalentNodeDef Node, int TreeIndex)> _nodes = new();
    private readonly RuneBook _runes;

    public TalentBook(TalentRulesDef rules, IReadOnlyList<TalentTreeDef> trees, RuneBook runes)
    {
        Rules = rules;
        Trees = trees;
        _runes = runes;
        for (int i = 0; i < trees.Count; i++)
            foreach (TalentNodeDef node in trees[i].Nodes)
                _nodes[node.Hash] = (node, i);
    }

    public TalentRulesDef Rules { get; }
    public IReadOnlyList<TalentTreeDef> Trees { get; }

    /// <summary>The shipped books. A content directory that fails to read or parse costs the UI
    /// its labels, not its ability to play.</summary>
    public static TalentBook Shipped()
    {
        // Only read, parse and lookup failures fall back to Empty. Any other exception still
        // propagates.
        try
        {
            Obririx.Sim.Kernel.DefDb db = HgContent.Shipped;
            IReadOnlyList<TalentRulesDef> rules = db.All<TalentRulesDef>("talents");
            // Only the first rules def is used. With none, the rules are TalentRulesDef.None.
            return new TalentBook(
                rules.Count > 0 ? rules[0] : TalentRulesDef.None,
                db.All<TalentTreeDef>("talents"),
                new RuneBook(db.All<RuneDef>("runes")));
        }
        catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException)
        {
            return Empty;
        }
    }

    /// <summary>A node, and the tree it sits in, if the content has it.</summary>
    public (TalentNodeDef Node, int TreeIndex)? Node(uint hash)
        => _nodes.TryGetValue(hash, out (TalentNodeDef, int) hit) ? hit : null;

    /// <summary>The residue column for a node — null when the node's effect is abstract.</summary>
    public RuneDef? CastOf(TalentNodeDef node)
        => node.Cast is { } path ? _runes.Of(ContentId.Hash(path)) : null;

    /// <summary>The points spent in a tree below a tier — what gates the next tier up.</summary>
    public int SpentBelow(TalentSlotState slot, int tree, int tier)
    {
        int spent = 0;
        foreach (TalentRankEntry entry in slot.Ranks)
        {
            // Ranks in nodes the content lacks are skipped. The tier test is strict, so gating
            // tier 3 counts ranks in tiers 1 and 2 only.
            if (Node(entry.Node) is (var def, int inTree)
                && inTree == tree
                && def.Tier < tier)
                spent += entry.Rank;
        }
        return spent;
    }

    /// <summary>Points in a tree at any depth.</summary>
    public int SpentIn(TalentSlotState slot, int tree) => SpentBelow(slot, tree, int.MaxValue);

    /// <summary>
    /// Why a node cannot take the next rank, as the dialog words it (<c>game-systems.md</c>
    /// §Talents) — or null when it can. The server says the same thing; this is the client
    /// explaining a refusal before the packet round-trip, not deciding it.
    /// </summary>
    public string? RankRefusal(TalentSlotState slot, TalentNodeDef node, int level)
    {
        // The tree index comes from the book's entry, and every other field from the node passed
        // in.
        if (Node(node.Hash) is not { } hit || node.Hidden)
            return "talent.unknown";
        // Tiers count from 1, so tier n reads entry n−1. A tier past the listed levels reads as
        // unknown rather than indexing out of range.
        if (node.Tier > Rules.TierLevels.Count)
            return "talent.unknown";
        if (level < Rules.TierLevels[node.Tier - 1])
            return "talent.level";
        if (slot.Rank(node.Hash) >= node.Ranks)
            return "talent.rank";
        if (SpentBelow(slot, hit.TreeIndex, node.Tier) < Rules.TierPoints[node.Tier - 1])
            return "talent.gate";
        // The first failing check is the one worded. Points come last, so a gated node with no
        // points left reports the gate. Spent 5 against 5 available gives "talent.no-points".
        return slot.Spent >= Rules.TalentPointsAt(level) ? "talent.no-points" : null;
    }
}
