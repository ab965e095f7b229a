using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Client.Ui.Party;
using ReadyAnswer = Calrivan.Client.Ui.Party.ReadyAnswer;
using PartyFrame = Calrivan.ClientCore.PartyFrame;

namespace Calrivan.Client.Ui.Entry;

/// Everything the Entry scenes say, answered for, and remember, gathered into one place:
/// the door on offer, the tier and kit picks, the ready check and the last refusal.
/// States, not events: a panel opened after a check must still have something to show.
public sealed class EntryModel : IReadyCheckModel
{
    private readonly Func<GameClient?> _client;
    private readonly Func<long> _nowMs;
    private readonly string _you;
    private readonly string _noName;

    private GameClient? _seen;
    private int _infos;
    private int _checks;
    private int _rejects;
    private int _party;
    private bool _wasInside;

    // What the last start and the last answer asked for, set before they go out, read back by tests.
    public (byte Tier, byte Kit)? LastStart { get; private set; }
    public (bool Accept, byte Kit)? LastAnswer { get; private set; }

    public event Action? Changed;
    public event Action? InfoArrived;
    public event Action? CheckStarted;

    public EntryInfoView? Info { get; private set; }
    public ReadyCheckView? Current { get; private set; }
    public ReadyCheckPacket? Check { get; private set; }

    // ===== reaching it =====================================================================

    public string RejectKey { get; private set; } = "";
    public string RejectCode { get; private set; } = "";

    // The kit picked for the well; the catalog's default until one is picked.
    public byte Kit { get; private set; } = RunCatalog.Pick(0, 0);

    public EntryModel(Func<GameClient?> client, Func<long> nowMs, string you, string noName)
    {
        _client = client; _nowMs = nowMs; _you = you; _noName = noName;
    }

    // The server's time, or 0 until its clock answered.
    public long NowMs
    {
        get
        {
            GameClient? c = _client();
            // 0 is the "not known yet" value; callers must not treat it as a real time.
            return c is { ClockReady: true } ? c.ServerTimeEstimate(_nowMs()) : 0;
        }
    }

    public bool Inside => _client()?.InInstance == true;

    public bool SelfIsLeader
    {
        get
        {
            GameClient? c = _client();
            // No client or no party counts as leader, so a solo player can start on their own.
            return c is not { PartyId: not 0 } || c.PartyFrames().Any(f => f.Self && f.Leader);
        }
    }

    public bool CheckRunning => Check is { State: ReadyState.Open };
    public bool CanStart => Info?.Door is not null && SelfIsLeader && !CheckRunning && !Inside;
    public byte Tier { get; private set; }

    /// Tab 3's kit pick. Fires only on a change. Honoured while the check collects answers.
    public void PickKit(byte kit)
    {
        if (kit == Kit) return;
        Kit = kit;
        Changed?.Invoke();
    }

    /// Whether the door on offer is the well, the one door whose start carries a kit.
    public bool IsWell
    {
        get { EntryDoorView? d = Info?.Door; return d is not null && d.IsDescent; }
    }

    // Whether the running check's door is the well. The check's, not the picker's.
    public bool CheckIsWell
    {
        get
        {
            if (Check is not { } c) return false;
            // A door hash the client does not know counts as not the well, so the answer carries
            // kit 0.
            return EntryDoorView.All.Any(d => d.Hash == c.Door && d.IsDescent);
        }
    }

    // ===== Tab 3 ===========================================================================

    public EntryTierView? SelectedTier =>
        Info?.Tiers.FirstOrDefault(t => t.Tier == Tier);

    public bool CanPickTier => CanStart;

    /// Fires only on a change. Already-selected or a tier the packet does not carry: nothing.
    public void PickTier(byte tier)
    {
        // CanPickTier is false while a check runs, so a pick cannot overwrite the tier the check
        // took from the server.
        if (!CanPickTier || Info is null || Info.Tiers.All(t => t.Tier != tier)) return;
        if (tier == Tier) return;
        Tier = tier;
        Changed?.Invoke();
    }

    public EntryDoorView? DoorInReach()
    {
        GameClient? c = _client();
        // No door before a predicted position exists or while inside; when reaches overlap, the
        // first door in All wins.
        if (c is not { HasPrediction: true, InInstance: false }) return null;
        foreach (EntryDoorView d in EntryDoorView.All)
            if (d.InReach(c.Predicted.X, c.Predicted.Y)) return d;
        return null;
    }

