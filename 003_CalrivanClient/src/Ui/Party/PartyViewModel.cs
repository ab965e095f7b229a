// PartyViewModel — the party's scene-kit data layer. Built on
// PartySource (graybox-pass 001's [L1] seam: graybox = server-core +
// local world + renderer), it carries the three things over that
// source:
//
//   - portrait strip: ≤ 4 rows with the name / health-fill / leader
//     rendering contract (agency grid rule of three),
//   - act-on targets: Kick / Promote / Inspect, gated locally by the
//     server rules (kick+promote leader-only, kick/promote not self),
//   - ready-check prompt: start / accept / decline. THE NO-TIMER LAW
//     (questions/011): the model publishes the yes/no and the player
//     supplies the answer whenever ready; NO timer, countdown or
//     elapsed anywhere — the ready check holds until decided (the
//     SERVER withholds the outcome; the client never ticks a line
//     closed, not even a timestamp it could compare). Headlessly
//     pinned below: the whole state is reachable through Rows /
//     Current / no clock members.
//
// Like every Client UI view-model: a pure Biding surface (Poll reads
// the source state; rendering paints). Starting the ready check and
// deciding it are the LEADER's / each member's world action — agency.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.Ui.Party;

/// <summary>Party view-model over a <see cref="IPartySource"/>.</summary>
public sealed class PartyViewModel : IReadyCheckModel
{
    private readonly IPartySource _source;

    /// <summary>Binds over a party source.</summary>
    public PartyViewModel(IPartySource source)
    {
        // Rejecting null here lets every other member use the source without a check.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        // The handler reads Changed when it fires, so subscribers added later are still reached.
        // It is never unsubscribed, so the source keeps this view-model referenced for as long as
        // the source lives.
        _source.Changed += () => Changed?.Invoke();
    }

    /// <summary>Fires when the party state changes.</summary>
    public event Action? Changed;

    /// <summary>The wrapped source (the renderer reads Members,
    /// Invite, Inspected, ReadyCheck through it).</summary>
    public IPartySource Source => _source;

    /// <summary>The portrait strip: one row per member, self first
    /// (the server orders the wire list that way), capped at 4 — the
    /// run's player cap.</summary>
    public IReadOnlyList<PartyRow> Rows() =>
        _source.Members.Take(4).Select(Row).ToArray();

    /// <summary>True iff the agent shares a party (the invite /
    /// leave / ready-check surface exists).</summary>
    public bool InParty => _source.Members.Count > 1;

    /// <summary>True iff the agent is the leader (kick, promote and
    /// ready-check start are leader-only, local gate mirroring the
    /// server's rules).</summary>
    public bool SelfIsLeader =>
        _source.Members.Any(m => m.IsSelf && m.Leader);

    /// <summary>True iff the ready-check start button is live: the
    /// leader, in a party, with no check running.</summary>
    public bool CanStartReadyCheck =>
        _source.HasReadyCheck && SelfIsLeader && InParty
        && _source.ReadyCheck?.Outcome != ReadyOutcome.Open;

    /// <summary>The pending invite offered to the agent (null = none);
    /// the invite buttons render when non-null. NO TIMER on it — the
    /// server sets no clock on a paper either.</summary>
    public PartyInviteView? Invite => _source.Invite;

    /// <summary>True iff the agent is in a party — the Leave action
    /// is live. (Surface completeness, MACHINE-CHECKED by
    /// test_party_ui_act_surface_end_to_end: Leave was the one party
    /// action the client could not reach.)</summary>
    public bool CanLeave => _source.Members.Count > 0;

    /// <summary>Accepts (true) or declines (false) the pending
    /// invite.</summary>
    public void AnswerInvite(bool accept) => _source.AnswerInvite(accept);

    /// <summary>Leaves the current party.</summary>
    public void Leave() => _source.Leave();

    /// <summary>True iff the party has room for another member —
    /// the Invite action is live. Local gate mirroring the server's
    /// 4-player cap (a full party refuses every invite).</summary>
    public bool CanInvite => _source.Members.Count < 4;

    /// <summary>Invites the nearest player in the world (the CLIENT
    /// picks the target — the wire carries player ids; proximity stays
    /// local per declarations/network.md §Locality). No-op when
    /// <see cref="CanInvite"/> is false or no one is near.</summary>
    public void InviteNearest() => _source.InviteNearest();

    /// <summary>Kicks a member (leader only; server-refused
    /// otherwise).</summary>
    public void Kick(string memberId) => _source.Kick(memberId);

    /// <summary>Promotes a member to leader (leader only).</summary>
    public void Promote(string memberId) => _source.Promote(memberId);

    /// <summary>Opens a read-only inspect of a member.</summary>
    public void Inspect(string memberId) => _source.Inspect(memberId);

