using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A person of the world: a face with a place, a <em>role</em>, a faction,
/// a look, a dialogue and a pool of small talk.
/// </summary>
public sealed record NpcDef(
    string Id,
    string Name,
    string Zone,
    int X,
    int Y,
    byte Facing,
    NpcRole Role,
    Faction Faction,
    string Look,
    string Dialogue,
    IReadOnlyList<string> Barks) : IDef
{
    /// <summary>The file type of an npc definition.</summary>
    public const string TypeName = "npc";

    /// <summary>The module that authors these definitions.</summary>
    public const string Module = "npcs";

    /// <summary>The hash of <see cref="Id"/>.</summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>The hash of <see cref="Zone"/>.</summary>
    public uint ZoneHash { get; } = ContentId.Hash(Zone);

    /// <summary>What this one sells by name, when <see cref="Role"/> is <see cref="NpcRole.Vendor"/>.</summary>
    public string? Vendor { get; init; }

    /// <summary>Its market, by name, when it is.</summary>
    public string? Market { get; init; }

    /// <summary>Its bank, by name, when <see cref="Role"/> is <see cref="NpcRole.Banker"/>.</summary>
    public string? Bank { get; init; }

    /// <summary>Whether this one is flagged to render.</summary>
    public bool Renders { get; init; }

    /// <summary>
    /// The field order here is the canonical form, and changing it changes the output. Counts are
    /// written ahead of lists so a reader knows how many entries follow.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Name);
        w.WriteString(Zone);
        w.WriteInt32(X);
        w.WriteInt32(Y);
        w.WriteByte(Facing);
        w.WriteByte((byte)Role);
        w.WriteByte((byte)Faction);
        w.WriteString(Look);
        w.WriteString(Dialogue);
        // An absent vendor, market or bank is written as an empty string, so null and "" give the
        // same bytes.
        w.WriteString(Vendor ?? "");
        w.WriteString(Market ?? "");
        w.WriteString(Bank ?? "");
        w.WriteInt32(Barks.Count);
        foreach (string b in Barks)
            w.WriteString(b);
        // The renders byte is written only when set, so a false flag adds nothing after the barks.
        if (Renders)
            w.WriteByte(1);
    }

    /// <summary>
    /// Parse one npc file: a person with a place, a role, a faction and a
    /// pool of small talk. At most eight barks.
    /// </summary>
    public static NpcDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "name", "zone", "x_mm", "y_mm", "facing", "role", "faction",
            "look", "dialogue", "vendor", "market", "bank", "barks", "renders");
        var id = DefJson.Str(e, "id");
        var name = DefJson.Str(e, "name");
        var zone = DefJson.Str(e, "zone");
        // Positions are in millimetres on the map.
        int x = DefJson.Int(e, "x_mm"), y = DefJson.Int(e, "y_mm");
        byte facing = (byte)DefJson.Int(e, "facing", 0);
        var role = RoleOf(DefJson.Str(e, "role"));
        var faith = DialogueJson.FactionOf(DefJson.Str(e, "faction"));
        var look = DefJson.Str(e, "look");
        var dialogue = DefJson.Str(e, "dialogue");

        // A missing barks list becomes an empty one rather than null.
        var d = new NpcDef(id, name, zone, x, y, facing, role, faith, look, dialogue,
                e.TryGetProperty("barks", out _) ? DefJson.Strs(e, "barks") : [])
        {
            Vendor = e.TryGetProperty("vendor", out _) ? DefJson.Str(e, "vendor") : null,
            Market = e.TryGetProperty("market", out _) ? DefJson.Str(e, "market") : null,
            Bank = e.TryGetProperty("bank", out _) ? DefJson.Str(e, "bank") : null,
            // Optional and defaulting to false.
            Renders = e.TryGetProperty("renders", out var rs) && rs.GetBoolean(),
        };
        // Every definition that Parse returns has already passed Validate.
        d.Validate();
        return d;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id))
            throw new FormatException($"npc id '{Id}' is not <pack>:<name>");
        if (Name.Length == 0 || Zone.Length == 0 || Look.Length == 0)
            throw new FormatException($"{Id}: name, zone and look must be set");
        if (!ContentId.IsValid(Dialogue))
            throw new FormatException($"{Id}: dialogue '{Dialogue}' is not <pack>:<name>");
        // The cast to uint also rejects negative values, so each coordinate must lie from 0 to
        // 2047999.
        if ((uint)X >= 2048000u || (uint)Y >= 2048000u)
            throw new FormatException($"{Id}: x_mm and y_mm must lie on the map");
        if (Facing > 7)
            throw new FormatException($"{Id}: facing is an octant, 0 to 7");
        // Eight barks are allowed and nine fail.
        if (Barks.Count > 8)
            throw new FormatException($"{Id}: at most 8 barks");
        foreach (string k in Barks)
            if (k.Length == 0)
                throw new FormatException($"{Id}: empty bark key");
    }

    /// <summary>
    /// Role names are matched exactly and are case-sensitive. Any other name throws, and the
    /// message lists the accepted names.
    /// </summary>
    private static NpcRole RoleOf(string s) => s switch
    {
        "quest-giver" => NpcRole.QuestGiver,
        "vendor" => NpcRole.Vendor,
        "ranger" => NpcRole.Ranger,
        "banker" => NpcRole.Banker,
        "cunning-folk" => NpcRole.CunningFolk,
        "townsfolk" => NpcRole.Townsfolk,
        _ => throw new FormatException(
            $"npc: unknown role '{s}' (quest-giver, vendor, ranger, banker, cunning-folk, townsfolk)"),
    };
}
