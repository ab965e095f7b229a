/*
 * Turns per-frame readings of a GameClient into log lines. The first Observe call only seeds
 * baselines; later calls compare each counter with its stored copy and log an EVENT line on
 * change, plus a NET line each interval. NetLine reports deltas since the baselines, then re-seeds
 * them through Sync.
 */
using System;
using System.Globalization;
using System.Text;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Marks;

/// <summary>
/// The playtest's record: hit/loot/state EVENT lines plus a NET rollup, fed from the
/// client's own counters once per frame. The first observed frame seeds every
/// baseline so login backlog never rides an EVENT.
/// </summary>
public sealed class PlaytestLog
{
    /// <summary>
    /// The next NET line is due this long after the frame that wrote the previous one: a line
    /// written at 10,016 ms schedules the next for 20,016 ms.
    /// </summary>
    public const int NetEveryMs = 10_000;

    /// <summary>
    /// RecentHitsOnSelf fills this buffer, and only the count it returns is read.
    /// </summary>
    readonly OwnHit[] _hits = new OwnHit[8];
    /// <summary>
    /// Array.Copy takes 128 entries from the client's array, and NetLine indexes this by that
    /// array's length, so both must hold 128 entries.
    /// </summary>
    readonly long[] _rx = new long[128];
    /// <summary>
    /// MinValue lets any hit through until Sync or a logged hit sets a real time.
    /// </summary>
    long _lastHitMs = long.MinValue;
    int _transfers, _loot, _rejects, _wipes;
    long _quests;
    bool _down, _started;
    long _nextNetMs, _lastFrameMs = -1, _worstFrameMs;
    long _snapshots, _reconciles, _corrections, _snaps, _decodeErrors;

    /// <summary>One frame's observation: report the frame's worst pacing gap,
    /// then the frame's NEW events, then one NET line per interval.</summary>
    public void Observe(GameClient c, long nowMs, MarkLogRing log, double fps)
    {
        // Largest gap between Observe calls since the last NET line; the -1 start skips the first
        // frame.
        if (_lastFrameMs >= 0) _worstFrameMs = Math.Max(_worstFrameMs, nowMs - _lastFrameMs);
        _lastFrameMs = nowMs;
        var inv = CultureInfo.InvariantCulture;

        if (!_started)
        {
            _started = true;
            _nextNetMs = nowMs + NetEveryMs;
            // Seeding here keeps counts from before the first frame out of the EVENT lines.
            Sync(c);
        }
        else
        {
            // Walks the filled entries from the last index down to 0, logging each one newer than
            // the last logged time and moving that mark forward, so each hit is logged once.
            for (int i = c.RecentHitsOnSelf(_hits) - 1; i >= 0; i--)
            {
                if (_hits[i].AtMs <= _lastHitMs) continue;
                var hit = _hits[i];
                log.Add(string.Create(inv,
                    $"EVENT hit_on_self attacker={hit.Attacker} outcome={hit.Outcome} damage={hit.Damage} at_ms={hit.AtMs}"));
                _lastHitMs = hit.AtMs;
            }

            if (c.OwnDown != _down)
            {
                _down = c.OwnDown;
                log.Add(_down ? "EVENT down" : "EVENT rose");
            }
            // Several changes within one frame give one line: rejects going from 3 to 5 log a
            // single line with total=5 and only the latest intent and code.
            if (c.IntentRejects != _rejects)
            {
                _rejects = c.IntentRejects;
                var (intent, code) = c.LastIntentReject;
                log.Add(string.Create(inv, $"EVENT reject intent={intent} code={code} total={_rejects}"));
            }
            if (c.Transfers != _transfers)
            {
                _transfers = c.Transfers;
                var t = c.LastTransfer;
                // A null LastTransfer leaves op, instance and dungeon empty; x8 prints ids as
                // eight hex digits.
                log.Add(string.Create(inv,
                    $"EVENT transfer op={t?.Op} instance={t?.InstanceId} dungeon={t?.Dungeon:x8} zone={c.ZoneId:x8} in_instance={c.InInstance}"));
            }
            if (c.LootGrants != _loot)
            {
                _loot = c.LootGrants;
                var p = c.LastLoot;
                log.Add(string.Create(inv,
                    $"EVENT loot def={p.Item.Def:x8} count={p.Item.Count} rarity={p.Rarity} in_bag={p.InBag} source={p.Source}"));
            }
            if (c.QuestReceived != _quests)
            {
                _quests = c.QuestReceived;
                log.Add(string.Create(inv,
                    $"EVENT quest_update n={_quests} rows={c.Quests.Count} flags={c.QuestFlags:x}"));
            }
            if (c.Wipes != _wipes)
            {
                _wipes = c.Wipes;
                log.Add(string.Create(inv, $"EVENT wipe n={_wipes}"));
            }

            if (nowMs >= _nextNetMs)
            {
                _nextNetMs = nowMs + NetEveryMs;
                log.Add(NetLine(c, fps));
            }
        }
    }

    string NetLine(GameClient c, double fps)
    {
        var s = c.Stats;
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder(200);
        sb.Append(string.Create(inv,
            $"NET rtt_ms={c.RttMs} fps={fps:0} worst_frame_ms={_worstFrameMs} snapshots={s.Snapshots - _snapshots} reconciles={s.Reconciles - _reconciles} corrections={s.ServerCorrections - _corrections} snaps={s.Snaps - _snaps} decode_errors={s.DecodeErrors - _decodeErrors} rx="));
        var rx = c.ReceivedByType;
        bool any = false;
        for (int i = 0; i < rx.Length; i++)
        {
            // Only packet types whose count moved are listed: 40 now against 25 at the last Sync
            // appends that type with 15.
            long d = rx[i] - _rx[i];
            if (d == 0) continue;
            sb.Append(any ? "," : "").Append(((PacketType)i)).Append(':').Append(d.ToString(inv));
            any = true;
        }
        if (!any) sb.Append('-');

        // Baseline + per-interval maximum alike restart.
        Sync(c);
        _worstFrameMs = 0;
        return sb.ToString();
    }

    void Sync(GameClient c)
    {
        var s = c.Stats;
        _snapshots = s.Snapshots; _reconciles = s.Reconciles; _corrections = s.ServerCorrections;
        _snaps = s.Snaps; _decodeErrors = s.DecodeErrors;
        // Sync moves the hit mark to entry 0's time only when the ring holds hits; an empty ring
        // keeps the old mark.
        Array.Copy(c.ReceivedByType, _rx, _rx.Length);
        _transfers = c.Transfers; _loot = c.LootGrants; _rejects = c.IntentRejects;
        _quests = c.QuestReceived; _wipes = c.Wipes; _down = c.OwnDown;
        // don't re-report old hits already in the ring
        if (c.RecentHitsOnSelf(_hits) > 0) _lastHitMs = _hits[0].AtMs;
    }
}
