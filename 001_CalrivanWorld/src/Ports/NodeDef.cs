/*
 * Reads resource node kinds (trees, bushes, rocks, fish spots) from JSON, checks their tuning, and
 * writes them in a fixed binary form. NodeKindJson.Parse maps the work string and then branches.
 * Fish goes to ParseSpot, which zeroes xp, charges and respawn, leaves the drops empty and reads a
 * water. Every other kind reads a drops array and may not carry a water. Both paths call Validate
 * before returning, so a parsed def has already passed its range checks. ZoneNode places a kind,
 * by its hash, at a zone position.
 */
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// A def for a resource node kind, a tree, a berry bush, a rock, read from
/// nodes.json. Every number is the tuning and every id the wiring.
public sealed record NodeKindDef(
    string Id, string Skill, int Level, int XpPerGather, WorkKind Work, string Tool,
    int Charges, int RespawnMs, IReadOnlyList<NodeDrop> Drops) : IDef
{
    public const string TypeName = "node_kind";
    /// The water body a fish spot is fixed in (the site names a spot, the spot
    /// names the water, the water names the table). Empty for anything else.
    public string Water { get; init; } = "";

    public bool IsSpot => Work == WorkKind.Fish;
    /// <summary>
    /// Set once from Id at construction, like the other hashes, so lookups compare uints instead of
    /// strings.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);
    public uint SkillHash { get; } = ContentId.Hash(Skill);
    /// 0 without a tool.
    public uint ToolHash { get; } = Tool.Length == 0 ? 0u : ContentId.Hash(Tool);
    /// <summary>
    /// For a fish spot RespawnMs is 0, so this converts 0.
    /// </summary>
    public int RespawnTicks => PlayerActions.TicksOfMs(RespawnMs);

    /// <summary>
    /// Fields go out in a fixed order, Water included, with the drop count written before the
    /// drops. The derived hashes are not written, and reordering these writes changes the canonical
    /// bytes.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id); w.WriteString(Skill); w.WriteInt32(Level);
        w.WriteInt32(XpPerGather); w.WriteByte((byte)Work); w.WriteString(Tool);
        w.WriteInt32(Charges); w.WriteInt32(RespawnMs); w.WriteString(Water);
        w.WriteInt32(Drops.Count);
        foreach (var d in Drops)
        {
            w.WriteString(d.ItemId); w.WriteInt32(d.Min); w.WriteInt32(d.Max);
            w.WriteInt32(d.ChancePerMille);
        }
    }

    public static NodeKindDef Parse(JsonElement e) => NodeKindJson.Parse(e);

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new System.FormatException($"node kind id '{Id}' is not <pack>:<name>");
        if (!ContentId.IsValid(Skill)) throw new System.FormatException($"node kind {Id}: skill '{Skill}' is not <pack>:<name>");
        if (Tool.Length != 0 && !ContentId.IsValid(Tool)) throw new System.FormatException($"node kind {Id}: tool '{Tool}' is not <pack>:<name>");
        if (Level < 1 || Level > 30) throw new System.FormatException($"node kind {Id}: level is 1 to 30");
        // Returns early because ParseSpot sets xp, charges and respawn to 0 and gives no drops,
        // all of which would fail the checks below.
        if (IsSpot)
        {
            // A fish spot drops from its water.
            if (Tool.Length == 0) throw new System.FormatException($"node kind {Id}: a fish spot needs a rod (tool)");
            // Water must pass IsParamName and must not end in a newline character.
            if (!QuestTemplates.IsParamName(Water) || Water[^1] == '\n') throw new System.FormatException($"node kind {Id}: water '{Water}' is not a lowercase name");
            return;
        }
        if (XpPerGather < 1 || XpPerGather > 10000) throw new System.FormatException($"node kind {Id}: xp is 1 to 10000");
        if (Charges < 1 || Charges > 9) throw new System.FormatException($"node kind {Id}: charges are {1} to {9}");
        // 90000 to 300000 ms is 90 seconds to 5 minutes.
        if (RespawnMs < 90000 || RespawnMs > 300000)
            throw new System.FormatException($"node kind {Id}: respawn_ms is {90000} to {300000}");
        if (Drops.Count < 1 || Drops.Count > 4) throw new System.FormatException($"node kind {Id}: 1 to {4} drops");
        // The first drop always lands; any later ones can be partial chances, for example 250 per
        // mille, which is one gather in four.
        if (Drops[0].ChancePerMille != 1000) throw new System.FormatException($"node kind {Id}: the first drop is the product (chance 1000)");
        foreach (var d in Drops)
        {
            if (!ContentId.IsValid(d.ItemId)) throw new System.FormatException($"node kind {Id}: item '{d.ItemId}' is not <pack>:<name>");
            // Min 2 and max 5 pass; min 0, or min 6 with max 5, throws.
            if (d.Min < 1 || d.Max < d.Min || d.Max > 50)
                throw new System.FormatException($"node kind {Id}: {d.ItemId} needs 1 <= min <= max <= 50");
            if (d.ChancePerMille < 1 || d.ChancePerMille > 1000)
                throw new System.FormatException($"node kind {Id}: {d.ItemId} chance is 1 to 1000 per mille");
        }
    }
}

