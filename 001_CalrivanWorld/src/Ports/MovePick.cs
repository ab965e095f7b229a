using System;
using Obririx.Sim.Kernel;
using static Obririx.Sim.Kernel.DefJson;

namespace Calrivan.World.Ports;

/// <summary>
/// One move's counter shape.
/// <code>
/// { "focus": 20, "hold_ticks": 500, "poise_percent": 400 }
/// </code>
/// </summary>
/// <param name="Focus">focus the counter grants, 0 or more.</param>
/// <param name="HoldTicks">the window's length in ticks, 0 to 500.</param>
/// <param name="PoisePercent">poise damage on landing; a move counters only when it is above 0.</param>
public readonly record struct CounterRule(int Focus, int HoldTicks, int PoisePercent)
{
    public static readonly CounterRule None = new(0, 0, 0);

    public bool Counters => PoisePercent > 0;

    /// <summary>
    /// Field order fixes the canonical bytes, so reordering changes them.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteInt32(Focus);
        w.WriteInt32(HoldTicks);
        w.WriteInt32(PoisePercent);
    }

    public static CounterRule Parse(string family, System.Text.Json.JsonElement move)
    {
        if (!move.TryGetProperty("counter", out var c)) return None;
        Only(c, "focus", "hold_ticks", "poise_percent");

        var rule = new CounterRule(Int(c, "focus"), Int(c, "hold_ticks"), Int(c, "poise_percent"));
        // A declared counter needs poise_percent of at least 1, so a parsed rule always Counters.
        // An absent one is None.
        if (rule.Focus < 0 || rule.HoldTicks is < 0 or > 500 || rule.PoisePercent is < 1 or > 1000)
            throw new FormatException(family + ": counter focus 0 or more, hold_ticks 0 to 10 s of ticks, poise_percent 1 to 1000");
        return rule;
    }
}

/// <summary>A directed message granting focus to a player.</summary>
public readonly record struct FocusGainMessage(EntityId Player, int Amount);

/// <summary>
/// The forcing rules a move declares; any one that holds forces the move past its weight.
/// </summary>
public readonly record struct BrainForce(
    bool Ready, int BeyondMm, int WithinMm, int BelowPercent, int AfterAttacks,
    int PlayersWithinMm = 0, int AtLeast = 0)
{
    /// <summary>
    /// PlayersWithinMm is not read here, and AtLeast alone marks the player-count rule.
    /// </summary>
    public bool Any => Ready || BeyondMm > 0 || WithinMm > 0 || BelowPercent > 0 || AfterAttacks > 0 || AtLeast > 0;
}

/// <summary>
/// The eight-deep move history, packed into one ulong so the monster keeps a value type.
/// Each byte is a move index plus one, low byte most recent.
/// </summary>
public static class MoveHistory
{
    public const int Depth = 8;
    public const ulong Empty = 0;

    /// <summary>
    /// Storing move + 1 keeps 0 as the empty slot, so At reads -1 past the recorded moves, and move
    /// indexes must stay below 255. The shift drops the oldest entry. Example: Push(Empty, 2) is
    /// 0x03, At(h, 0) is 2 and At(h, 1) is -1.
    /// </summary>
    public static ulong Push(ulong history, int move) => (history << 8) | (byte)(move + 1);

    /// <summary>The move <paramref name="ago"/> attacks back, or -1 when fewer recorded.</summary>
    public static int At(ulong history, int ago) => (int)((history >> (8 * ago)) & 0xFF) - 1;

    /// <summary>
    /// Attacks since this move last fired, 0 when it was the most recent, and Depth when it
    /// is not in the history. This is the quantity min_attacks_between compares.
    /// </summary>
    public static int AttacksSince(ulong history, int move)
    {
        // An absent move reports Depth, 8, which exceeds MaxRepeatRule, so it passes any
        // min_attacks_between and meets any after_attacks up to 8.
        for (int ago = 0; ago < Depth; ago++) if (At(history, ago) == move) return ago;
        return Depth;
    }

    /// <summary>Back-to-back run of this move.</summary>
    public static int Run(ulong history, int move)
    {
        int run = 0;
        while (run < Depth && At(history, run) == move) run++;
        return run;
    }
}

/// <summary>The sensed inputs the move gates read on one tick.</summary>
public readonly record struct PickView(
    long D2, int FacingGap, bool InSight, ulong History,
    bool ClockReady, bool AlliesHurt, int HealthPercent, int Tokens = 31, int PlayersNear = 0);

