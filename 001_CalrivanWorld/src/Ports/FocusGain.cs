/*
 * Computes the focus a move grants for a hit count: PerHit for the first hit plus PerExtraHit for
 * each later hit, with the extra part capped at ExtraCap. Parse reads an optional "focus" object
 * and defaults per_extra_hit to per_hit.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct FocusGain(int PerHit, int PerExtraHit, int ExtraCap)
{
    public const int NoCap = int.MaxValue;

    public static readonly FocusGain Default = new(5, 5, NoCap);

    public int For(int hits)
    {
        if (hits <= 0) return 0;
        var extra = (long)PerExtraHit * (hits - 1);
        // Example: PerHit 5, PerExtraHit 5, ExtraCap 12 and 4 hits gives an extra of 15, capped to
        // 12, for a total of 17.
        return PerHit + (int)(extra > ExtraCap ? ExtraCap : extra);
    }

    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(PerHit);
        w.WriteInt32(PerExtraHit);
        w.WriteInt32(ExtraCap);
    }

    public static FocusGain Parse(string family, JsonElement move)
    {
        if (!move.TryGetProperty("focus", out var f)) return Default;
        DefJson.Only(f, "per_hit", "per_extra_hit", "extra_cap");
        var per = DefJson.Int(f, "per_hit");
        var g = new FocusGain(per, DefJson.Int(f, "per_extra_hit", per), DefJson.Int(f, "extra_cap", NoCap));
        if (g.PerHit < 0 || g.PerExtraHit < 0 || g.ExtraCap < 0)
            throw new FormatException(family + ": focus per_hit, per_extra_hit and extra_cap must be 0 or more");
        return g;
    }
}
