using System;
using System.Collections.Generic;
using System.Linq;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The load-time checks on a run modifier — eager, so a mistake shows when the
/// pack loads.
/// </summary>
internal static class RunModifierCheck
{
    public static void Validate(RunModifierDef d)
    {
        if (!ContentId.IsValid(d.Id))
            throw new FormatException($"run modifier id '{d.Id}' is not <pack>:<name>");

        if (d.Price is < 1 or > 10000
            || d.Value is < 1 or > 1000
            || d.DamageRating is < 0 or > 1000)
            throw new FormatException(
                $"run modifier {d.Id}: price 1 to {10000}, value 1 to {1000}, " +
                $"damage 0 to {1000}");

        if (d.ReachMm is < 0 or > 8000
            || d.DurationTicks is < 0 or > 500
            || d.Count is < 0 or > 4)
            throw new FormatException(
                $"run modifier {d.Id}: reach_mm 0 to {8000}, " +
                $"duration_ticks 0 to {500}, count 0 to {4}");

        if (d.FamilyId is not null && !ContentId.IsValid(d.FamilyId))
            throw new FormatException($"run modifier {d.Id}: family '{d.FamilyId}' is not <pack>:<name>");

        // These blocks must use the Always trigger, and every other block must not.
        var always = d.Block is ModifierBlock.Damage or ModifierBlock.Passive or ModifierBlock.Health or ModifierBlock.EmberGreed;
        if (always != (d.Trigger == ModifierTrigger.Always))
            throw new FormatException(
                $"run modifier {d.Id}: a {d.Block} block is {(always ? "always on" : "fired by a trigger")}");

        // A passive block lends a run-safe talent's keyword while the modifier is
        // racked.
        if (d.Block == ModifierBlock.Passive && Array.IndexOf(RunModifierDef.RunSafePassives, d.Passive) < 0)
            throw new FormatException(
                $"run modifier {d.Id}: a passive block lends one of {string.Join(", ", RunModifierDef.RunSafePassives)}");

        if (d.Block != ModifierBlock.Passive && d.Passive != TalentEffect.None)
            throw new FormatException($"run modifier {d.Id}: passive only on a passive block");

        if (d.Block is ModifierBlock.Shockwave or ModifierBlock.Patch && d.ReachMm == 0)
            throw new FormatException($"run modifier {d.Id}: a {d.Block} block needs reach_mm");

        // A patch must last at least 10 ticks.
        if (d.Block == ModifierBlock.Patch && d.DurationTicks < 10)
            throw new FormatException(
                $"run modifier {d.Id}: a patch lasts at least one pulse ({10} ticks)");

        // A split fires on a charged hit, with a count of shards.
        if (d.Block == ModifierBlock.Split && (d.Trigger != ModifierTrigger.ChargedHit || d.Count == 0))
            throw new FormatException($"run modifier {d.Id}: a split fires on a charged hit with a count of shards");

        // A modifier that hurts on its own is rated against the run's damage cap.
        var hurts = d.Block is ModifierBlock.Shockwave or ModifierBlock.Patch
                    || d.Passive == TalentEffect.Riposte;
        // A Damage block is exempt, so it may carry a rating or not. For every other block, a
        // rating is required exactly when it hurts.
        if (d.Block != ModifierBlock.Damage && hurts != (d.DamageRating > 0))
            throw new FormatException(
                $"run modifier {d.Id}: a modifier that hurts on its own is rated against the damage cap, " +
                $"and only one that hurts");

        ValidateFamilyRatings(d, hurts);
    }

    /// <summary>
    /// A modifier that hurts on its own may rate its damage per weapon family.
    /// Only a modifier of any weapon may do so, and no family rating passes its
    /// own damage rating.
    /// </summary>
    private static void ValidateFamilyRatings(RunModifierDef d, bool hurts)
    {
        if (d.FamilyRatings.Length == 0)
            return;

        if (!hurts)
            throw new FormatException(
                $"run modifier {d.Id}: damage_by_family only on a modifier that hurts on its own");

        // A family of zero means any weapon, and only such a modifier may rate per family.
        if (d.Family != 0)
            throw new FormatException(
                $"run modifier {d.Id}: damage_by_family only on a modifier of any weapon " +
                "(one of a family rates its damage)");

        foreach (var family in d.FamilyRatingIds)
            if (!ContentId.IsValid(family))
                throw new FormatException($"run modifier {d.Id}: damage_by_family family '{family}' is not <pack>:<name>");

        // Each family rating must stay between 0 and the modifier's own damage rating.
        foreach (var (_, rating) in d.FamilyRatings)
            if (rating is < 0 || rating > d.DamageRating)
                throw new FormatException(
                    $"run modifier {d.Id}: damage_by_family ratings 0 to its damage ({d.DamageRating})");
    }
}

/// <summary>Every run modifier in the pack, addressable by full identity.</summary>
public sealed class RunModifierBook
{
    private readonly RunModifierDef[] _all;

    public RunModifierBook(IReadOnlyList<RunModifierDef> defs)
    {
        // Copying into a private array means later changes to the caller's list do not reach the
        // book.
        _all = new RunModifierDef[defs.Count];
        for (var i = 0; i < defs.Count; i++)
            _all[i] = defs[i];

        // Sorting by hash is what lets Of binary-search. If two defs share a hash, Of returns
        // whichever one the search lands on.
        Array.Sort(_all, static (a, b) => a.Hash.CompareTo(b.Hash));
    }

