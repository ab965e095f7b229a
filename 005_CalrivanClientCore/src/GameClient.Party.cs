using System;
using System.Collections.Generic;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- party ---------------------------------------------------------------
    private readonly IntentChannel<PartyIntentPacket> _partyIntent = new();
    /// <summary>
    /// The latest party_info; empty array before the first one.
    /// </summary>
    public PartyMember[] PartyMembers { get; private set; } = Array.Empty<PartyMember>();
    /// <summary>Last known (hp_pct, dead) per character id.</summary>
    private readonly Dictionary<ulong, (byte Pct, bool Dead)> _partyVitals = new();
    /// <summary>
    /// Invites are held by uint id, unlike the ulong character ids keying _partyVitals.
    /// </summary>
    private readonly List<uint> _inviteIds = new();
}
}
