using System;
using System.Collections.Generic;
using System.Globalization;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Hud.Model;

/// <summary>
/// One rune button, renderer-ready - the seam between the HUD's rune row and the sim: <see cref="Rune"/> is the net id
/// landed in <c>RuneCast.Rune</c> (<see cref="RuneBook.Of"/>), <see cref="NameKey"/> the label key, and
/// <see cref="CooldownPermille"/> what the radial wipe sweeps. Empty = a stable dash, never a moving button.
/// </summary>
public readonly record struct RuneButtonView(
    int Socket, uint Rune, string NameKey, RuneEffect Effect,
    int Cost, bool Affordable, int CooldownPermille, int CooldownSecondsLeft)
{
    /// <summary>Nothing socketed - a stable dash.</summary>
    public bool Empty => Rune == 0;

    /// <summary>
    /// The craft need that defers this button (<c>hud.needs.*</c>) instead of a countdown, when its rune's cast names a
    /// weapon the bearer lacks.
    /// </summary>
    public string NeedsKey { get; init; }

    /// <summary>Pressed now and it fires.</summary>
    public bool Ready => !Empty && Affordable && CooldownPermille == 0 && NeedsKey == null;

    /// <summary>Filling casts only: the dial arcs up to <see cref="ChargePermille"/> while this many seconds remain - "hold for X".</summary>
    public int ChargePermille { get; init; }

    /// <summary>Filling casts only: seconds until the charge is spent.</summary>
    public int ChargeSecondsLeft { get; init; }

    /// <summary>Filling, mid-fill casts only: what the charge has already banked.</summary>
    public DamageType ChargeType { get; init; }

    /// <summary>The craft-need key a rune's cast names (<c>craft.rune.cast.weapon</c>) as its deferral reads, or null.</summary>
    public static string NeedsKeyOf(string castWeapon) =>
        castWeapon is null ? null : "hud.needs." + castWeapon.Replace(':', '.');
}

/// <summary>
/// The carried food's chip - a sprite over a count, never a bare number - or an empty dash when there is none.
/// </summary>
public readonly record struct FoodSlotView(int BagSlot, uint Food, string NameKey, int Count, int Left, int Cap)
{
    /// <summary>
    /// A slot was found but a summed count of zero or less still reads as no food.
    /// </summary>
    public bool HasFood => BagSlot >= 0 && Count > 0;
}

/// <summary>
/// One restorative buff above the rune row - the food event's folded state, renderer-ready while it lasts.
/// <see cref="NameKey"/> is the label to show.
/// </summary>
public readonly record struct BuffChip(bool Mend, string NameKey, int SecondsLeft);

/// <summary>
/// The food/rune feedback's shared reads - one definition the renderer and the tests both ask rather than each re-deriving
/// the math. The state model answers, the renderer decides who draws which color.
/// </summary>
public static class RuneFoodRules
{
    /// <summary>Focus held when neither the snapshot nor the <see cref="FoodStatePacket"/> speaks yet - the sim default.</summary>
    public const int DefaultFocusCap = 100;

    /// <summary>How long the refusal line holds after a press.</summary>
    public const int CapMessageMs = 1600;

    /// <summary>
    /// The FOCUS the chip owes - non-zero only while the pressed button could not be afforded, needs no weapon, and the
    /// press is still inside <see cref="CapMessageMs"/>: a hold the gate refused, so the bar must also say how far short
    /// it is. Quiet while affordable, because there is nothing wrong.
    /// </summary>
    public static int FocusShort(in RuneButtonView pressed, long sincePressMs) =>
        !pressed.Empty && !pressed.Affordable && pressed.NeedsKey is null && sincePressMs >= 0 && sincePressMs < CapMessageMs
            ? pressed.Cost
            : 0;

    /// <summary>
    /// The craft name the refusal owes when a rune's cast names a weapon the bearer lacks: the same window
    /// <see cref="FocusShort"/> holds, so the two lines read as one statement, and null the rest of the time - an empty
    /// button and a press the window has passed say nothing.
    /// </summary>
    public static string WeaponShort(in RuneButtonView pressed, long sincePressMs) =>
        !pressed.Empty && sincePressMs >= 0 && sincePressMs < CapMessageMs ? pressed.NeedsKey : null;

    /// <summary>A zero stat cap reads as the sim's own default rather than an empty bar - a snapshot a tick old must not blank the chip.</summary>
    public static int FocusCap(uint statsCap) =>
        statsCap == 0 ? DefaultFocusCap : (int)Math.Min(statsCap, int.MaxValue);

