/*
 * Holds a run's economy numbers and reads them from a JSON object. RunEconomyJson.Parse restricts
 * the object to a fixed list of keys, reads each number with a range check, and then applies
 * cross-field rules before returning the record. The constructor fixes Hash from the Id it is
 * given. WriteCanonical then emits the fields in a fixed order.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>What a run pays out, loaded from data, descent.md section 1.3.
///
/// Every number the post-fight summary and the merchant use: Embers per kill
/// by tier, the objective and par bonuses, the reroll price growing per
/// reroll, every pot price, and the per mille caps.</summary>
public sealed record RunEconomyDef : IDef
{
    public const string TypeName = "run_economy";
    /// <summary>
    /// Upper bound for every Embers field checked by Embers below; RunShop.RerollPrice also caps a
    /// grown reroll price at this value.
    /// </summary>
    public const int MaxEmbers = 10000;

    public RunEconomyDef(string Id)
    {
        this.Id = Id;
        // Hash is computed once here from the constructor's Id and has no setter.
        Hash = ContentId.Hash(Id);
    }

    public string Id { get; init; }
    public uint Hash { get; }

    public int KillCommon { get; init; }
    public int KillElite { get; init; }
    public int KillMiniBoss { get; init; }
    public int KillBoss { get; init; }
    public int Objective { get; init; }
    public int ParBonus { get; init; }

    /// <summary>A merchant's first reroll, and the growth per reroll.</summary>
    public int Reroll { get; init; }
    public int RerollStep { get; init; }

    public int PotSpark { get; init; }
    public int PotRation { get; init; }
    public int PotAura { get; init; }

    /// <summary>What an aura buys, per mille.</summary>
    public int AuraHealth { get; init; }

    public int DamageCap { get; init; }
    public int HealthCap { get; init; }

    /// <summary>The ration's content id, &lt;pack&gt;:&lt;name&gt;.</summary>
    public string Ration { get; init; } = "";

    /// <summary>
    /// Any rank not listed, MonsterRank.Common or otherwise, pays KillCommon.
    /// </summary>
    public int KillValue(MonsterRank rank) => rank switch
    {
        MonsterRank.Elite => KillElite,
        MonsterRank.MiniBoss => KillMiniBoss,
        MonsterRank.Boss => KillBoss,
        _ => KillCommon,
    };

    /// <summary>What one pot costs a head.</summary>
    public int PotPerHead(PotBuy buy) => buy switch
    {
        PotBuy.Spark => PotSpark,
        PotBuy.Ration => PotRation,
        PotBuy.Aura => PotAura,
        _ => 0,
    };

    public static RunEconomyDef Parse(JsonElement e) => RunEconomyJson.Parse(e);

    /// <summary>
    /// Writes Id, then the fourteen integers in declaration order, then Ration. Hash is not
    /// written. Reordering these calls changes the canonical output.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteInt32(KillCommon);
        w.WriteInt32(KillElite);
        w.WriteInt32(KillMiniBoss);
        w.WriteInt32(KillBoss);
        w.WriteInt32(Objective);
        w.WriteInt32(ParBonus);
        w.WriteInt32(Reroll);
        w.WriteInt32(RerollStep);
        w.WriteInt32(PotSpark);
        w.WriteInt32(PotRation);
        w.WriteInt32(PotAura);
        w.WriteInt32(AuraHealth);
        w.WriteInt32(DamageCap);
        w.WriteInt32(HealthCap);
        w.WriteString(Ration);
    }

    /// <summary>
    /// Yields only Id, so positional deconstruction ignores every economy field.
    /// </summary>
    public void Deconstruct(out string Id)
    {
        Id = this.Id;
    }
}

internal static class RunEconomyJson
{
    public static RunEconomyDef Parse(JsonElement e)
    {
        // "note" is accepted here but never read.
        DefJson.Only(e, "id", "note", "kill_common", "kill_elite", "kill_mini_boss", "kill_boss", "objective", "par_bonus", "reroll", "reroll_step",
            "pot_spark", "pot_ration", "pot_aura", "aura_health", "damage_cap", "health_cap", "ration");
        // Every number goes through Embers or Cap, so each is already range-checked when the
        // cross-field rules below run.
        var d = new RunEconomyDef(DefJson.Str(e, "id"))
        {
            KillCommon = Embers(e, "kill_common"),
            KillElite = Embers(e, "kill_elite"),
            KillMiniBoss = Embers(e, "kill_mini_boss"),
            KillBoss = Embers(e, "kill_boss"),
            Objective = Embers(e, "objective"),
            ParBonus = Embers(e, "par_bonus"),
            Reroll = Embers(e, "reroll"),
            RerollStep = Embers(e, "reroll_step"),
            PotSpark = Embers(e, "pot_spark"),
            PotRation = Embers(e, "pot_ration"),
            PotAura = Embers(e, "pot_aura"),
            AuraHealth = Cap(e, "aura_health"),
            DamageCap = Cap(e, "damage_cap"),
            HealthCap = Cap(e, "health_cap"),
            Ration = DefJson.Str(e, "ration"),
        };
        // Both the record's id and the ration reference must be valid content ids.
        if (!ContentId.IsValid(d.Id) || !ContentId.IsValid(d.Ration))
        {
            throw new FormatException("run economy '" + d.Id + "': id and ration are <pack>:<name>");
        }
        // The ranges allow zero, so zero is rejected here. For example, reroll 0 with reroll_step
        // 5 throws.
        if (d.RerollStep == 0 || d.Reroll == 0)
        {
            throw new FormatException("run economy " + d.Id + ": a reroll costs, and more each time (descent.md section 5)");
        }
        if (d.PotSpark == 0 || d.PotRation == 0 || d.PotAura == 0)
        {
            throw new FormatException("run economy " + d.Id + ": every pot buy has a price");
        }
        return d;
    }

    /// <summary>
    /// Embers fields accept 0 to 10000.
    /// </summary>
    private static int Embers(JsonElement e, string name) => InRange(e, name, RunEconomyDef.MaxEmbers, "");

    /// <summary>
    /// Per mille fields accept 0 to 1000, where 1000 is the whole.
    /// </summary>
    private static int Cap(JsonElement e, string name) => InRange(e, name, 1000, " per mille");

    private static int InRange(JsonElement e, string name, int max, string unit)
    {
        int v = DefJson.Int(e, name);
        // For example, kill_boss 10001 throws "run economy: kill_boss 0 to 10000", and aura_health
        // -1 throws with "0 to 1000 per mille".
        if (v < 0 || v > max)
        {
            throw new FormatException($"run economy: {name} 0 to {max}{unit}");
        }
        return v;
    }
}
