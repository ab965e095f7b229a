using System;
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// The client's carried HUD state. Time in, state out — no wall clock inside. Holds the only things that need memory: the
/// dying edge (so the fade can run the right way) and the last health reading (so a fall can light a red flash).
/// </summary>
public sealed class HudModel
{
    /// <summary>The down fade: out over this on falling, back in over <see cref="FadeInMs"/> on getting up.</summary>
    public const int FadeOutMs = 300;
    public const int FadeInMs = 600;

    /// <summary>Link line thresholds.</summary>
    public const int GoodRttMs = 80;
    public const int FairRttMs = 150;
    public const int GoodLossPercent = 1;
    public const int FairLossPercent = 5;

    /// <summary>No action ledger this frame — the meter goes dark rather than guessing. A real reading is
    /// never negative, so this can't be mistaken for one.</summary>
    public const int NoStamina = int.MinValue;

    /// <summary>How long the red flash of a hit lasts.</summary>
    public const int HitFlashMs = 400;

    /// <summary>How long a refused dodge flashes.</summary>
    public const int NoDodgeFlashMs = 700;

    /// <summary>The drain trails a fall: the hurt shows at once, the ghost beneath it catches up.</summary>
    public const int ChipHoldMs = 450;
    public const int ChipDrainMs = 380;

    /// <summary>The place name holds, then dissolves on its own.</summary>
    public const int PlaceNameMs = 2500;
    public const int UnknownRiseIn = int.MinValue; // the server gave no rise time: the local down count is used

    /// <summary>
    /// Everything the overlay shows for one frame, read from the client.
    /// </summary>
    public HudState Update(GameClient client, long nowMs)
    {
        // Before the welcome nothing is measured yet, so health and round trip go in as -1 and the
        // link line reads Unknown rather than Poor.
        if (client is null || !client.Welcomed)
            return Update(nowMs, false, -1, false, -1, 0);

        // With no sample for the player's own entity, health is -1: the bar is hidden and no hit
        // flash or drain can start from it.
        int hp = client.TryLatest(client.Self, out RemoteSample s, out _) ? s.Hp : -1;
        int stamina = client.HasPrediction ? client.PredictedActions.Stamina : NoStamina;
        return Update(nowMs, true, hp, client.OwnDown,
            client.ClockReady ? client.RttMs : -1, client.SnapshotLossPercent, stamina, client.DodgeRefusedAtMs,
            client.OwnDown ? client.OwnRiseInMs(nowMs) : -1);
    }