    /// True when the packet left. Nothing sent, nothing changed.
    public bool UseDoor(EntryDoorView door)
    {
        GameClient? c = _client();
        // A return of 0 means the packet did not leave; the refusal and screens are then left as
        // they were.
        if (c is null || c.UseDoor(door.Hash) == 0) return false;
        SetReject("");
        Changed?.Invoke();
        return true;
    }

    /// Leader-only, which CanStart holds.
    /// A non-well door carries no kit. Anything a well party chose outside it is discarded.
    public void Start()
    {
        if (!CanStart) return;
        byte kit = IsWell ? Kit : (byte)0;
        // Recorded even when nothing is sent, for example with no client.
        LastStart = (Tier, kit);
        GameClient? c = _client();
        // A return of 0 means nothing left, so the last refusal still stands.
        if (c is not null && c.StartEntry(Info!.Door!.Hash, Tier, kit) != 0)
        {
            // Sent: the last refusal no longer stands.
            SetReject("");
        }
        Changed?.Invoke();
    }

    // ===== the check =======================================================================

    /// Only while the check is open. Only an accept on the well carries the kit.
    public void Answer(bool accept)
    {
        if (Check is not { State: ReadyState.Open } c) return;
        // Uses the check's door, not the door in reach, so a member away from the well still sends
        // their kit.
        byte kit = accept && CheckIsWell ? Kit : (byte)0;
        LastAnswer = (accept, kit);
        _client()?.AnswerReady(c.CheckId, accept, kit);
    }

    /// Tests, so the screens stay demonstrable without a socket behind them.
    public void ShowForChecks(EntryDoorView door)
    {
        Info = new EntryInfoView(door, door.DungeonId, 1, 4,
            new[] { new EntryTierView(0, 1, 30, 0) },
            new[] { new EntryMemberView(_you, true, true, true, false) });
        InfoArrived?.Invoke();
        Changed?.Invoke();
    }

    public void CheckForChecks(EntryDoorView door, long deadlineMs)
    {
        Check = new ReadyCheckPacket
        {
            CheckId = 1, State = ReadyState.Open, Door = door.Hash,
            Answers = Array.Empty<(ulong, Calrivan.Protocol.ReadyAnswer)>(),
        };
        Current = new ReadyCheckView("entry1", "ui.entry.ready_title", deadlineMs,
            new[] { new ReadyMember(_noName, ReadyAnswer.Accepted, false), new ReadyMember(_you, ReadyAnswer.Pending, true) },
            ReadyOutcome.Open);
        CheckStarted?.Invoke();
        Changed?.Invoke();
    }

    public void ClearCheck()
    {
        // Only the view is dropped; Check stays, so CheckRunning and Answer still follow the last
        // packet.
        if (Current is null) return;
        Current = null;
        Changed?.Invoke();
    }

    public void ClearInfo()
    {
        // Raises no Changed, so screens only see it on the next change or poll.
        Info = null;
    }

    // ===== the poll ========================================================================

