/*
 * Reads one craft action row from a JSON object, checks it and writes it in a fixed binary form.
 * Parse rejects unknown keys, maps the action name to its enum, then checks the id format and each
 * numeric range, throwing FormatException on failure. WriteCanonical writes the fields in
 * declaration order, the action and Timed as single bytes.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// One craft action, content data with no code behind it. A work step is one of these named
/// rows, and what it does is its Progress Finish Temper Patience. Level is the action's level
/// floor, Timed marks a timed action.
public sealed record CraftActionDef(
    string Id,
    CraftAction Action,
    int Level,
    int Progress,
    int Finish,
    int Temper,
    int Patience,
    bool Timed) : IDef
{
    public const string TypeName = "craft_action";

    /// <summary>
    /// Computed from Id when the record is built, so Parse hashes even an id it then rejects.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteByte((byte)Action);
        w.WriteInt32(Level);
        w.WriteInt32(Progress);
        w.WriteInt32(Finish);
        w.WriteInt32(Temper);
        w.WriteInt32(Patience);
        w.WriteByte((byte)(Timed ? 1 : 0));
    }

    public static CraftActionDef Parse(JsonElement e)
    {
        DefJson.Only(e, new[] { "id", "action", "level", "progress", "finish", "temper", "patience", "timed" });
        string id = DefJson.Str(e, "id");
        CraftAction action = DefJson.Str(e, "action") switch
        {
            "strike" => CraftAction.Strike,
            "draw" => CraftAction.Draw,
            "quench" => CraftAction.Quench,
            "fold" => CraftAction.Fold,
            "steady" => CraftAction.Steady,
            var s => throw new FormatException($"craft action {id}: action '{s}' (strike, draw, quench, fold, steady)"),
        };
        // A missing timed key, false, or any non-true JSON value all give false.
        bool timed = e.TryGetProperty("timed", out var t) && t.ValueKind == JsonValueKind.True;
        var row = new CraftActionDef(id, action, DefJson.Int(e, "level"), DefJson.Int(e, "progress"),
            DefJson.Int(e, "finish"), DefJson.Int(e, "temper"), DefJson.Int(e, "patience"), timed);
        if (!ContentId.IsValid(row.Id)) throw new FormatException($"craft action id '{row.Id}' is not <pack>:<name>");
        // Bounds are inclusive; temper alone may be negative, so a level of 0 or 31 throws but a
        // temper of -1000 passes.
        if (row.Level is < 1 or > 30 || row.Progress is < 0 or > 1000 || row.Finish is < 0 or > 1000
            || row.Temper is < -1000 or > 1000 || row.Patience is < 0 or > 1000)
            throw new FormatException($"craft action {id}: level 1 to 30, progress and finish 0 to 1000, temper -1000 to 1000, patience 0 to 1000");
        return row;
    }
}