    /// <summary>The last inspect result (null = none). The renderer
    /// paints the same metrics tier the death/result screens carry;
    /// owned activities / conditions / XP are <see cref="InspectView"/>
    /// fields once the prototype's mechanics grow secrets beyond
    /// metrics (a recorded absence, NOW stands).</summary>
    public InspectView? Inspected => _source.Inspected;

    /// <summary>Dismisses the inspect readout.</summary>
    public void ClearInspect() => _source.ClearInspect();

    // ---- IReadyCheckModel (NO timer member anywhere: the check holds
    // until decided — questions/011) ----

    /// <inheritdoc />
    public ReadyCheckView? Current => _source.ReadyCheck;

    /// <inheritdoc />
    public long NowMs => _source.NowMs;

    /// <inheritdoc />
    public void Answer(bool accept) => _source.AnswerReadyCheck(accept);

    /// <summary>The leader starts a ready check (locally gated to
    /// leader / in a party / none running; the server refuses
    /// otherwise).</summary>
    public void StartReadyCheck()
    {
        // A press while the gate is closed sends nothing. The gate passes when there is no check
        // at all, because a null outcome is not Open.
        if (CanStartReadyCheck)
            _source.StartReadyCheck();
    }

    /// <inheritdoc />
    public void Poll() => (_source as IPolledSource)?.Poll();

    /// <summary>The graybox party panel's one-line status: the scene
    /// kit's party portraits (name, health fill value, leader mark) and
    /// any pending ready check, flat and in roster order — the strip a
    /// label cannot draw but a headless test can pin. NO clock anywhere
    /// (the NO-TIMER LAW).</summary>
    public string StateText()
    {
        // Format: an optional "invite=<from>" first, then one space-separated token per row. An
        // empty party with no invite gives "".
        var sb = new System.Text.StringBuilder();
        var inv = Invite;
        if (inv != null) sb.Append("invite=").Append(inv.From).Append(' ');
        foreach (var row in Rows())
        {
            sb.Append(row.Name).Append(':');
            // An unresolved member is ANNOUNCED but his health is not
            // fabricated as 0/0 (glassbox DE.1: same honesty as the
            // strip's empty fill and "in another place" readout).
            sb.Append(row.HealthKnown
                ? ((int)Math.Round(row.Health * 100f))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "?");
            // Suffixes come in a fixed order (L, ready, me, down, off, in), so reordering these
            // lines changes the summary text.
            if (row.Leader) sb.Append(":L");
            // Only the first character of the answer's name is written. Nothing is appended when
            // the member has not been asked.
            if (row.Ready is { } ready) sb.Append(':').Append(ready.ToString()[0]);
            if (row.IsSelf) sb.Append(":me");
            // Down (questions/011 R5; carried authoritatively, [PARTY]DE.1.1):
            // the wired graybox strip reads this flag, not the fill greyness.
            if (row.Down) sb.Append(":down");
            if (!row.Online) sb.Append(":off");
            // Where the member is ([PARTY]DE.1.2): {space}in=<level> for
            // someone in ANOTHER level (the renderer names him by level);
            // absent when he is with this client. A fog-hidden member's
            // row is then a directed guide, not a lie about now.
            if (row.PlaceKey.Length > 0) sb.Append(":in=").Append(row.PlaceKey);
            // Every token ends with a space; the trailing one is removed by TrimEnd below.
            sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Example: Health 45 and HealthMax 60 give fill 0.75, HealthText "45/60", and "75" in
    /// StateText. HealthMax 0 or below gives fill 0, and values outside the range are clamped to
    /// 0..1.
    /// </summary>
    private PartyRow Row(PartyMemberView m)
    {
        // Health fill as a 0..1.const value; the renderer maps it to
        // the 9-segment health-segment art. An UNRESOLVED member (in
        // another place, not in this world) carries no real health:
        // the fill is 0 and the readout says "in another place"
        // (glassbox DE.1) rather than fabricating a 0/0 double.
        float fill = m.HealthMax > 0 ? Math.Clamp((float)m.Health / m.HealthMax, 0f, 1f) : 0f;
        // Answers are matched by name, not id, and the first match wins. When two members share a
        // name, both rows show that first answer. No check, or no matching line, leaves Ready
        // null.
        ReadyAnswer? ready = _source.ReadyCheck?.Members
            .FirstOrDefault(r => r.Name == m.Name)?.Answer;
        // HealthKnown is false for an offline member as well as an unresolved one, so StateText
        // shows "?" for both. HealthText is still built from the raw figures.
        return new PartyRow(m.Id, m.Name, fill, $"{m.Health}/{m.HealthMax}",
            m.Leader, m.Online, m.IsSelf, ready, m.HealthKnown && m.Online,
            m.Down, m.PlaceKey);
    }
}