    public IReadOnlyList<RunModifierDef> All => _all;

    public RunModifierDef? Of(uint hash)
    {
        var lo = 0;
        var hi = _all.Length - 1;
        while (lo <= hi)
        {
            // The unsigned shift halves lo + hi without overflowing int.
            var mid = (int)((uint)(lo + hi) >> 1);
            var h = _all[mid].Hash;
            if (h == hash) return _all[mid];
            if (h < hash) lo = mid + 1;
            else hi = mid - 1;
        }

        return null;
    }
}

/// <summary>One racked modifier's block, scaled to the run's caps.</summary>
public readonly record struct RunEffect(
    uint Modifier,
    ModifierTrigger Trigger,
    ModifierBlock Block,
    int Value,
    int ReachMm,
    int DurationTicks,
    int Count,
    TalentEffect Passive,
    // The weapon family the modifier belongs to; zero for any weapon.
    uint Family);

/// <summary>Damage and health caps and the run set they resolve to.</summary>
public static class ModifierCaps
{
    /// <summary>
    /// The result is a per-mille factor: 1000 while the pooled rating fits the cap, else
    /// cap/rating. For example, a rating of 1500 against a cap of 1000 gives 666, and a rating of 0
    /// gives 1000.
    /// </summary>
    public static int Scale(long rating, int cap) => rating <= cap ? 1000 : (int)(cap * 1000L / rating);

    /// <summary>
    /// The product is widened to long so a large value times a factor up to 1000 cannot overflow,
    /// then truncated. For example, 300 at 666 gives 199.
    /// </summary>
    public static int Scaled(int value, int scale) => (int)((long)value * scale / 1000);

    /// <summary>Bonus damage from the rated modifiers, scaled as one pool.</summary>
    public static int AddedDamage(ReadOnlySpan<uint> slots, RunModifierBook book, int cap, uint main = 0, uint ranged = 0)
    {
        // The factor comes from the whole pool's rating, so every rated modifier shrinks by the
        // same share rather than each being capped alone.
        var scale = Scale(Rating(slots, book, main, ranged), cap);
        var added = 0;
        foreach (var hash in slots)
            if (hash != 0 && book.Of(hash) is { } d)
                added += Scaled(d.RatingFor(main, ranged), scale);

        return added;
    }

    public static RunModifierSet Resolve(
        ReadOnlySpan<uint> slots,
        RunModifierBook book,
        RunEconomyDef economy,
        int auraHealth,
        uint main = 0,
        uint ranged = 0) =>
        Resolve(slots, book, economy.DamageCap, economy.HealthCap, auraHealth, main, ranged);

    public static RunModifierSet Resolve(
        ReadOnlySpan<uint> slots,
        RunModifierBook book,
        int damageCap,
        int healthCap,
        int auraHealth,
        uint main,
        uint ranged)
    {
        var set = new RunModifierSet
        {
            DamageScale = Scale(Rating(slots, book, main, ranged), damageCap)
        };
        // Health is summed as a long and only clamped to the cap at the end, so the aura plus
        // every Health block cannot overflow first.
        long health = auraHealth;

        foreach (var hash in slots)
        {
            // A zero hash marks an empty slot, and a hash the book does not hold is skipped the
            // same way.
            var d = hash == 0 ? null : book.Of(hash);
            if (d is null)
                continue;

            // A modifier rated against the damage cap is scaled by the pool's factor.
            var value = d.DamageRating > 0 ? Scaled(d.Value, set.DamageScale) : d.Value;
            // Damage blocks add their scaled value, while Health blocks add their raw value, which
            // the health cap limits instead.
            if (d.Block == ModifierBlock.Damage)
                set.DamageBonus += value;
            else if (d.Block == ModifierBlock.Health)
                health += d.Value;

            // Every held modifier gets an effect, including Damage and Health blocks.
            set.Effects[set.Count++] = new RunEffect(
                d.Hash, d.Trigger, d.Block, value, d.ReachMm, d.DurationTicks, d.Count, d.Passive, d.Family);
        }

        set.HealthBonus = (int)IntMath.Min(health, healthCap);
        return set;
    }

    private static long Rating(ReadOnlySpan<uint> slots, RunModifierBook book, uint main, uint ranged)
    {
        long sum = 0;
        foreach (var hash in slots)
            if (hash != 0 && book.Of(hash) is { } d)
                sum += d.RatingFor(main, ranged);

        return sum;
    }
}

/// <summary>
/// Server → client: the racked modifiers and the run's caps, so the client can
/// derive the run set against the same numbers the host applies.
/// </summary>
public readonly record struct RunModifiersMessage(
    ModifierSlots Slots,
    int AuraHealth,
    int DamageCap,
    int HealthCap);

/// <summary>A run modifier acted, for any viewer.</summary>
public sealed record ModifierFxEvent(
    int Player,
    uint Modifier,
    ModifierBlock Block,
    int X,
    int Y,
    int ReachMm,
    int DurationTicks) : SimEvent;
