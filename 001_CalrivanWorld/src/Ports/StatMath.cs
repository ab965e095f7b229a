using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The one place stat rule numbers become the RNG-free values the sim believes.</summary>
public static class StatMath
{
    /// <summary>Integer division rounded half-up. <paramref name="den"/> must be positive.</summary>
    public static long DivRound(long num, long den) => (num + den / 2) / den;

    /// <summary>
    /// The derived stats of a creature at <paramref name="level"/> with <paramref name="xp"/> unspent,
    /// wearing <paramref name="gear"/>. Level is clamped to [1, 50], so a stored value past the cap
    /// still derives as a level-50 creature.
    /// </summary>
    public static StatBlock Derive(StatRulesDef rules, int level, int xp, in GearStats gear)
    {
        // Also keeps the [level - 1] table reads below in 0 to 49, so every by-level table needs
        // 50 entries.
        level = IntMath.Clamp(level, 1, 50);
        // Negative gear attributes count as zero rather than subtracting.
        var m = IntMath.Max(0, gear.Might);
        var fe = IntMath.Max(0, gear.Finesse);
        var lo = IntMath.Max(0, gear.Lore);
        var v = IntMath.Max(0, gear.Vigour);

        var cls = rules.ClassOf(IntMath.Max(0, gear.Weight));
        var health = Sum(rules.HealthByLevel[level - 1], gear.Health, rules.VigourHealth(v), min: 1);
        var stamina = Sum(rules.StaminaByLevel[level - 1], gear.Stamina, (long)fe * rules.StaminaPerFinesse, min: 1);
        var regen = Sum(rules.StaminaPerSecond, 0, (long)fe * rules.StaminaPerSecondPerFinesse, min: 1);
        // Lore buys focus.
        var focusCap = Sum(rules.FocusCapBase, 0, (long)lo * rules.FocusPerLore, min: 0);
        // Capped at 600, so armour never removes more than 60% of a hit.
        var armour = IntMath.Clamp(gear.ArmourPerMille, 0, 600);
        var poise = Sum(rules.PoiseByWeightClass[(int)cls], gear.Poise, 0, min: 0);
        var rot = IntMath.Max(0, gear.RotResistance);
        // Capped at 50, so the crit chance is at most 5%.
        var crit = IntMath.Clamp(gear.CritPerMille, 0, 50);

        return new StatBlock(level, xp, m, fe, lo, v, health, stamina, regen, focusCap, armour, poise, rot, crit, cls);
    }

    /// <summary>
    /// <paramref name="gear"/> with <paramref name="points"/> folded into its four inputs — the
    /// creature's <c>Gear</c> grown by what it spent on levelling. Levelling strengthens the creature
    /// like a permanent piece of gear, so everything downstream that reads gear sees it.
    /// </summary>
    public static GearStats WithPoints(in GearStats gear, in AttributeSpread points) => gear with
    {
        Might = gear.Might + points.Might,
        Finesse = gear.Finesse + points.Finesse,
        Lore = gear.Lore + points.Lore,
        Vigour = gear.Vigour + points.Vigour,
    };

    /// <summary>
    /// The thousandths <paramref name="points"/> are worth on a stat whose gain across an attribute is
    /// <paramref name="knees"/> — breakpointed, decaying, or a mix. Segment <c>i</c> pays per point
    /// from <c>knees[i−2]</c> to <c>knees[i]</c> at <c>knees[i+1]</c> thousandths; points past the
    /// last breakpoint pay nothing. EVEN positions hold breakpoints and ODD ones what is paid along
    /// the way. Breakpoints rise strictly, starting at 1 or past it; the list is content's to keep
    /// that way (<c>StatRulesDef.CheckKnees</c>) — this is the sim's hot path, so it assumes and does
    /// not verify.
    /// </summary>
    public static long Knee(int points, IReadOnlyList<int> knees)
    {
        long sum = 0;
        // With knees [10, 50, 20, 20] and 15 points, the first 10 points pay 50 (500) and the next
        // 5 pay 20 (100), for 600. With 30 points the result is 700, because the 10 points past 20
        // pay nothing. An unpaired trailing breakpoint is ignored.
        for (int began = 0, p = IntMath.Max(0, points), i = 0; i + 1 < knees.Count && p > began; i += 2)
        {
            sum += (long)knees[i + 1] * (IntMath.Min(p, knees[i]) - began);
            began = knees[i];
        }
        return sum;
    }

    /// <summary>The derived stat <paramref name="a"/> names — for content that forks on a <see cref="CoreAttribute"/> (<see cref="WeaponDamage"/>).</summary>
    public static int Attribute(in StatBlock s, CoreAttribute a) => a switch
    {
        CoreAttribute.Might => s.Might,
        CoreAttribute.Finesse => s.Finesse,
        CoreAttribute.Lore => s.Lore,
        CoreAttribute.Vigour => s.Vigour,
        _ => 0,
    };

    /// <summary>
    /// A weapon hit before armour: a flat base scaled by one core attribute (permille gain per point)
    /// and by the weapon's tier (permille, rounded half-up). 0 when either input is non-positive — an
    /// unarmed creature gets no WeaponDamage component at all, a tier-0 weapon deals nothing.
    /// </summary>
    public static int WeaponDamage(int baseDamage, WeaponFamilyDef family, in StatBlock s, int upgradePerMille = 1000) // CONVENTIONS-ALLOW: binary  Attribute scale × upgrade tier, both permille multipliers
    {
        if (baseDamage <= 0 || upgradePerMille <= 0)
            return 0;
        // 1000 is the unscaled weapon, so a scale of 300 makes attr 1300, or 1.3x.
        var attr = 1000L + family.ScalePerMille(Attribute(s, family.Scaling));
        // Gain x tier before the divide, so small tiers do not round down.
        var raw = ((System.Int128)baseDamage * attr * upgradePerMille + 500_000) / 1_000_000;
        return raw > int.MaxValue ? int.MaxValue : (int)raw;
    }

    /// <summary>Applied after a nonzero hit, so it cannot turn damage into a miss.</summary>
    public static int AfterArmour(int damage, int armourPerMille) // CONVENTIONS-ALLOW: binary  hit damage x armour multiplier
    {
        // The minimum of 1 below applies only to real hits.
        if (damage <= 0) return 0;
        var a = IntMath.Clamp(armourPerMille, 0, 600);
        // With 10 damage at armour 600: (4000 + 500) / 1000 = 4.
        return IntMath.Max(1, Saturate(DivRound(damage * (1000L - a), 1000)));
    }

    /// <summary>
    /// A crit rate of 0 never crits, and at the cap only rolls 0 to 49 do.
    /// </summary>
    public static bool IsCrit(uint roll, int critPerMille) => roll < (uint)IntMath.Clamp(critPerMille, 0, 50);

    /// <summary>
    /// This is 1.5x, rounded half-up: 7 becomes 11.
    /// </summary>
    public static int CritDamage(int damage) => damage <= 0 ? 0 : Saturate(DivRound(damage * 1500L, 1000));

    private static int Sum(int baseValue, int flat, long perAttribute, int min)
        => (int)IntMath.Clamp(baseValue + (long)flat + perAttribute, min, int.MaxValue);

    private static int Saturate(long v) => v > int.MaxValue ? int.MaxValue : (int)v;
}