    public void Poll()
    {
        GameClient? c = _client();
        if (c is null) return;
        // A new client starts its own counters, so every mark goes back to 0 and anything it
        // already holds counts as news; leftover views from the old client would otherwise linger.
        if (!ReferenceEquals(c, _seen))
        {
            _seen = c;
            _infos = _checks = _rejects = _party = 0;
            Info = null; Current = null; Check = null;
            SetReject("");
        }

        bool any = false, fromInfo = false, fromCheck = false;

        // Counters are compared by inequality, not order, so any change, including a counter that
        // restarted lower, reads as new.
        if (c.EntryInfos != _infos && c.EntryInfo is { } info)
        {
            _infos = c.EntryInfos;
            Info = BuildInfo(c, info);
            // Keep the picked tier unless the packet no longer offers it.
            if (Info.Tiers.All(t => t.Tier != Tier))
                Tier = Info.Tiers.Count > 0 ? Info.Tiers[0].Tier : (byte)0;
            any = fromInfo = true;
        }
        if (c.ReadyChecks != _checks && c.ReadyCheck is { } r)
        {
            _checks = c.ReadyChecks;
            // Only an open check with a new id counts as started, so later packets for the same
            // check (answers coming in, closing) update the view without clearing the refusal,
            // resetting the tier or firing CheckStarted again.
            fromCheck = r.State == ReadyState.Open && (Check is not { } prev || prev.CheckId != r.CheckId);
            Check = r;
            Current = BuildCheck(c, r);
            if (fromCheck) SetReject("");
            // Every member's tier follows the check's, so someone who is not the leader sees what
            // the leader started.
            if (fromCheck) Tier = r.Tier;
            any = true;
        }
        if (c.EntryRejects != _rejects)
        {
            _rejects = c.EntryRejects;
            SetReject(c.LastEntryReject.Item2);
            any = true;
        }
        if (c.PartyUpdates != _party)
        {
            // Rebuilt only while Info is set, so a party change does not bring back a panel
            // ClearInfo closed.
            _party = c.PartyUpdates;
            // Re-rank, so Tab 1's leader mark and the reach line follow.
            if (Info is not null && c.EntryInfo is { } e)
                Info = BuildInfo(c, e);
            any = true;
        }
        // CanStart and DoorInReach depend on Inside, so entering or leaving must refresh the
        // screens even with no packet.
        if (_wasInside != c.InInstance) { _wasInside = c.InInstance; any = true; }

        // Events fire only after every field is updated, so a handler reads a consistent model;
        // the specific events come before Changed.
        if (fromInfo) InfoArrived?.Invoke();
        if (fromCheck) CheckStarted?.Invoke();
        if (any) Changed?.Invoke();
    }

    public string StateText()
    {
        StringBuilder sb = new();
        // The invariant culture keeps this text the same on every locale, so it can be compared as
        // a string.
        sb.Append(CultureInfo.InvariantCulture, $"info={(Info is not null ? 1 : 0)} dungeon={Info?.DungeonId ?? "-"} size={Info?.PartySize ?? 0} cap={Info?.PartyCap ?? 0}");
        sb.Append(" start=").Append(CanStart ? "on" : "off");
        sb.Append(" tier=").Append(Tier.ToString(CultureInfo.InvariantCulture));
        sb.Append(" tiers=").Append(string.Join(",", (Info?.Tiers ?? Array.Empty<EntryTierView>()).Select(t => t.Tier.ToString(CultureInfo.InvariantCulture))));
        sb.Append(" check=").Append(Check is { } k ? k.State.ToString() : "-");
        sb.Append(" reject=").Append(RejectCode.Length > 0 ? RejectCode : "-");
        sb.Append(" well=").Append(IsWell ? 1 : 0).Append(" kit=").Append(Kit.ToString(CultureInfo.InvariantCulture));
        if (LastStart is { } s) sb.Append(CultureInfo.InvariantCulture, $" started={s.Tier}:{s.Kit}");
        if (LastAnswer is { } a) sb.Append(CultureInfo.InvariantCulture, $" answered={(a.Accept ? "yes" : "no")}:{a.Kit}");
        foreach (EntryMemberView m in Info?.Members ?? Array.Empty<EntryMemberView>())
            sb.Append(' ').Append(m.Name).Append(':').Append(m.InRange ? 'R' : 'F').Append(m.Leader ? ":L" : "").Append(m.LockedOut ? ":X" : "");
        return sb.ToString();
    }

    private void SetReject(string code)
    {
        RejectCode = code;
        // An empty code clears the key; a code missing from the table shows the generic key
        // instead of nothing.
        RejectKey = code.Length == 0 ? "" : RejectKeys.TryGetValue(code, out string? k) ? k : "ui.entry.reject.other";
    }

    // ===== who is who ======================================================================

