using System;
using System.Text.Json;
using global::Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A move's own read-only inputs to the burn: the per-hit rule.</summary>
public readonly record struct BurnRule(int Damage, int Ticks)
{
    public static readonly BurnRule None = new(0, 0);

    /// <summary>
    /// Needs both parts positive, so None never burns.
    /// </summary>
    public bool Burns => Damage > 0 && Ticks > 0;

    public void WriteCanonical(SimWriter w)
    {
        // Damage goes before Ticks; reordering them changes the canonical output.
        w.WriteInt32(Damage);
        w.WriteInt32(Ticks);
    }

    /// <summary>Parses a move's <c>burn</c> object; absent means it cannot burn. Damage runs 1 to
    /// 1000, ticks 25 to 3000.</summary>
    public static BurnRule Parse(string family, JsonElement move)
    {
        if (!move.TryGetProperty("burn", out JsonElement burn)) return None;
        DefJson.Only(burn, "damage", "ticks");
        BurnRule rule = new(DefJson.Int(burn, "damage"), DefJson.Int(burn, "ticks"));
        // An out-of-range value throws, naming the family, rather than being clamped.
        if (rule.Damage is < 1 or > 1000 || rule.Ticks is < 25 or > 3000)
            throw new FormatException($"{family}: burn damage 1 to 1000, ticks 25 to 3000");
        return rule;
    }
}
