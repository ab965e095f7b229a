/*
 * Simulates a party for the UI with a fixed member list, an invite slot, an inspect result and a
 * ready check whose answers for other members come from Script, keyed by member id. Calls that
 * change state raise Changed. A ready check begins with StartReadyCheck. Repeated Poll calls and
 * AnswerReadyCheck record answers in _answers and call Update, which derives the outcome and
 * rebuilds the view through Build. Time comes only from Clock, so tests can drive the script by
 * swapping it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.Ui.Party;

/// <summary>
/// The fixture data source: four members, all online, and a ready check that
/// the other three answer on a script. Poll() applies the script as time
/// passes; nothing changes on its own without Poll() being called.
/// </summary>
public sealed class FakePartySource : IPartySource, IPolledSource
{
    /// <summary>Clock seam, replaceable in tests.</summary>
    public System.Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// p1 is the self member and starts as leader, so StartReadyCheck, Kick and Promote work until
    /// Promote moves leadership elsewhere.
    /// </summary>
    readonly List<PartyMemberView> _members = new()
    {
        new PartyMemberView("p1", "Ylva",   82, 100, Leader: true,  Online: true, IsSelf: true),
        new PartyMemberView("p2", "Bram",  140, 140, Leader: false, Online: true, IsSelf: false),
        new PartyMemberView("p3", "Tove",   37,  90, Leader: false, Online: true, IsSelf: false),
        new PartyMemberView("p4", "Ossian", 64, 110, Leader: false, Online: true, IsSelf: false),
    };
    /// <summary>Who says what, after how long: {"p2", (delay ms, accept)}.</summary>
    public System.Collections.Generic.Dictionary<string, (int Delay, bool Accept)> Script { get; } =
        new(StringComparer.Ordinal)
        {
            ["p2"] = (2_000, true),
            ["p3"] = (5_000, true),
            ["p4"] = (9_000, true),
        };
    /// <summary>
    /// Holds answers for the current check only, and StartReadyCheck clears it.
    /// </summary>
    readonly Dictionary<string, ReadyAnswer> _answers = new(StringComparer.Ordinal);
    ReadyCheckView? _check;
    int _checks;
    /// <summary>
    /// The start time anchors both the Script delays and the 30-second deadline.
    /// </summary>
    long _startedMs;

    public IReadOnlyList<PartyMemberView> Members => _members;
    public PartyInviteView? Invite { get; private set; }
    public bool HasReadyCheck => true;
    public ReadyCheckView? ReadyCheck => _check;
    public long NowMs => Clock();
    public event Action? Changed;

    public void StartReadyCheck()
    {
        // A check that is still Open cannot be restarted. A finished one (Declined, AllReady or
        // TimedOut) can be replaced, but only while self is leader.
        if (_check is { Outcome: ReadyOutcome.Open } ||
            !_members.Any(m => m.IsSelf && m.Leader))
        {
            return;
        }
        _checks++;
        // This must be set before Build, which derives the deadline from it.
        _startedMs = NowMs;
        _answers.Clear();
        _check = Build(ReadyOutcome.Open);
        Changed?.Invoke();
    }

    public void AnswerReadyCheck(bool accept)
    {
        if (_check is not { Outcome: ReadyOutcome.Open }) return;
        var me = _members.First(m => m.IsSelf);
        // A later self answer overwrites an earlier one. Update then re-derives the outcome, so a
        // decline closes the check at once.
        _answers[me.Id] = accept ? ReadyAnswer.Accepted : ReadyAnswer.Declined;
        Update();
    }

    public void ClearReadyCheck()
    {
        if (_check is null)
        {
            return;
        }
        _check = null;
        Changed?.Invoke();
    }

    /// <summary>Apply whatever the script says is due by now.</summary>
    public void Poll()
    {
        if (_check is not { Outcome: ReadyOutcome.Open }) return;
        // Example: a check started at 10000 and polled at 15500 gives an elapsed time of 5500. p2
        // (2000) and p3 (5000) get their answers, and p4 (9000) stays Pending.
        var elapsed = NowMs - _startedMs;
        var any = false;
        foreach (var (id, (delay, accept)) in Script)
        {
            // ContainsKey stops later polls from rewriting an answer, so any marks only new
            // answers.
            if (elapsed >= delay && !_answers.ContainsKey(id))
            {
                _answers[id] = accept ? ReadyAnswer.Accepted : ReadyAnswer.Declined;
                any = true;
            }
        }
        // Idle polls raise no Changed. Once the deadline passes, Update yields TimedOut unless a
        // decline or a full set of accepts decides first.
        if (any || NowMs >= _check.DeadlineMs)
        {
            Update();
        }
    }

    public void Offer(string from)
    {
        // Replaces any pending invite, and the member count is always 1.
        Invite = new PartyInviteView(from, 1);
        Changed?.Invoke();
    }

    public void AnswerInvite(bool accept)
    {
        if (Invite is null)
        {
            return;
        }
        // Either answer only clears the invite, and membership is unchanged.
        Invite = null;
        Changed?.Invoke();
    }

    /// <summary>Invitations sent from here, for the fixture's log line.</summary>
    public int Invites { get; private set; }

    public void InviteNearest()
    {
        Invites += 1;
        Changed?.Invoke();
    }

    public void Leave()
    {
        // Only self remains, so index 0 is self and becomes leader.
        _members.RemoveAll(m => !m.IsSelf);
        _members[0] = _members[0] with { Leader = true };
        Changed?.Invoke();
    }

    public void Kick(string memberId)
    {
        if (!_members.Any(m => m.IsSelf && m.Leader))
        {
            return;
        }
        // Self is never removed, and Changed fires only when a member actually left.
        if (_members.RemoveAll(m => m.Id == memberId && !m.IsSelf) > 0)
        {
            Changed?.Invoke();
        }
    }

    public void Promote(string memberId)
    {
        if (!_members.Any(m => m.IsSelf && m.Leader) ||
            !_members.Any(m => m.Id == memberId))
        {
            return;
        }
        for (var i = 0; i < _members.Count; i++)
        {
            // The target gets Leader and everyone else loses it, self included, so self cannot
            // Kick or Promote afterwards.
            _members[i] = _members[i] with { Leader = _members[i].Id == memberId };
        }
        Changed?.Invoke();
    }

    public InspectView? Inspected { get; private set; }

    public void Inspect(string memberId)
    {
        var member = _members.FirstOrDefault(m => m.Id == memberId && !m.IsSelf);
        if (member is null)
        {
            return;
        }
        // An offline member shows no level and nothing worn.
        var pieces = new List<InspectPiece>
        {
            new("slot.weapon1", "item.base.sword"),
            new("slot.chest",   "item.base.chest_mail"),
        };
        // p3's chest piece alone gets a band and a maker name.
        if (member.Id == "p3")
        {
            pieces[1] = pieces[1] with { BandKey = "item.band.masterwork", MakerName = "Bram" };
        }
        Inspected = new InspectView(
            member.Id,
            member.Name,
            member.Online,
            member.Online ? 7 : 0,
            member.Online ? pieces : Array.Empty<InspectPiece>());
        Changed?.Invoke();
    }

    public void ClearInspect()
    {
        if (Inspected is null)
        {
            return;
        }
        Inspected = null;
        Changed?.Invoke();
    }

    public void SetHealth(string id, int health)
    {
        var index = _members.FindIndex(m => m.Id == id);
        if (index < 0)
        {
            return;
        }
        // Clamp keeps Health within 0..HealthMax. For example, 150 on p2 (max 140) stores 140, and
        // -5 stores 0.
        _members[index] = _members[index] with
        {
            Health = Math.Clamp(health, 0, _members[index].HealthMax),
        };
        Changed?.Invoke();
    }

    void Update()
    {
        // Answers follow member order, and a member absent from Script stays Pending. A single
        // decline ends the check at once; AllReady needs every member, self included.
        var answers = _members.Select(m => _answers.GetValueOrDefault(m.Id, ReadyAnswer.Pending)).ToArray();
        // A decline wins over the deadline. Example: with p2 and p4 accepted and p3 and self
        // Pending, the outcome is Open before the deadline and TimedOut after it.
        var outcome = answers.Contains(ReadyAnswer.Declined) ? ReadyOutcome.Declined
            : answers.All(a => a == ReadyAnswer.Accepted) ? ReadyOutcome.AllReady
            : NowMs >= _check!.DeadlineMs ? ReadyOutcome.TimedOut
            : ReadyOutcome.Open;
        // Build reads _answers again, so the view shows the same answers used to pick the outcome.
        _check = Build(outcome);
        Changed?.Invoke();
    }

    /// <summary>
    /// Each started check gets a new id from _checks, and its deadline is fixed at 30000 ms after
    /// _startedMs.
    /// </summary>
    ReadyCheckView Build(ReadyOutcome outcome) => new(
        "check" + _checks,
        "ui.ready.title",
        _startedMs + 30_000,
        _members.Select(m => new ReadyMember(
            m.Name,
            _answers.GetValueOrDefault(m.Id, ReadyAnswer.Pending),
            m.IsSelf)).ToArray(),
        outcome);
}