    /// <summary>
    /// Rune and food labels use the item key scheme, so their keys resolve the same way items do.
    /// </summary>
    public static string NameKey(string id) => ItemDef.DefaultKey(id);

    /// <summary>One socket's button, renderer-ready. <paramref name="nextTick"/> is <see cref="ClientSession.NextTick"/>.</summary>
    public static RuneButtonView Button(int socket, RuneDef def, in RuneState r, long nextTick)
    {
        // A null def yields Rune 0, which Empty reads as the dash. The Mend effect and zero costs
        // are only filler.
        if (def is null) return new RuneButtonView(socket, 0, "", RuneEffect.Mend, 0, false, 0, 0);
        // A ready time already passed reads as no wait at all, never a negative one.
        long left = Math.Max(0L, r.ReadyAt(socket) - nextTick);
        // The floor of 1 keeps a nearly finished cooldown visible and keeps Ready false until the
        // wait is really gone. With CooldownTicks 3000 and 2 ticks left, 2000/3000 is 0 but reads
        // 1. The ceiling of 1000 covers a wait longer than the cooldown, and the <= 0 test guards
        // the division.
        int permille = def.CooldownTicks <= 0 || left == 0
            ? 0
            : (int)Math.Clamp(left * 1000L / def.CooldownTicks, 1, 1000);
        // Ticks are 20 ms, and the count rounds up so a cooling button never shows 0 s. For
        // example, 51 ticks is 1020 ms and shows 2 s.
        int secs = (int)((left * 20 + 999) / 1000);
        return new RuneButtonView(socket, def.Hash, NameKey(def.Id), def.Effect,
            def.FocusCost, r.Focus >= def.FocusCost, permille, secs);
    }

    /// <summary>
    /// The band boundaries the row must span for <paramref name="cap"/> and these buttons' costs: one tick at each
    /// distinct cost - the only points where the affordable band can change - as permille of <paramref name="cap"/>,
    /// <b>sorted ascending, with no cap-edge point</b>. Each renderer builds a fresh set per frame (an empty row under
    /// no focus cap); sorting is what keeps those fresh sets reading as the same row. A cost at or past the cap could
    /// never be reached and is dropped here. Composed in model space - the renderer stamps, it never re-derives what to span.
    /// </summary>
    public static IReadOnlyList<int> Ticks(int cap, params RuneButtonView[] buttons)
    {
        var ticks = new List<int>();
        // A zero or negative cap gives an empty row and avoids dividing by zero below.
        if (cap <= 0) return ticks;
        foreach (var b in buttons)
        {
            // Empty or free buttons need no tick, and a cost at or past the cap is dropped, so no
            // tick ever lands on the cap edge.
            if (b.Empty || b.Cost <= 0 || b.Cost >= cap) continue;
            // Integer permille truncates, so cap 100 and cost 25 give 250. Costs that truncate to
            // the same permille collapse into one tick through the Contains check.
            int at = b.Cost * 1000 / cap;
            if (!ticks.Contains(at)) ticks.Add(at);
        }
        // Sorting makes sets built from the same buttons in any order compare equal.
        ticks.Sort();
        return ticks;
    }

    /// <summary>
    /// First food in the bag, its count, and the held portions; <paramref name="nameKey"/> resolves the live key from
    /// the item's id, with the food book's own key as the fallback. Bag walked front to back.
    /// </summary>
    public static FoodSlotView Food(ReadOnlySpan<Calrivan.Protocol.ItemSlotEntry> bag, FoodBook book, int left, int cap,
        Func<uint, string> nameKey = null)
    {
        int slot = -1;
        uint food = 0;
        // Only the first slot holding a food sets which food the chip shows.
        for (int i = 0; i < bag.Length; i++)
            if (bag[i].Count != 0 && book.Of(bag[i].Def) is not null) { slot = i; food = bag[i].Def; break; }
        int count = 0;
        if (slot >= 0)
            for (int i = 0; i < bag.Length; i++)
                if (bag[i].Def == food) count += bag[i].Count;
        // The caller's resolver wins, then the food book's key. An empty key only results when
        // neither resolves.
        return new FoodSlotView(slot, food,
            slot >= 0 ? nameKey?.Invoke(food) ?? (book.Of(food) is { } d ? NameKey(d.Id) : "") : "",
            count, Math.Clamp(left, 0, Math.Max(0, cap)), cap);
    }

