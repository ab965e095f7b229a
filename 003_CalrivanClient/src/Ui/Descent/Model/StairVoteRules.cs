using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent.Model;

// What one named voter says under a card.
public sealed record StairVoterView(
    uint Entity, string Name, bool Self, bool Leader);

/// <summary>
/// Headless, deterministic state mapping for the stair-voting HUD. The widget
/// subscribes to validated packets; this class supplies replay-normative labels,
/// timing fractions, and the remote-harness state text without a scene tree.
/// </summary>
public static class StairVoteRules
{
    public const string TieYou = "descent.vote.tie_you";
    public const string TieLeader = "descent.vote.tie_leader";
    public const string TieUnmodified = "descent.vote.tie_unmodified";

    /// <summary>
    /// The vote HUD model for a run, or null when there is no stairs packet.
    /// Names resolve through the given entity-to-name map.
    /// </summary>
    public static StairVoteView? Of(
        RunStairsPacket? p, long nowTick, long pullInMs,
        uint self, IReadOnlyDictionary<uint, string> names)
    {
        if (p is not { } r)
        {
            return null;
        }

        // Chosen needs both the flag and a non-negative index; otherwise Chosen reports -1.
        bool chosen = (r.Flags & RunStairsFlags.Chosen) != 0 && r.Chosen >= 0;
        bool tied = (r.Flags & RunStairsFlags.Tied) != 0;
        // Since RisePercent is at most 99 until the packet says risen, the phase stays Rising
        // until then, even with no rise timing, unless a stair is chosen.
        int rise = RisePercent(r, nowTick);

        // A rise still under way outranks the voting flag.
        StairPhase phase = chosen ? StairPhase.Chosen
            : rise < 100 ? StairPhase.Rising
            : (r.Flags & RunStairsFlags.Voting) != 0 ? StairPhase.Voting
            : StairPhase.Open;

        int own = r.StairOf(self);
        // The leader's stair only counts while tied; -1 otherwise.
        int leaderStair = tied ? r.StairOf(r.Leader) : -1;

        // The panel always has exactly two cards, for stairs 0 and 1.
        StairCardView[] cards = new StairCardView[2];
        for (int i = 0; i < cards.Length; i++)
        {
            cards[i] = Card(r, i, own, leaderStair, tied, self, names);
        }

        int idle = 0, total = 0;
        // Only standing voters count; idle ones are standing voters with no stair (Stair < 0).
        for (int i = 0; i < r.VoterCount; i++)
        {
            if (!r.Voters[i].Standing)
            {
                continue;
            }

            total++;
            if (r.Voters[i].Stair < 0)
            {
                idle++;
            }
        }

        // Fewer than two standing voters show no tie line.
        string tieKey = total < 2
            ? string.Empty
            : leaderStair < 0 ? TieUnmodified : r.Leader == self ? TieYou : TieLeader;
        string tieName = tieKey == TieLeader ? NameOf(r.Leader, names) : string.Empty;
        // Seconds round up: 1 ms and 1000 ms give 1, 1001 ms gives 2. -1 means no countdown.
        int pull = phase is StairPhase.Voting && pullInMs >= 0
            ? (int)((pullInMs + 999) / 1000) : -1;
        return new StairVoteView(
            phase, rise, pull, own, chosen ? r.Chosen : -1,
            tieKey, tieName, idle, (int)r.RadiusMm, cards, (int)r.RiseTicks);
    }

    /// Percent of the exit rise since the objective completed, 100 when there is
    /// no completion tick or no rise length, or -1 unless the run is still on its
    /// last depth with a completed objective.
    public static int ExitRisePercent(
        RunStatePacket? run, ObjectivePacket? objective, long nowTick,
        int riseTicks)
    {
        if (run is not { } state || state.Depth != state.LastDepth
            || objective is not { } o
            || (o.Flags & ObjectiveFlags.Complete) == 0)
        {
            return -1;
        }

        if (o.DoneTick == 0 || riseTicks <= 0)
        {
            return 100;
        }

        // E.g. 50 ticks into a 200-tick rise gives 25; a now before DoneTick clamps to 0.
        return (int)Math.Clamp(
            (nowTick - o.DoneTick) * 100 / riseTicks, 0, 100);
    }

