using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A skill — thirty levels by an xp table: level 1 needs 0 xp and each level needs more
/// than the one before.
/// </summary>
public sealed record SkillDef(string Id, IReadOnlyList<int> Xp) : IDef
{
    public const string TypeName = "skill";
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>The level a skill's xp amounts to.</summary>
    public int LevelOf(int xp)
    {
        // Xp[lv] is what level lv+1 needs. Example: with Xp[1] at 100, 100 xp is level 2. Negative
        // xp stays at level 1.
        var lv = 1;
        while (lv < Xp.Count && xp >= Xp[lv]) lv++;
        return lv;
    }

    public void WriteCanonical(SimWriter w)
    {
        // The id comes first, then the count, then the values; changing this order changes the
        // written form.
        w.WriteString(Id);
        w.WriteInt32(Xp.Count);
        foreach (var v in Xp) w.WriteInt32(v);
    }

    public static SkillDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "xp");
        var xp = new List<int>();
        // Values outside int range become -1, which Validate then rejects.
        foreach (var v in DefJson.Longs(e, "xp")) xp.Add(v is >= 0 and <= int.MaxValue ? (int)v : -1);
        var d = new SkillDef(DefJson.Str(e, "id"), xp);
        d.Validate();
        return d;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"skill id '{Id}' is not <pack>:<name>");
        if (Xp.Count != 30) throw new FormatException($"skill {Id}: xp lists 30 levels");
        if (Xp[0] != 0) throw new FormatException($"skill {Id}: level 1 needs 0 xp");
        for (var i = 1; i < Xp.Count; i++)
            if (Xp[i] <= Xp[i - 1]) throw new FormatException($"skill {Id}: xp must rise level by level");
    }
}