    /// <summary>Seconds, or minutes:seconds from a minute up.</summary>
    public static string Time(int seconds)
    {
        // Negative input shows as 0 s. For example, 125 gives "2:05" and 45 gives "45 s".
        if (seconds < 0) seconds = 0;
        return seconds >= 60
            ? (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture)
            : seconds.ToString(CultureInfo.InvariantCulture) + " s";
    }
}

/// <summary>
/// One frame's read of a food buff's carrier - a sample on the renderer's own clock, folded into a chip and
/// discarded. A food carries at most one buff, so ONE clock serves it: each event restamps and the countdown reads
/// from the last stamp.
/// </summary>
public sealed class FoodBuffClock
{
    private long _atMs;
    private uint _buff;      // what the last packet reported active - 0 once a report says death
    private long _ticksLeft;
    /// <summary>
    /// Starting at -1 makes the first Update always stamp, for any count of zero or more.
    /// </summary>
    private int _seen = -1;  // the last count seen; the clock only restamps on a change

    /// <summary>The active buff's stat id (net-interned), 0 when the last report said none is active.</summary>
    public uint Buff => _buff;

    /// <summary>
    /// Restamps whenever <paramref name="count"/> differs from what was seen: takes the packet's buff and its ticks
    /// left, or clears both when the packet reports death.
    /// </summary>
    public void Update(int count, in FoodStatePacket p, long nowMs)
    {
        // The stamp moves only when the count changes. Restamping on every repeated packet would
        // reset the start each frame and freeze the countdown.
        if (count == _seen) return;
        _seen = count;
        _atMs = nowMs;
        // A death report zeroes both buff and ticks, so SecondsLeft reads 0 from then on.
        bool dead = p.Event == 4;
        _buff = dead ? 0 : p.Buff;
        _ticksLeft = dead ? 0 : p.BuffTicksLeft;
    }

    /// <summary>Seconds until the buff runs out as of <paramref name="nowMs"/>; 0 once it has (<see cref="Buff"/> is the only "is there one").</summary>
    public int SecondsLeft(long nowMs)
    {
        if (_buff == 0) return 0;
        // The ticks left at the stamp, at 20 ms each, minus the time since. For 150 ticks with
        // 1200 ms passed, 1800 ms remain, which shows 2 s.
        long left = _ticksLeft * 20L - (nowMs - _atMs);
        return left > 0 ? (int)((left + 999) / 1000) : 0;
    }
}

/// <summary>
/// One frame's read of the casts (<see cref="RuneCastPacket"/>), folded into per-caster remembrances the frame they
/// land: the running mend, the last rune, the cast stamp, the talent casts, and the current imbue. Each remembrance
/// expires on its own clock, and a cast end or interrupt clears the mend early.
/// Time reads on the renderer's clock (millis).
/// </summary>
public sealed class RuneEventFeed
{
    /// <summary>
    /// Entries are keyed by caster id and stay once written, apart from the mend removed on an end.
    /// Stale entries read as absent through their deadlines.
    /// </summary>
    private readonly Dictionary<uint, long> _mendUntil = new();
    private readonly Dictionary<uint, uint> _lastRune = new();
    private readonly Dictionary<uint, long> _castAt = new();
    private readonly Dictionary<uint, int> _talentCasts = new();
    // (rune, runs until): the caster's current imbue, per caster. Expires on the window the cast declared, like the
    // mend - a missed end cannot strand it.
    private readonly Dictionary<uint, (uint Rune, long Until)> _imbues = new();
    /// <summary>
    /// Starts at 0, so the first Update folds every packet still in the window.
    /// </summary>
    private int _seen;

    public int Casts { get; private set; }
    public int MendsEnded { get; private set; }

