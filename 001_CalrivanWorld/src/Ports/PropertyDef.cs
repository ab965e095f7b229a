using System;
using Obririx.Sim.Kernel;
using System.Text.Json;

namespace Calrivan.World.Ports;

public sealed record PropertyDef(string Id, GearStats Bonus) : IDef
{
    public const string TypeName = "property";

    /// <summary>
    /// Computed once at construction from Id, so a with-expression that changes Id keeps the old
    /// hash.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    public void WriteCanonical(SimWriter w)
    {
        // Canonical order is Id, then Bonus; reordering these changes every written output.
        w.WriteString(Id);
        Bonus.WriteCanonical(w);
    }

    /// <summary>Loose shape: the bonus is a non-empty gear stat block and the id shapes like every &lt;pack&gt;:&lt;name&gt; id.</summary>
    public static PropertyDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "bonus");
        var id = DefJson.Str(e, "id");
        if (!ContentId.IsValid(id)) throw new FormatException("property id '" + id + "' is not <pack>:<name>");
        var bonus = ItemDefJson.StatsOf(e, "bonus", 0);
        // A bonus equal to GearStats.None is rejected, so every parsed property changes some stat.
        if (bonus == GearStats.None) throw new FormatException("property " + id + ": an empty bonus");
        return new PropertyDef(id, bonus);
    }
}