    /// Percent of the stairs' rise so far, capped at 99 until the packet
    /// marks them risen.
    public static int RisePercent(in RunStairsPacket p, long nowTick)
    {
        if (p.Risen)
        {
            return 100;
        }

        // Missing timing gives 0, not 100.
        if (p.RiseTicks == 0 || p.RiseTick == 0)
        {
            return 0;
        }

        return (int)Math.Clamp(
            (nowTick - p.RiseTick) * 100 / p.RiseTicks, 0, 99);
    }

    static StairCardView Card(
        in RunStairsPacket p, int k, int own, int leaderStair, bool hasLeader,
        uint self, IReadOnlyDictionary<uint, string> names)
    {
        RunStair s = p.Stairs[k];
        List<StairVoterView> voters = new((int)p.VoterCount);
        // A voter shows under at most one card; one with a negative stair shows under none.
        for (int i = 0; i < p.VoterCount; i++)
        {
            RunStairVoter v = p.Voters[i];
            if (v.Stair == k)
            {
                voters.Add(new StairVoterView(
                    v.Entity, NameOf(v.Entity, names),
                    v.Entity == self, hasLeader && v.Entity == p.Leader));
            }
        }

        // RouteKind.None gives no id; a zero or unknown hash gives UnknownKey in place of an id.
        string? routeId = s.Route == RouteKind.None
            ? null : RouteCatalog.Id(s.RouteId) ?? RouteCatalog.UnknownKey;
        bool fresh = (p.Flags & RunStairsFlags.Chosen) != 0 && p.Chosen == k;
        return new StairCardView(
            k, s.X, s.Y, (int)s.Depth, s.Kind, s.Route, routeId,
            (int)s.Embers, (int)s.Votes, p.Unmodified == k, fresh,
            own == k, leaderStair == k, voters);
    }

    static string NameOf(uint entity, IReadOnlyDictionary<uint, string> names) =>
        names.TryGetValue(entity, out string? name) ? name : string.Empty;

    public static string KindKey(ObjectiveKind kind) =>
        "descent.vote.kind." + kind.ToString().ToLowerInvariant();

    public static string PhaseKey(StairPhase phase) =>
        "descent.vote.phase." + phase.ToString().ToLowerInvariant();

    /// <summary>One-line state for the headless smoke and the playtest
    /// harness, rendered straight from the view the widget draws from.</summary>
    public static string StateText(StairVoteView? v)
    {
        if (v is null)
        {
            return "vote=0";
        }

        StringBuilder sb = new();
        // Suffix after the last underscore: tie_leader gives "leader", tie_you "you",
        // tie_unmodified "unmodified".
        string tie = v.TieKey.Length == 0 ? "none" : v.TieKey[(v.TieKey.LastIndexOf('_') + 1)..];
        // Invariant culture keeps the dump identical across locales.
        sb.Append(CultureInfo.InvariantCulture,
            $"vote=1 phase={v.Phase} rise={v.RisePercent} pull={v.PullSeconds} own={v.OwnStair} chosen={v.Chosen} tie={tie} idle={v.Idle}");
        foreach (StairCardView s in v.Stairs)
        {
            sb.Append(CultureInfo.InvariantCulture,
                $" s{s.Index}={s.Kind.ToString().ToLowerInvariant()}:{s.Route.ToString().ToLowerInvariant()}:{s.RouteId ?? "-"}:{s.Embers}:{s.Votes}:");
            for (int i = 0; i < s.Voters.Count; i++)
            {
                StairVoterView v2 = s.Voters[i];
                if (i > 0)
                {
                    sb.Append('+');
                }

                // The local player prints as "self", so the dump does not depend on its entity id.
                sb.Append(v2.Self ? "self" : v2.Entity.ToString(CultureInfo.InvariantCulture));
                if (v2.Leader)
                {
                    sb.Append("/leader");
                }
            }
        }

        return sb.ToString();
    }
}
