using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// Holding guard: how much of a real hit's damage still connects when guard absorbs it.
/// Pure; no I/O, no clock, no Random.
public static class GuardChip
{
    /// The holding-guard chip percent for a hit: the config `CombatTuning` base, shifted by the
    /// incoming hit's `HitWeight` swing and its own chip modifier, clamped to [0, 100].
    public static int Percent(CombatTuning t, HitWeight weight, int weaponPercent)
    {
        // Any weight other than Light or Heavy uses the general base, so the shift on the next
        // line is zero for it.
        var baseChip = weight switch
        {
            HitWeight.Light => t.GuardChipLightPercent,
            HitWeight.Heavy => t.GuardChipHeavyPercent,
            _ => t.GuardChipPercent,
        };
        // The weapon modifier is taken relative to the general base. For example, with a base of
        // 30, a light base of 20 and a weapon at 35, the result is 25.
        var p = baseChip + weaponPercent - t.GuardChipPercent;
        return p < 0 ? 0 : p > 100 ? 100 : p;
    }

    /// True when `atMs` lands in the guard's punish window after the press at `pressMs`: the perfect
    /// window plus the miss-punish window.
    public static bool Missed(CombatTuning t, long pressMs, long atMs) =>
        atMs >= pressMs && atMs < pressMs + t.PerfectGuardMs + t.GuardMissPunishMs;

    /// Holding-guard chip: `percent` of the hit's damage — integer, truncating — then scaled again by
    /// the miss chip percent when the guard press was mistimed.
    public static int Damage(CombatTuning t, int damage, int percent, bool missed)
    {
        // Truncates, so 37 damage at 25% gives 9.
        var d = damage * percent / 100;
        if (missed)
        {
            // Truncates a second time, so 9 at 50% gives 4.
            d = d * t.GuardMissChipPercent / 100;
        }

        // Never more than the full hit.
        return d > damage ? damage : d;
    }
}
