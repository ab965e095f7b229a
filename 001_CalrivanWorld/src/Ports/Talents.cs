/*
 * Defines talent trees read from JSON definitions. Parse maps the scaling names and node kinds to
 * enums, builds each node with its defaults, and calls Validate before returning, so a malformed
 * definition throws FormatException at load. WriteCanonical writes every tree and node field in a
 * fixed order to a SimWriter. CastsWith, CastWeaponOf and CastWeaponFits decide whether a node's
 * cast may run with the wielded weapon. Beside the tree sit a node reference struct, an
 * attribute-points message and four command records for ranking or refunding talents and spending
 * or refunding attribute points.
 */
using Obririx.Sim.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using static Obririx.Sim.Kernel.IntMath;

namespace Calrivan.World.Ports;

/// <summary>
/// A talent tree: the attributes it scales on and its nodes by tier. Validated on parse.
/// </summary>
public sealed record TalentTreeDef(string Id, IReadOnlyList<CoreAttribute> Scaling, IReadOnlyList<TalentNodeDef> Nodes) : IDef {
    public const string TypeName = "talent_tree";
    /// <summary>The weapon family the tree's nodes cast with, or null for no weapon rule.</summary>
    public string? CastWeapon { get; init; }
    /// <summary>Can this node's cast run now with the wielded weapon.</summary>
    public bool CastsWith(TalentNodeDef node, in ActionState a) => CastWeaponFits(CastWeaponOf(node), a);
    /// <summary>The weapon family this node casts with: null for an any_weapon node, else the tree's.</summary>
    public string? CastWeaponOf(TalentNodeDef node) => node.AnyWeapon ? null : CastWeapon;
    /// <summary>Is the wielded weapon of this family: never a bow (it has no family). True at null: no weapon rule, any cast.</summary>
    public static bool CastWeaponFits(string? weapon, in ActionState a)
        => weapon == null || a.Weapon != Weapon.Bow && a.Moveset?.Family == weapon;
    /// <summary>
    /// Computed once from Id when the record is constructed, not on each read.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>
    /// Highest tier number among the nodes, or 0 with no nodes; it is recomputed on every access.
    /// Nodes at tiers 1 and 3 give 3, and Validate then fails on the empty tier 2.
    /// </summary>
    public int Tiers {
        get { int t = 0; foreach (var n in Nodes) t = Max(t, n.Tier); return t; }
    }

    public void WriteCanonical(SimWriter w) {
        w.WriteString(Id);
        w.WriteInt32(Scaling.Count);
        foreach (var s in Scaling) w.WriteByte((byte)s);
        w.WriteInt32(Nodes.Count);
        // Each node is written as id, tier, kind byte, ranks, cast, effect byte, the value count
        // followed by the values, and the any_weapon flag; a null cast is written as an empty
        // string.
        foreach (var n in Nodes) { w.WriteString(n.Id); w.WriteInt32(n.Tier); w.WriteByte((byte)n.Kind); w.WriteInt32(n.Ranks); w.WriteString(n.Cast ?? ""); w.WriteByte((byte)n.Effect); w.WriteInt32(n.Values.Count); foreach (var v in n.Values) w.WriteInt32(v); w.WriteBool(n.AnyWeapon); }
        // A null CastWeapon is written as an empty string, after all nodes.
        w.WriteString(CastWeapon ?? "");
    }

    public static TalentTreeDef Parse(JsonElement e) {
        DefJson.Only(e, "id", "scaling", "nodes", "cast_weapon");
        var id = DefJson.Str(e, "id");
        var scaling = new List<CoreAttribute>();
        // Names keep their listed order; an unknown name throws and lists the accepted ones.
        // Duplicates are not rejected here, and Validate checks only the count, so
        // ["might","might"] passes.
        foreach (var a in DefJson.Strs(e, "scaling")) scaling.Add(a switch {
            "might" => CoreAttribute.Might, "finesse" => CoreAttribute.Finesse,
            "lore" => CoreAttribute.Lore, "vigour" => CoreAttribute.Vigour,
            _ => throw new System.FormatException($"talent tree {id}: scaling '{a}' (might, finesse, lore, vigour)") });
        if (!e.TryGetProperty("nodes", out var ns) || ns.ValueKind != JsonValueKind.Array)
            throw new System.FormatException($"talent tree {id}: nodes must be an array");
        var nodes = new List<TalentNodeDef>();
        foreach (var n in ns.EnumerateArray()) {
            DefJson.Only(n, "id", "tier", "kind", "ranks", "cast", "effect", "values", "any_weapon");
            var nid = DefJson.Str(n, "id");
            // The error message reads the kind string a second time to report the bad value.
            var kind = DefJson.Str(n, "kind") switch {
                "active" => TalentNodeKind.Active, "passive" => TalentNodeKind.Passive,
                _ => throw new System.FormatException($"talent node {nid}: kind '{DefJson.Str(n, "kind")}' (active, passive)") };
            var effect = DefJson.OptStr(n, "effect");
            // Defaults apply when a key is absent: no cast, TalentEffect.None, no values, and
            // any_weapon 0. Only 0 or 1 is accepted for any_weapon.
            nodes.Add(new TalentNodeDef(nid, DefJson.Int(n, "tier"), kind, DefJson.Int(n, "ranks")) {
                Cast = n.TryGetProperty("cast", out _) ? DefJson.Str(n, "cast") : null,
                Effect = effect != null ? TalentPassives.Parse(nid, effect) : TalentEffect.None,
                Values = n.TryGetProperty("values", out _) ? TalentRulesDef.Ints(n, "values") : [],
                AnyWeapon = DefJson.Int(n, "any_weapon", 0) switch { 0 => false, 1 => true,
                    _ => throw new System.FormatException($"talent node {nid}: any_weapon must be 0 or 1") } });
        }
        var tree = new TalentTreeDef(id, scaling, nodes) { CastWeapon = DefJson.OptStr(e, "cast_weapon") };
        // Validation runs before the return, so every tree Parse hands out has passed Validate.
        tree.Validate();
        return tree;
    }