    /// <summary>
    /// Folds the new casts from the event stream into the remembrances. <paramref name="fresh"/>, when given,
    /// additionally gathers the packets that arrived this frame, in arrival order.
    /// </summary>
    public void Update(IReadOnlyList<RuneCastPacket> events, int total, RuneBook book, long nowMs,
        List<RuneCastPacket> fresh = null)
    {
        // Only the kept tail of the window is folded. With 64 kept, 100 seen and 110 total, the
        // last 10 are read. If total drops below what was seen, added goes negative, nothing
        // folds, and the count resyncs.
        int added = Math.Min(events.Count, total - _seen);
        _seen = total;
        for (int i = events.Count - added; i < events.Count; i++)
        {
            var ev = events[i];
            fresh?.Add(ev);
            switch (ev.Kind)
            {
                case 1: // cast
                    Casts++;
                    _lastRune[ev.Caster] = ev.Rune;
                    _castAt[ev.Caster] = nowMs;
                    // Socket 255 is the talent socket, so each such cast counts once toward
                    // TalentCasts.
                    if (ev.Socket == 255) _talentCasts[ev.Caster] = TalentCasts(ev.Caster) + 1; // talent socket
                    if (book.Of(ev.Rune) is { Effect: RuneEffect.Mend } heal)
                        _mendUntil[ev.Caster] = nowMs + (heal.CastTicks + heal.HealTicks) * 20L;
                    if (book.Of(ev.Rune) is { Imbues: true } imbue)
                        _imbues[ev.Caster] = (ev.Rune, nowMs + imbue.BuffTicks * 20L);
                    break;
                // An end or interrupt clears only the mend; the imbue, last rune and cast stamp
                // remain. MendsEnded counts every such event, even when no mend was running.
                case 2 or 3: // cast end or interrupt
                    MendsEnded++;
                    _mendUntil.Remove(ev.Caster);
                    break;
            }
        }
    }

    /// <summary><paramref name="caster"/>'s remainder in ms while THEIR mend still runs; 0 once it has.</summary>
    public long MendLeftMs(uint caster, long nowMs)
    {
        // An expired deadline stays stored but reads 0.
        return _mendUntil.TryGetValue(caster, out long until) && until > nowMs ? until - nowMs : 0;
    }

    /// <summary>
    /// <paramref name="caster"/>'s imbue remembrance as the rune def and the ms it still runs, or (null, 0) while
    /// it has none. Resolved against the given book.
    /// </summary>
    public (RuneDef Def, long LeftMs) ImbueOf(uint caster, long nowMs, RuneBook book)
    {
        // A rune the given book no longer knows reads as no imbue, even inside its window.
        if (_imbues.TryGetValue(caster, out var im) && im.Until > nowMs &&
            book.Of(im.Rune) is { } def)
            return (def, im.Until - nowMs);
        return (null, 0);
    }

    /// <summary>How many casts the caster has landed from a Talent.</summary>
    public int TalentCasts(uint caster) => _talentCasts.TryGetValue(caster, out int n) ? n : 0;

    /// <summary>The rune the caster most recently cast, 0 if none. Per caster like the mend.</summary>
    public uint LastRune(uint caster) => _lastRune.TryGetValue(caster, out uint r) ? r : 0;

    /// <summary>The slack past a cast's span that <see cref="HoldingStrike"/> still counts as holding.</summary>
    public const long HoldHitSlackMs = 500;

    /// <summary>
    /// The kind whose Telegraph this <paramref name="caster"/> still holds, or null if it's idle, its remembered cast
    /// isn't a Strike, the Strike it remembers carries no hold, or more than one cast's span plus
    /// <see cref="HoldHitSlackMs"/> has passed since that cast.
    /// </summary>
    public RuneDef HoldingStrike(uint caster, long nowMs, RuneBook book)
    {
        if (!_castAt.TryGetValue(caster, out long at) ||
            book.Of(LastRune(caster)) is not { Effect: RuneEffect.Strike, HoldTicks: > 0 } def)
            return null;
        // The hold lasts the cast span plus the slack. With CastTicks 25 that is 500 ms plus 500
        // ms, 1000 ms after the cast stamp.
        return nowMs - at > def.CastTicks * 20L + HoldHitSlackMs ? null : def;
    }

    /// <summary>
    /// The cast clip one rune's cast names: the configured runes take their own clips; a Strike with a width and every
    /// buff or ward is a staff cast, any other Strike or brand-type rune a rune brand, and everything else the mend's cue.
    /// </summary>
    public static string Clip(RuneDef def) => def?.Id switch
    {
        "base:rune_brand_strike" => "rune_brand",
        "base:rune_kindling_cleave" => "rune_cleave",
        "base:rune_pinning_shot" => "rune_pin",
        "base:rune_lunging_thrust" => "rune_thrust",
        "base:rune_whirling_edge" => "rune_whirl",
        "base:rune_earthsplitter" => "rune_crack",
        "base:rune_leaping_chop" => "rune_leap",
        "base:rune_tumbling_shot" => "rune_tumble",
        "base:rune_volley" => "rune_volley",
        _ => def?.Effect switch
        {
            RuneEffect.Imbue or RuneEffect.Ward => "staff_cast",
            RuneEffect.Strike when def.HalfWidthMm > 0 => "staff_cast",
            RuneEffect.Strike or RuneEffect.Bolt or RuneEffect.Chain => "rune_brand",
            _ => "rune_mend",
        },
    };
}