    public static readonly IReadOnlyDictionary<string, string> RejectKeys =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["entry.no-door"] = "ui.entry.reject.no_door",
            ["entry.too-far"] = "ui.entry.reject.too_far",
            ["party.not-leader"] = "ui.entry.reject.not_leader",
            ["entry.tier-locked"] = "ui.entry.reject.tier_locked",
            ["entry.check-running"] = "ui.entry.reject.check_running",
            ["party.full"] = "ui.entry.reject.party_full",
            ["entry.hourly-cap"] = "ui.entry.reject.hourly_cap",
            ["entry.no-ready-check"] = "ui.entry.reject.no_ready_check",
            ["entry.busy"] = "ui.entry.reject.busy",
            ["entry.needs-lantern"] = "ui.entry.reject.needs_lantern",
            ["entry.under-level"] = "ui.entry.reject.under_level",
            ["entry.needs-story"] = "ui.entry.reject.needs_story",
            ["descent.lift-busy"] = "ui.entry.reject.lift_busy",
        };

    private static Dictionary<ulong, PartyFrame> Party(GameClient c)
    {
        Dictionary<ulong, PartyFrame> by = new();
        // If two frames share a character id, the later one wins.
        foreach (PartyFrame f in c.PartyFrames()) by[f.CharacterId] = f;
        return by;
    }

    private string OwnName(GameClient c)
    {
        // The welcome's generation is narrowed to a byte to match the appearance lookup.
        if (!c.Welcomed || !c.TryAppearance(c.Self, (byte)c.Welcome.EntityGeneration, out Appearance a))
            return _you;
        return a.Name.Length > 0 ? a.Name : _you;
    }

    private (string Name, bool Leader, bool Self) Who(GameClient c, Dictionary<ulong, PartyFrame> party, ulong id, int count)
    {
        if (party.TryGetValue(id, out PartyFrame f))
            return (f.Name.Length > 0 ? f.Name : f.Self ? _you : _noName, f.Leader, f.Self);
        // One of us, asked before the world had a frame: that frame is on its way and it is
        // ours, so naming it now is right rather than a guess. Two strangers we would only
        // be inventing.
        if (party.Count == 0 && count == 1) return (OwnName(c), true, true);
        return (_noName, false, false);
    }

    private EntryInfoView BuildInfo(GameClient c, EntryInfoPacket p)
    {
        Dictionary<ulong, PartyFrame> party = Party(c);
        EntryMemberView[] members = p.Members.Select(m =>
        {
            var (name, leader, self) = Who(c, party, m.CharacterId, p.Members.Length);
            return new EntryMemberView(name, leader, self, m.InRange, m.LockedOut);
        }).ToArray();

        // Null for a door hash the client does not know, which keeps CanStart false.
        EntryDoorView? door = EntryDoorView.All.FirstOrDefault(d => d.Hash == p.Door);
        // The dungeon the packet names. Any door on it will do; one the client does not know
        // names none.
        string dungeon = EntryDoorView.All.FirstOrDefault(d => d.DungeonHash == p.Dungeon)?.DungeonId ?? "";
        EntryTierView[] tiers = p.Tiers.Select(t =>
            new EntryTierView(t.Tier, t.LevelLow, t.LevelHigh, t.LevelOffset)).ToArray();
        // The party size is the number of members in the packet, not the party frames.
        return new EntryInfoView(door, dungeon, members.Length, p.PartyCap, tiers, members);
    }

    /// <summary>
    /// For example, check id 7 with deadline tick 150 gives the address "entry7" and a deadline of
    /// 3000 ms.
    /// </summary>
    private ReadyCheckView BuildCheck(GameClient c, ReadyCheckPacket r)
    {
        Dictionary<ulong, PartyFrame> party = Party(c);
        ReadyMember[] members = r.Answers.Select(a =>
        {
            var (name, _, self) = Who(c, party, a.Item1, r.Answers.Length);
            // Any answer other than accepted or declined is shown as pending, which also feeds the
            // timed-out guess below.
            ReadyAnswer ans = a.Item2 switch
            {
                Calrivan.Protocol.ReadyAnswer.Accepted => ReadyAnswer.Accepted,
                Calrivan.Protocol.ReadyAnswer.Declined => ReadyAnswer.Declined,
                _ => ReadyAnswer.Pending,
            };
            return new ReadyMember(name, ans, self);
        }).ToArray();
        ReadyOutcome outcome = r.State switch
        {
            ReadyState.Open => ReadyOutcome.Open,
            ReadyState.AllReady => ReadyOutcome.AllReady,
            // Why it closed is not on the wire. A decline shows in the answers; a member still
            // pending means the clock ran out; otherwise it was cancelled.
            _ => members.Any(m => m.Answer == ReadyAnswer.Declined) ? ReadyOutcome.Declined
                : members.Any(m => m.Answer == ReadyAnswer.Pending) ? ReadyOutcome.TimedOut
                : ReadyOutcome.Cancelled,
        };
        // A check's address is its id, made the same way every time; a deadline tick is 20 ms.
        return new ReadyCheckView("entry" + r.CheckId.ToString(CultureInfo.InvariantCulture),
            "ui.entry.ready_title", (long)r.DeadlineTick * 20L, members, outcome);
    }
}