internal static class NodeKindJson
{
    public static NodeKindDef Parse(JsonElement e)
    {
        // Keys allowed for any kind; ParseSpot checks again with a narrower list once the work is
        // known to be fish.
        DefJson.Only(e, "id", "skill", "level", "xp", "work", "tool", "charges",
            "respawn_ms", "drops", "water");
        var id = DefJson.Str(e, "id");
        var work = DefJson.Str(e, "work") switch
        {
            "chop" => WorkKind.Chop,
            "forage" => WorkKind.Forage,
            "mine" => WorkKind.Mine,
            "fish" => WorkKind.Fish,
            var other => throw new System.FormatException($"node kind {id}: work '{other}' (chop, forage, mine, fish)"),
        };
        // The fish check comes before the drops are read, so a spot with no drops key never
        // reaches the array check below.
        if (work == WorkKind.Fish) return ParseSpot(e, id);
        var drops = new List<NodeDrop>();
        if (!e.TryGetProperty("drops", out var el) || el.ValueKind != JsonValueKind.Array)
            throw new System.FormatException($"node kind {id}: drops must be an array");
        foreach (var d in el.EnumerateArray())
        {
            DefJson.Only(d, "item", "min", "max", "chance_per_mille");
            var item = DefJson.Str(d, "item");
            // The item id is hashed here for each drop, and chance_per_mille is read with 1000 as
            // its default.
            drops.Add(new NodeDrop(ContentId.Hash(item), item,
                DefJson.Int(d, "min"), DefJson.Int(d, "max"), DefJson.Int(d, "chance_per_mille", 1000)));
        }
        // Checked after the drops, so a non-fish kind with a water key fails only once its drops
        // have parsed.
        if (e.TryGetProperty("water", out _))
            throw new System.FormatException($"node kind {id}: only a fish spot has a water");
        // Water is not passed, so it keeps its empty default.
        var def = new NodeKindDef(
            id, DefJson.Str(e, "skill"), DefJson.Int(e, "level"),
            DefJson.Int(e, "xp"), work,
            DefJson.Str(e, "tool", ""), DefJson.Int(e, "charges"),
            DefJson.Int(e, "respawn_ms"), drops);
        def.Validate();
        return def;
    }

    /// A fish spot reads none of the resource node's xp, charge, respawn or drop keys.
    private static NodeKindDef ParseSpot(JsonElement e, string id)
    {
        // Keys such as xp, charges or drops are not in this list, so a fish spot that carries them
        // fails here.
        DefJson.Only(e, "id", "skill", "level", "work", "tool", "water");
        // Tool is read with no default, unlike the non-fish path, and Validate then requires it to
        // be non-empty for a spot.
        var def = new NodeKindDef(
            id,
            DefJson.Str(e, "skill"),
            DefJson.Int(e, "level"),
            0,
            WorkKind.Fish,
            DefJson.Str(e, "tool"),
            0,
            0,
            System.Array.Empty<NodeDrop>())
        {
            Water = DefJson.Str(e, "water"),
        };
        def.Validate();
        return def;
    }
}

/// A node placed in a zone at X, Y.
public readonly record struct ZoneNode(uint Kind, int X, int Y);
