/*
 * Turns a dialogue.json element into a DialogueDef and checks its limits. Parse walks the root
 * object, then each node with its lines and choices, handing every "when" object to When and every
 * action object to ParseAction. Those turn names into numbers: factions through FactionOf, quest,
 * mark and village ids through ContentId.Hash, and flags through QuestFlags.BitOf. Each object is
 * restricted by DefJson.Only to the keys its kind allows, and bad input ends as an exception
 * rather than a partial def. Validate enforces counts, unique positive node ids and condition
 * ranges, and checks that every next and root names a node.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A dialogue.json to a wire DialogueDef. Conditions name a faction, a
/// quest id or a reserved flag; the refs resolve here, not in the pack.</summary>
public static class DialogueJson
{
    public static DialogueDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "roots", "nodes");
        string id = DefJson.Str(e, "id");
        var roots = new List<int>();
        // The checked cast makes a root outside the int range throw OverflowException instead of
        // wrapping; unchecked, 4294967297 would become 1 and silently point at node 1.
        foreach (long r in DefJson.Longs(e, "roots")) roots.Add(checked((int)r));

        var nodes = new List<DialogueNode>();
        foreach (JsonElement n in e.GetProperty("nodes").EnumerateArray())
            nodes.Add(ParseNode(id, n));

        var def = new DialogueDef(id, roots, nodes);
        // Any exception from the def's own Validate reaches the caller, so Parse never returns a
        // def that failed it.
        def.Validate();
        return def;
    }

    /// <summary>
    /// The tree argument is the dialogue id, passed down only to prefix error messages.
    /// </summary>
    static DialogueNode ParseNode(string tree, JsonElement n)
    {
        DefJson.Only(n, "id", "when", "lines", "choices");
        int id = DefJson.Int(n, "id");

        var lines = new List<DialogueLine>();
        foreach (JsonElement l in n.GetProperty("lines").EnumerateArray())
        {
            // A bare string is shorthand for a line with that key and no condition; an object line
            // may add a "when".
            if (l.ValueKind == JsonValueKind.String)
                lines.Add(new DialogueLine(l.GetString()!, DialogueCondition.Always));
            else
            {
                DefJson.Only(l, "key", "when");
                lines.Add(new DialogueLine(DefJson.Str(l, "key"), When(tree, l)));
            }
        }

        var choices = new List<DialogueChoice>();
        // Choices are optional, and so are a choice's actions; a node without "choices" ends up
        // with an empty list.
        if (n.TryGetProperty("choices", out JsonElement cs))
        {
            foreach (JsonElement c in cs.EnumerateArray())
            {
                DefJson.Only(c, "key", "when", "actions", "next");
                var actions = new List<DialogueAction>();
                if (c.TryGetProperty("actions", out JsonElement acts))
                    foreach (JsonElement a in acts.EnumerateArray()) actions.Add(ParseAction(tree, a));
                choices.Add(new DialogueChoice(DefJson.Str(c, "key"), When(tree, c), actions,
                    DefJson.Int(c, "next", 0)));
            }
        }
        return new DialogueNode(id, When(tree, n), lines, choices);
    }

    static DialogueCondition When(string tree, JsonElement owner)
    {
        // A missing "when" means the owner always applies.
        if (!owner.TryGetProperty("when", out JsonElement w)) return DialogueCondition.Always;
        // The kind is read before DefJson.Only, because the set of allowed keys depends on it.
        string kind = DefJson.Str(w, "kind");
        switch (kind)
        {
            case "standing":
                DefJson.Only(w, "kind", "faction", "min");
                return new DialogueCondition(DialogueConditionKind.StandingAtLeast,
                    (byte)FactionOf(DefJson.Str(w, "faction")), (int)DefJson.Int(w, "min"));
            case "origin":
                DefJson.Only(w, "kind", "origin");
                return new DialogueCondition(DialogueConditionKind.Origin, (int)DefJson.Int(w, "origin"), 0);
            case "stoker-rank":
                DefJson.Only(w, "kind", "min");
                return new DialogueCondition(DialogueConditionKind.StokerRankAtLeast, (int)DefJson.Int(w, "min"), 0);
            case "has-folk-charm":
                DefJson.Only(w, "kind");
                return new DialogueCondition(DialogueConditionKind.HasFolkCharm, 0, 0);
            case "quest-can-accept":
            case "quest-ready":
            case "quest-done":
                DefJson.Only(w, "kind", "quest");
                // The three quest kinds share one layout: A holds the quest id hashed by
                // ContentId.Hash and narrowed to int, and B is unused at 0.
                return new DialogueCondition(kind == "quest-can-accept" ? DialogueConditionKind.QuestCanAccept
                    : kind == "quest-ready" ? DialogueConditionKind.QuestReady : DialogueConditionKind.QuestDone,
                    (int)ContentId.Hash(DefJson.Str(w, "quest")), 0);
            case "quest-active":
                DefJson.Only(w, "kind", "quest", "step");
                return new DialogueCondition(DialogueConditionKind.QuestActive,
                    (int)ContentId.Hash(DefJson.Str(w, "quest")), (int)DefJson.Int(w, "step", -1));
            case "has-flag":
                DefJson.Only(w, "kind", "flag");
                return new DialogueCondition(DialogueConditionKind.Flag,
                    QuestFlags.BitOf(DefJson.Str(w, "flag")), 0);
            case "village-lit":
                DefJson.Only(w, "kind", "village");
                return new DialogueCondition(DialogueConditionKind.VillageLit,
                    (int)ContentId.Hash(DefJson.Str(w, "village")), 0);
            default:
                // The message lists every accepted kind, so a typo shows the valid spellings.
                throw new FormatException($"{tree}: unknown condition '{kind}' (standing, origin, " +
                    "stoker-rank, has-folk-charm, quest-can-accept, quest-active, quest-ready, " +
                    "quest-done, has-flag, village-lit)");
        }
    }

    static DialogueAction ParseAction(string tree, JsonElement a)
    {
        // Actions carry no "when"; as in When, the kind picks which keys are allowed.
        string kind = DefJson.Str(a, "kind");
        switch (kind)
        {
            case "standing":
                DefJson.Only(a, "kind", "faction", "delta");
                return new DialogueAction(DialogueActionKind.Standing,
                    (byte)FactionOf(DefJson.Str(a, "faction")), (int)DefJson.Int(a, "delta"));
            case "quest-accept":
            case "quest-turn-in":
                DefJson.Only(a, "kind", "quest");
                return new DialogueAction(kind == "quest-accept" ? DialogueActionKind.QuestAccept
                    : DialogueActionKind.QuestTurnIn, (int)ContentId.Hash(DefJson.Str(a, "quest")), 0);
            case "quest-mark":
                DefJson.Only(a, "kind", "mark");
                return new DialogueAction(DialogueActionKind.QuestMark,
                    (int)ContentId.Hash(DefJson.Str(a, "mark")), 0);
            default:
                throw new FormatException($"{tree}: unknown action '{kind}' (standing, quest-accept, " +
                    "quest-turn-in, quest-mark)");
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "Ting" throws just as an unknown name does.
    /// </summary>
    internal static Faction FactionOf(string s) => s switch
    {
        "none" => Faction.None, "ting" => Faction.Ting, "crofters" => Faction.Crofters,
        "company" => Faction.Company, "stokers" => Faction.Stokers,
        _ => throw new FormatException($"unknown faction '{s}' (none, ting, crofters, company, stokers)"),
    };

    /// <summary>
    /// Throws FormatException at the first broken rule. The limits are 1 to 64 nodes, at least one
    /// root, 1 to 3 lines per node, at most 4 choices per node and at most 4 actions per choice.
    /// </summary>
    public static void Validate(DialogueDef d)
    {
        if (!ContentId.IsValid(d.Id)) throw new FormatException($"dialogue id '{d.Id}' is not <pack>:<name>");
        if (d.Nodes.Count == 0 || d.Nodes.Count > 64)
            throw new FormatException($"{d.Id}: 1 to {64} nodes");
        if (d.Roots.Count == 0) throw new FormatException($"{d.Id}: at least one root");

        // The first pass fills this set so the later checks of next and roots can resolve forward
        // references to nodes listed after the choice.
        var ids = new SortedSet<int>();
        foreach (DialogueNode n in d.Nodes)
        {
            // Add returns false for a repeat, so a duplicate id fails the same way as 0 or a
            // negative id.
            if (n.Id <= 0 || !ids.Add(n.Id)) throw new FormatException($"{d.Id}: node ids must be positive and unique ({n.Id})");
            if (n.Lines.Count == 0 || n.Lines.Count > 3)
                throw new FormatException($"{d.Id} node {n.Id}: 1 to {3} lines");
            if (n.Choices.Count > 4)
                throw new FormatException($"{d.Id} node {n.Id}: at most {4} choices");
            Check(d.Id, n.Id, n.When);
            foreach (DialogueLine l in n.Lines)
            {
                if (l.Key.Length == 0) throw new FormatException($"{d.Id} node {n.Id}: empty line key");
                Check(d.Id, n.Id, l.When);
            }
            foreach (DialogueChoice c in n.Choices)
            {
                if (c.Key.Length == 0) throw new FormatException($"{d.Id} node {n.Id}: empty choice key");
                if (c.Actions.Count > 4)
                    throw new FormatException($"{d.Id} node {n.Id}: at most {4} actions");
                Check(d.Id, n.Id, c.When);
                foreach (DialogueAction act in c.Actions)
                {
                    // For example, a delta of 2500, or a faction that maps outside 1 to 4, fails
                    // here.
                    if (act.Kind == DialogueActionKind.Standing && (act.A is < 1 or > 4
                        || act.B is < -2000 or > 2000))
                        throw new FormatException($"{d.Id} node {n.Id}: a standing action needs a faction " +
                            $"and a delta of at most {2000}");
                }
            }
        }
        // This runs as a second pass, only once every node id is known.
        foreach (DialogueNode n in d.Nodes)
            foreach (DialogueChoice c in n.Choices)
                if (c.Next != 0 && !ids.Contains(c.Next))
                    throw new FormatException($"{d.Id} node {n.Id}: next {c.Next} is not a node");
        foreach (int r in d.Roots) if (!ids.Contains(r)) throw new FormatException($"{d.Id}: root {r} is not a node");
    }

    /// <summary>
    /// Only three condition kinds are bounded here; the rest pass as built. The origin and
    /// stoker-rank ranges match the byte fields that SetDialogueTagsCommand sets.
    /// </summary>
    static void Check(string tree, int node, DialogueCondition c)
    {
        if (c.Kind == DialogueConditionKind.StandingAtLeast && c.A is not (>= 1 and <= 4))
            throw new FormatException($"{tree} node {node}: a standing condition needs a faction");
        if (c.Kind == DialogueConditionKind.Origin && c.A is not (>= 1 and <= 255))
            throw new FormatException($"{tree} node {node}: origin is 1 to 255");
        if (c.Kind == DialogueConditionKind.StokerRankAtLeast && c.A is not (>= 0 and <= 255))
            throw new FormatException($"{tree} node {node}: stoker rank is 0 to 255");
    }
}
