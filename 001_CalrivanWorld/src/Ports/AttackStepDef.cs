using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One authored hit step - the per-tick travel of a weapon family's combo
/// hits. `family` names the weapon family; `hits` lists the combo hits
/// (0 to MaxHit) that take this step; `mm_per_tick` is the travel on each
/// active tick.
/// </summary>
public sealed record AttackStepDef(
    string Id,
    string Family,
    int[] Hits,
    int[] MmPerTick
) : IDef
{
    public const string TypeName = "attack_step";
    /// <summary>
    /// At 20 ms a tick.
    /// </summary>
    public const int MaxTicks = 32; // 640ms of swing
    public const int MaxMmPerTick = 100;
    /// <summary>
    /// Must match the eight hit slots per moveset in AttackSteps.
    /// </summary>
    public const int MaxHit = 7; // eight combo-hit slots per moveset

    public uint Hash { get; } = ContentId.Hash(Id);

    /// <inheritdoc />
    public void WriteCanonical(SimWriter w)
    {
        // Fields go in declaration order with array lengths first. Any change alters the canonical
        // bytes.
        w.WriteString(Id);
        w.WriteString(Family);
        w.WriteInt32(Hits.Length);
        foreach (var h in Hits)
            w.WriteInt32(h);
        w.WriteInt32(MmPerTick.Length);
        foreach (var mm in MmPerTick)
            w.WriteInt32(mm);
    }

    /// <summary>Parses one step, rejecting unknown keys and out-of-range values.</summary>
    public static AttackStepDef Parse(System.Text.Json.JsonElement e)
    {
        DefJson.Only(e, "id", "family", "hits", "mm_per_tick");
        var id = DefJson.Str(e, "id");
        var def = new AttackStepDef(
            id,
            DefJson.Str(e, "family"),
            TalentRulesDef.Ints(e, "hits").ToArray(),
            TalentRulesDef.Ints(e, "mm_per_tick").ToArray()
        );
        // Hits must be non-empty and within 0..MaxHit so each lands in its moveset's row of slots.
        if (
            def.Hits.Length == 0
            || Array.Exists(def.Hits, h => h is < 0 or > MaxHit)
        )
            throw new FormatException(
                $"attack step {id}: hits is one or more combo hits, 0 to {MaxHit}"
            );
        // At most 32 ticks of 100 mm, 3200 mm of travel in all.
        if (
            def.MmPerTick.Length is 0 or > MaxTicks
            || Array.Exists(def.MmPerTick, mm => mm is < 0 or > MaxMmPerTick)
        )
            throw new FormatException(
                $"attack step {id}: mm_per_tick is 1 to {MaxTicks} ticks of 0 to {MaxMmPerTick} mm"
            );
        return def;
    }
}