/// <summary>
/// Pure move picking, no world access. D² is long so two 20 m squared values cannot wrap int.
/// </summary>
public static class MovePick
{
    public const int NoPick = -1;

    /// <summary>The pick stream the brain lives on.</summary>
    public const uint Stream = 0x8000_0100;

    public const int DefaultWeight = 1;

    /// <summary>The largest max_consecutive or min_attacks_between a move may declare.</summary>
    public const int MaxRepeatRule = 7;

    /// <summary>
    /// Draws the pick under the repeat rules; when they leave nothing to pick, draws again
    /// without them and reports the pick as waived.
    /// </summary>
    public static int Pick(MonsterBrain brain, MonsterSpeciesDef sp, in PickView view, ulong draw, out bool waived)
    {
        waived = false;
        int m = PickPass(brain, sp, view, draw, repeatRules: true);
        if (m != NoPick) return m;
        // Only the repeat rules are dropped on this pass, and the same draw is reused, so a tick's
        // pick stays deterministic. waived is true only when this relaxed pass actually finds a
        // move.
        m = PickPass(brain, sp, view, draw, repeatRules: false);
        waived = m != NoPick;
        return m;
    }

    private static int PickPass(MonsterBrain brain, MonsterSpeciesDef sp, in PickView view, ulong draw, bool repeatRules)
    {
        var moves = brain.Moves;
        Span<int> weights = stackalloc int[moves.Length];

        bool any = false, forced = false;
        for (int k = 0; k < moves.Length; k++)
        {
            if (!Eligible(brain, sp, k, view, repeatRules)) continue;
            any = true;
            if (Forced(moves[k], k, view)) forced = true;
        }

        // Nothing eligible: no pick this tick.
        if (!any) return NoPick;

        // When any eligible move is forced, unforced moves get weight 0, so the draw lands only
        // among forced ones. Ineligible moves always get 0.
        for (int k = 0; k < moves.Length; k++)
            weights[k] = Eligible(brain, sp, k, view, repeatRules) && (!forced || Forced(moves[k], k, view))
                ? moves[k].Weight : 0;

        return CounterRng.PickWeighted(draw, weights);
    }

    /// <summary>
    /// Whether a move may fire, from the species tables and the live view.
    /// </summary>
    public static bool Eligible(MonsterBrain brain, MonsterSpeciesDef sp, int k, in PickView view, bool repeatRules = true)
    {
        var m = brain.Moves[k];
        if (m.MinMm > 0 && view.D2 < Sq(m.MinMm)) return false;
        long reach = ReachMm(sp, m);
        // Reach 0 leaves a rooted move unlimited. Walking monsters skip this check.
        if (brain.Walk == BrainWalk.Rooted && reach > 0 && view.D2 > reach * reach) return false;
        if (m.Front && view.FacingGap > 64) return false;
        if ((m.Sight && !view.InSight) || (m.Cooldown && !view.ClockReady) || (m.AlliesHurt && !view.AlliesHurt))
            return false;
        if ((view.Tokens & AttackTokens.Bit(AttackTokens.Of(sp, m).Token)) == 0) return false;
        // The repeat checks come last, so the relaxed pass still applies every other gate.
        if (!repeatRules) return true;
        if (m.MinAttacksBetween > 0 && MoveHistory.AttacksSince(view.History, k) < m.MinAttacksBetween) return false;
        // MaxConsecutive 0 means no limit. With 2, a move used on both of the last two attacks is
        // blocked.
        return m.MaxConsecutive == 0 || MoveHistory.Run(view.History, k) < m.MaxConsecutive;
    }

    /// <summary>
    /// The forcing rules: true forces the move past its weight.
    /// </summary>
    public static bool Forced(BrainMove m, int k, in PickView view)
    {
        var f = m.Force;
        return f.Ready
            || (f.BeyondMm > 0 && view.D2 > Sq(f.BeyondMm))
            || (f.WithinMm > 0 && view.D2 < Sq(f.WithinMm))
            || (f.BelowPercent > 0 && view.HealthPercent <= f.BelowPercent)
            || (f.AfterAttacks > 0 && MoveHistory.AttacksSince(view.History, k) >= f.AfterAttacks)
            || (f.AtLeast > 0 && view.PlayersNear >= f.AtLeast);
    }

    public static int ReachMm(MonsterSpeciesDef sp, BrainMove m) => sp.Move(m.Role).TriggerMm;

    /// <summary>
    /// Widening first keeps 50,000 mm from wrapping, since its square of 2,500,000,000 is over
    /// int's maximum.
    /// </summary>
    private static long Sq(int mm) => (long)mm * mm;
}