    /// <summary>
    /// The pure form: every clock reading comes in as an argument, so the same inputs always give
    /// the same frame apart from the carried fields.
    /// </summary>
    public HudState Update(long nowMs, bool inWorld, int healthPercent, bool down, int rttMs, int lossPercent,
        int stamina = NoStamina, long dodgeRefusedAtMs = long.MinValue, int riseInMs = UnknownRiseIn)
    {
        // When no refusal was recorded this difference is meaningless, so the first test of the
        // flash condition throws it away before it is used.
        long since = nowMs - dodgeRefusedAtMs;
        // Runs from 1000 down to 0 over 700 ms; 350 ms after a refusal it reads 500.
        int dodgeFlash = dodgeRefusedAtMs != long.MinValue && since >= 0 && since < NoDodgeFlashMs
            ? (int)(1000 - since * 1000 / NoDodgeFlashMs) : 0;
        // A fall re-lights the flash even if the pulse was still in progress; no flash while down.
        if (healthPercent >= 0 && _lastHp >= 0 && healthPercent < _lastHp)
        {
            if (!down) _flashMs = nowMs;
            // The one carried across a new fall: health can drop twice inside the 380 ms drain, and the second drop can be bigger.
            _chipFrom = Math.Max(_lastHp, Chip(nowMs, _lastHp));
            _chipMs = nowMs;
        }
        int chip = healthPercent < 0 ? -1 : Math.Max(healthPercent, Chip(nowMs, healthPercent));
        // A -1 reading is stored as well, so the first real reading after it lights no flash.
        _lastHp = healthPercent;
        long age = nowMs - _flashMs;
        // 1000 at the hit, down to 0 over 400 ms; 100 ms in it reads 750.
        int flash = _flashMs != long.MinValue && age < HitFlashMs ? (int)(1000 - age * 1000 / HitFlashMs) : 0;
        // Read before the edge is handled, so a flip in mid-fade starts from the level on screen
        // instead of jumping.
        int fadeAt = FadeAt(nowMs);

        if (down != _down)
        {
            // Getting up shows the place name again.
            if (_down && !down) _arrivedMs = nowMs;
            _down = down;
            _edgeMs = nowMs;
            _fadeAtEdge = fadeAt;
        }
        long age2 = nowMs - _arrivedMs;
        int placeName = _arrivedMs != long.MinValue && age2 < PlaceNameMs ? (int)(1000 - age2 * 1000 / PlaceNameMs) : 0;
        int rise = !down ? -1
            : riseInMs != UnknownRiseIn && riseInMs >= 0 ? riseInMs : (int)Math.Max(0L, DownMs - (nowMs - _edgeMs));
        // Out of the world every per-player field goes to its neutral value, whatever was passed
        // in.
        return new HudState(inWorld, healthPercent, down, fadeAt, rttMs, lossPercent,
            inWorld ? Quality(rttMs, lossPercent) : LinkQuality.Unknown,
            inWorld ? stamina : NoStamina, inWorld ? flash : 0, inWorld ? dodgeFlash : 0, inWorld ? rise : -1, inWorld ? chip : -1, inWorld ? placeName : 0);
    }

    /// <summary>
    /// The ghost under the health bar holds at _chipFrom for 450 ms, then drains linearly to the
    /// floor over 380 ms. From 80 to 50, 190 ms into the drain it reads 80 - 30*190/380 = 65.
    /// </summary>
    private int Chip(long nowMs, int floor)
    {
        if (_chipMs == long.MinValue || _chipFrom <= floor) return floor;
        long since = nowMs - _chipMs - ChipHoldMs;
        return since <= 0 ? _chipFrom
            : since >= ChipDrainMs ? floor
            : _chipFrom - (int)((_chipFrom - floor) * since / ChipDrainMs);
    }

    /// <summary>
    /// Who did it, in words a player reads, from the wire enum; a killer this build can't name is still "Something".
    /// </summary>
    public static string KillerName(KillerKind kind) => kind switch
    {
        KillerKind.Player => "Another player",
        KillerKind.RootWolf => "Root-wolf",
        _ => "Something",
    };

    /// <summary>The attack's name as a player reads it: the swings and the finisher by name, any other by its clip.</summary>
    public static string AttackName(AttackId attack) => attack switch
    {
        AttackId.PlayerSwing1 or AttackId.PlayerSwing2 => "Swing",
        AttackId.PlayerFinisher => "Finisher",
        // Every other name follows the clip its body plays
        _ => MonsterAttackTable.Shipped.ClipOf((byte)attack) is { Length: > 0 } clip
            ? char.ToUpperInvariant(clip[0]) + clip[1..].Replace('_', ' ')
            : "Strike",
    };

    /// <summary>
    /// The death card: who downed this player, in words ("" before any own death), with the hits
    /// that did it written into <paramref name="into"/>: the ones the death event carried, else the
    /// latest hits this client saw land on it, newest first.
    /// </summary>
    public static string DeathCard(GameClient client, List<DeathHit> into)
    {
        into.Clear();
        if (!client.TryOwnDeath(out var death)) return "";
        for (int i = 0; i < death.Hits.Count; i++)
        {
            var h = death.Hits[i];
            into.Add(new DeathHit(SourceName(client, h.Attacker), AttackName(h.Attack), h.Outcome, h.Damage));
        }
        if (into.Count == 0)
        {
            Span<OwnHit> hits = stackalloc OwnHit[GameClient.OwnHitHistory];
            int n = client.RecentHitsOnSelf(hits);
            for (int i = 0; i < n; i++)
                into.Add(new DeathHit(SourceName(client, hits[i].Attacker), AttackName(client, hits[i].Attacker),
                    hits[i].Outcome, hits[i].Damage));
        }
        return KillerName(death.KillerKind);
    }

