using System.Buffers.Binary;
using Obririx.Net;
using Obririx.Net.Action;
using Obririx.Sim.Kernel;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

public sealed partial class GameClient
{
    // ----- party and player reports ---------------------------------------------------------

    /// <summary>The admitted player peer named <paramref name="name"/> (case-insensitive), or
    /// <c>uint.MaxValue</c> when there is no such peer.</summary>
    public uint PlayerNamed(string name)
    {
        // Null becomes empty and the name is trimmed, so a blank name returns uint.MaxValue
        // without scanning any peer.
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0) return uint.MaxValue;
        NewestIds(_inviteIds);
        foreach (uint id in _inviteIds)
        {
            // Only peers other than us, with a sample whose Kind is 1, are matched by name.
            if (id == Self || !TryLatest(id, out RemoteSample s, out _) || s.Kind != 1) continue;
            if (!TryAppearance(id, out Appearance a)) continue;
            // When two peers share a name ignoring case, the first one in _inviteIds order wins.
            if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) return id;
        }
        return uint.MaxValue;
    }

    /// <summary>Answer the pending invite — <see cref="PartyOp.Accept"/> or
    /// <see cref="PartyOp.Decline"/>. Nothing to answer is <c>0</c>.</summary>
    public ushort AnswerInvite(bool accept)
    {
        // With no pending invite nothing is sent and 0 is returned.
        if (Invite is not { } invite) return 0;
        ushort seq = SendPartyIntent(accept ? PartyOp.Accept : PartyOp.Decline, invite.PartyId);
        return seq;
    }

    /// <summary>Leave our party.</summary>
    public ushort LeaveParty() => SendPartyIntent(PartyOp.Leave, PartyId);

    /// <summary>The chief removes <paramref name="characterId"/> from our party.</summary>
    public ushort KickFromParty(ulong characterId) => SendPartyIntent(PartyOp.Kick, PartyId, 0, characterId);

    /// <summary>The chief hands chiefship to <paramref name="characterId"/>.</summary>
    public ushort PromoteInParty(ulong characterId) => SendPartyIntent(PartyOp.Promote, PartyId, 0, characterId);

    /// <summary>The party roll as the HUD draws it: one frame per member, its HP and downed state
    /// read from the member's live actor, else from the last party vitals, else <c>-1</c>.</summary>
    public PartyFrame[] PartyFrames()
    {
        PartyMember[] members = PartyMembers;
        if (members.Length == 0) return [];
        var result = new PartyFrame[members.Length];
        for (int i = 0; i < members.Length; i++)
        {
            PartyMember m = members[i];
            int hp = -1;
            bool down = false;
            // The live actor sample is preferred, then the cached party vitals. Offline members
            // keep -1 and not-down. Bit 128 of the sample flags marks downed.
            if (m.Online && m.Entity != uint.MaxValue && TryLatest(m.Entity, out RemoteSample s, out _))
            {
                hp = s.Hp;
                down = (s.Flags & 128) != 0;
            }
            else if (m.Online && _partyVitals.TryGetValue(m.CharacterId, out (byte Percent, bool DownNow) v))
                (hp, down) = v;
            // The uint.MaxValue check keeps an entity-less member from being marked as us even if
            // Self also holds uint.MaxValue.
            result[i] = new PartyFrame(
                m.CharacterId, m.Name, m.Level, m.WeightClass, m.Online,
                i == PartyLeader, Welcomed && m.Entity != uint.MaxValue && m.Entity == Self,
                hp, down, m.Place != 0, m.Entity);
        }
        return result;
    }

    private void OnPartyState(ReadOnlySpan<byte> data)
    {
        var packet = Packet.Read<PartyStatePacket>(data);
        PartyUpdates++;
        // An invite packet only sets or clears the pending invite; our own party fields are left
        // untouched. An invite with no members clears it.
        if (packet.Invite)
        {
            Invite = packet.Members.Length == 0 ? null : packet;
            return;
        }

        PartyId = packet.PartyId;
        PartyLeader = packet.Leader;
        PartyMembers = packet.Members;
        // Being in a party (non-zero id) drops any pending invite.
        if (packet.PartyId != 0) Invite = null;
        // With no cached vitals there is nothing to prune.
        if (_partyVitals.Count == 0) return;
        // A member who left forgot the roll too: their bar would otherwise live on, stale.
        var onPartyRoll = new HashSet<ulong>();
        foreach (PartyMember m in packet.Members) onPartyRoll.Add(m.CharacterId);
        var gone = new List<ulong>();
        foreach (ulong id in _partyVitals.Keys) if (!onPartyRoll.Contains(id)) gone.Add(id);
        foreach (ulong id in gone) _partyVitals.Remove(id);
    }

    private void OnPartyVitals(ReadOnlySpan<byte> data)
    {
        var packet = Packet.Read<PartyVitalsPacket>(data);
        PartyVitalsUpdates++;
        // Later vitals overwrite earlier ones per character. Entries are pruned only when a
        // party-state packet arrives.
        foreach (PartyVital v in packet.Vitals) _partyVitals[v.CharacterId] = (v.HealthPercent, v.Down);
    }

    private void OnPartyReject(in IntentRejectPacket p)
    {
        _partyIntent.Reject(in p);
        // Only the "party.locked" code adds a chat line; every rejection is still recorded by
        // _partyIntent.
        if (p.Code == "party.locked")
            AddChatLine(new ChatLine(0, 0, 0, uint.MaxValue, 0, string.Empty, PartyLockedLine, p.Code, p.Seq));
    }

    // ----- player reports --------------------------------------------------------------------

    /// <summary>The seq and code of the LAST player report's result.</summary>
    public (ushort Seq, string Code) LastPlayerReport { get; private set; }

    /// <summary>How many player-report results have arrived.</summary>
    public int PlayerReportResults { get; private set; }

    /// <summary>Report the admitted player <paramref name="characterId"/> for <paramref name="reason"/>.
    /// <c>0</c> before the welcome.</summary>
    public ushort ReportPlayer(ulong characterId, PlayerReportReason reason)
        => Welcomed ? _playerReport.Send(new PlayerReportPacket { Seq = _playerReport.Next(), Reason = reason, CharacterId = characterId }, _sendReliable) : (ushort)0;

    private void OnPlayerReportResult(ReadOnlySpan<byte> data)
    {
        var packet = Packet.Read<PlayerReportResultPacket>(data);
        // Overwrites the previous result. It is not matched against the seq that was sent.
        LastPlayerReport = (packet.Seq, packet.Code);
        PlayerReportResults++;
        AddChatLine(new ChatLine(0, 0, 0, uint.MaxValue, 0, string.Empty, PlayerReportCodes.Line(packet.Code), packet.Code, packet.Seq));
    }
}
