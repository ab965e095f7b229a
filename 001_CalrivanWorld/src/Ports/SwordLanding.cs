using System;
using System.IO;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>How many ticks into its recovery each sword hit lands: one entry per combo swing, then
/// the heavy and the bash, plus the sweep that follows.</summary>
public sealed record SwordLanding(int[] Swings, int HeavyTicks, int BashTicks)
{
    /// <summary>
    /// Every hit lands on tick 0 of its recovery; this is the fallback wherever no shipped landing
    /// can be read.
    /// </summary>
    public static readonly SwordLanding OnPress = new([0, 0, 0], 0, 0);
    public MeleeSweep Sweep { get; init; }

    /// <param name="hit">3 is the heavy and 4 the bash; any other hit is a swing, where a negative hit
    /// takes the first swing and one past the chain takes the last.</param>
    public int Ticks(int hit) => hit == 3 ? HeavyTicks
        : hit == 4 ? BashTicks
        : Swings[hit < 0 ? 0 : hit >= Swings.Length ? Swings.Length - 1 : hit];

    public void WriteCanonical(SimWriter w)
    {
        // A fixed tag byte opens the record. The field order below is part of the canonical form.
        w.WriteByte(195);
        // The count goes first so a reader knows how many swing values follow.
        w.WriteInt32(Swings.Length);
        foreach (var t in Swings) w.WriteInt32(t);
        w.WriteInt32(HeavyTicks);
        w.WriteInt32(BashTicks);
        Sweep.WriteCanonical(w);
    }

    public static SwordLanding Parse(string family, JsonElement e)
    {
        DefJson.Only(e, "swings", "heavy", "bash", "sweep_ticks");
        // The array takes whatever length the JSON has; Validate rejects any count other than 3.
        var swings = new int[e.GetProperty("swings").GetArrayLength()];
        int i = 0;
        foreach (var v in e.GetProperty("swings").EnumerateArray()) swings[i++] = v.GetInt32();
        var s = new SwordLanding(swings, DefJson.Int(e, "heavy"), DefJson.Int(e, "bash"))
            { Sweep = MeleeSweep.Parse(family, e, "sweep_ticks") };
        s.Validate(family);
        return s;
    }

    /// <summary>0 is legal; every landing must fall inside its hit's recovery.</summary>
    public void Validate(string family)
    {
        // Exactly 3, because Ticks maps hit 3 to the heavy and 4 to the bash, so a fourth swing
        // could never be read.
        if (Swings.Length != 3)
            throw new FormatException($"{family}: landing_ticks swings has 3 entries (the combo chain)");
        for (int k = 0; k < Swings.Length; k++) Need(family, k, $"swings[{k}]");
        Need(family, 3, "heavy");
        Need(family, 4, "bash");
    }

    void Need(string family, int hit, string name)
    {
        int span = PlayerActions.RecoveryTicks(hit);
        // The allowed range is [0, span). For example, a recovery of 10 allows 0 to 9, and a
        // recovery of 0 rejects everything.
        if (Ticks(hit) < 0 || Ticks(hit) >= span)
            throw new FormatException($"{family}: landing_ticks {name} must be 0 to {span - 1} (inside its recovery)");
    }

    /// <summary>The shipped family's landings; an unreadable shipped catalog keeps the on-press landings.</summary>
    public static SwordLanding Shipped
    {
        get
        {
            // The first result is cached, including the OnPress fallback, so the catalog is read
            // once.
            if (_shipped is not null) return _shipped;
            try
            {
                // A missing family and a null Landing both fall back to OnPress.
                _shipped = HgContent.Shipped.TryGet<WeaponFamilyDef>("stats", "base:sword_shield", out var d)
                    ? d.Landing ?? OnPress : OnPress;
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException)
            {
                _shipped = OnPress;
            }
            return _shipped;
        }
    }
    static SwordLanding? _shipped;
}