    /// <summary>Who a live hit came from: a player entity, else the monster.</summary>
    private static string SourceName(GameClient client, uint id) =>
        client.TryLatest(id, out var s, out _) && s.Kind == (byte)BodyKind.Player ? "Another player" : "Root-wolf";

    private static string AttackName(GameClient client, uint id) =>
        client.TryLatest(id, out var s, out _) && s.Kind == (byte)BodyKind.Player ? "Swing" : "Lunge";

    /// <summary>Every wounded monster's bar for this frame, computed here rather than in each renderer.
    /// The lists are the caller's so a frame allocates nothing.</summary>
    public static void MonsterBars(GameClient client, long nowMs, List<uint> ids, List<MonsterBar> into)
    {
        into.Clear();
        if (!client.Welcomed) return;
        client.NewestIds(ids);
        // One render time for the frame, so every bar is placed at the same moment.
        long t = client.RenderTime(nowMs);
        foreach (uint id in ids)
        {
            if (!client.TryLatest(id, out var s, out _) || s.Kind != (byte)BodyKind.Monster) continue;
            // The monster state sits in the low three bits of the flags.
            var state = (MonsterState)(s.Flags & 0x07);
            if (state is MonsterState.Dead || s.Hp == 0) continue; // a corpse gets no bar
            if (s.Hp >= 100) continue;                                // full is not a bar
            var at = client.TrySample(id, t, out var q) ? q : s;      // where the renderer draws him this frame, else the newest sample
            // The position may be interpolated, but the health is always the newest sample's.
            into.Add(new MonsterBar(id, at.X, at.Y, s.Hp));
        }
    }

    /// <summary>
    /// 0 before any edge. Going down runs from the level at the edge up to 1000 over 300 ms.
    /// Getting up runs back to 0 over 600 ms: from 500, 300 ms later it reads 250.
    /// </summary>
    private int FadeAt(long nowMs)
    {
        if (_edgeMs == long.MinValue) return 0;
        long age = nowMs - _edgeMs;
        return _down ? (int)Math.Min(1000, _fadeAtEdge + (1000 - _fadeAtEdge) * Math.Min(age, FadeOutMs) / FadeOutMs)
                     : (int)Math.Max(0, _fadeAtEdge - _fadeAtEdge * Math.Min(age, FadeInMs) / FadeInMs);
    }

    /// <summary>
    /// A missing reading (<c>-1</c>) is <see cref="LinkQuality.Unknown"/> — never the worst reading, because a link the
    /// client hasn't measured yet must not be drawn as a red one.
    /// </summary>
    public static LinkQuality Quality(int rttMs, int lossPercent)
    {
        if (rttMs < 0) return LinkQuality.Unknown;
        var byRtt = rttMs <= GoodRttMs ? LinkQuality.Good : rttMs <= FairRttMs ? LinkQuality.Fair : LinkQuality.Poor;
        var byLoss = lossPercent <= GoodLossPercent ? LinkQuality.Good : lossPercent <= FairLossPercent ? LinkQuality.Fair : LinkQuality.Poor;
        // This relies on the enum's numeric order ranking a worse line higher. A 60 ms round trip
        // (Good) with 3% loss (Fair) gives Fair.
        return (LinkQuality)Math.Max((int)byRtt, (int)byLoss); // the worse of the two is the line you feel
    }

    private bool _down;
    private int _fadeAtEdge;
    private long _edgeMs = long.MinValue;
    private int _lastHp = -1;
    private long _flashMs = long.MinValue;
    private int _chipFrom = -1;
    private long _chipMs = long.MinValue;
    private long _arrivedMs = long.MinValue;
    public static readonly int DownMs = CombatTuning.Default.DownMs;
}