    void ValidateEffect(TalentNodeDef n) {
        if (n.Effect != TalentEffect.None && n.Kind != TalentNodeKind.Passive)
            throw new System.FormatException($"talent tree {Id}: node {n.Id} only a passive has an effect");
        // An effect and its values come together or not at all, with one value per rank. For
        // example, a 3-rank node with an effect needs exactly 3 values, and values without an
        // effect fail.
        if ((n.Effect == TalentEffect.None) != (n.Values.Count == 0) || (n.Values.Count != 0 && n.Values.Count != n.Ranks))
            throw new System.FormatException($"talent tree {Id}: node {n.Id} needs one value per rank with its effect");
        // Values must be positive and strictly rising: [2,4,6] passes, while [2,2,3] fails at
        // index 1 because 2 is not above 2.
        for (var r = 0; r < n.Values.Count; r++)
            if (n.Values[r] <= 0 || (r > 0 && n.Values[r] <= n.Values[r - 1]))
                throw new System.FormatException($"talent tree {Id}: node {n.Id} values must be positive and rise with rank");
    }

    /// <summary>Fails loud at load: 1..2 scaling attributes, 1..6 tiers, and each tier one active beside its two passives.</summary>
    public void Validate() {
        if (!ContentId.IsValid(Id)) throw new System.FormatException($"talent tree id '{Id}' is not <pack>:<name>");
        if (Scaling.Count is < 1 or > 2) throw new System.FormatException($"talent tree {Id}: scales on one or two attributes");
        if (Nodes.Count == 0) throw new System.FormatException($"talent tree {Id}: no nodes");
        if (CastWeapon != null && !ContentId.IsValid(CastWeapon))
            throw new System.FormatException($"talent tree {Id}: cast_weapon '{CastWeapon}' is not <pack>:<name>");
        var max = Tiers;
        // This check caps the tier range from above; the per-node check below enforces the lower
        // bound of 1.
        if (max > 6) throw new System.FormatException($"talent tree {Id}: at most 6 tiers");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in Nodes) {
            if (!ContentId.IsValid(n.Id)) throw new System.FormatException($"talent tree {Id}: node id '{n.Id}' is not <pack>:<name>");
            if (!ids.Add(n.Id)) throw new System.FormatException($"talent tree {Id}: node {n.Id} twice");
            if (n.Tier < 1) throw new System.FormatException($"talent tree {Id}: node {n.Id} tier is 1 to 6");
            if (n.Cast != null && (n.Kind != TalentNodeKind.Active || !ContentId.IsValid(n.Cast)))
                throw new System.FormatException($"talent tree {Id}: node {n.Id} cast must be a rune def id on an active");
            if (n.Ranks is < 1 or > 5) throw new System.FormatException($"talent tree {Id}: node {n.Id} ranks are 1 to 5");
            // An any_weapon node has to be an active, and the tree must name a cast_weapon,
            // because CastWeaponOf only drops the tree's weapon rule for such nodes.
            if (n.AnyWeapon && (n.Kind != TalentNodeKind.Active || CastWeapon == null))
                throw new System.FormatException($"talent tree {Id}: node {n.Id} any_weapon is only for an active of a tree with a cast_weapon");
            ValidateEffect(n);
        }
        // Each tier from 1 to max is counted separately: passives in p, any_weapon actives in w
        // and other actives in a. A tier holding one plain active, one any_weapon active and two
        // passives passes. An empty tier in between fails because its a count is 0.
        for (var t = 1; t <= max; t++) {
            int a = 0, w = 0, p = 0;
            foreach (var n in Nodes) if (n.Tier == t) { if (n.Kind == TalentNodeKind.Passive) p++; else if (n.AnyWeapon) w++; else a++; }
            if (a != 1 || p != 2 || w > 1)
                throw new System.FormatException($"talent tree {Id}: tier {t} needs one active and two passives (and at most one any_weapon active)");
        }
    }
}

public readonly record struct TalentNode(TalentNodeDef Def, uint Tree, int TreeIndex);

/// <summary>The free attribute points a player banks spare: spent to add to an attribute, or refunded.</summary>
public readonly record struct AttributePointsMessage(AttributeSpread Points);

/// <summary>
/// These commands name the node by a uint rather than by its string id; the attribute commands name
/// a CoreAttribute.
/// </summary>
public sealed record TalentRankCommand(uint Node) : Command;
public sealed record TalentRefundCommand(uint Node) : Command;
public sealed record AttributeSpendCommand(CoreAttribute Attribute) : Command;
public sealed record AttributeRefundCommand(CoreAttribute Attribute) : Command;
