using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.World;
using Calrivan.World.Ports;
using Calrivan.Protocol;

namespace Calrivan.ClientCore {
/// <summary>
/// ClientCore: the headless game client. Predicts its own action, extrapolates
/// the rest, holds the snapshot history a UI draws. No rendering, no window.
/// </summary>
public sealed partial class GameClient
{
// ---- held intent: aim-tap vs hold ---------------------------------------
// A swing or cast buffers for 8 ticks instead of firing on press. Each touch
// rewrites the send: re-aiming is open.

/// <summary>
/// Buffer a cast for heavy-vs-tap. The release aim is clamped and held with it.
/// </summary>
private void BufferCast(byte action, int arg, int aimX, int aimY)
{
    // A new cast drops any held swing or dodge, so only the latest touch fires.
    _heldAttackUntil = _heldRollUntil = 0;            // the hand re-aims
    // The hold opens on the next tick and lasts 8 ticks. Due treats tick >= _heldCastUntil as
    // expired, so ticks NextTick through NextTick+7 can fire.
    _heldCastUntil = NextTick + 8;
    _heldCastAction = action;
    // The arg is narrowed to a byte here, so only its low 8 bits are held.
    _heldCastArg = (byte)arg;
    ClampAim(aimX, aimY, out _heldCastAimX, out _heldCastAimY);
}

/// <summary>Fire whichever held action is due: dodge wins its own frame.</summary>
private void SendBuffered(long nowMs)
{
    // Read once, so all three lanes are judged against the same tick.
    var tick = NextTick;
    // Fire guards only, the hold HOLDS: the motion model refuses a roll or a
    // swing that should not be, the action models refuse a cast.
    if (Due(ref _heldRollUntil, tick, PlayerActions.CanDodge(ref _act, tick) && PlayerMotion.CanDodge(ref _now, tick)))
    {
        // Bit 2 marks a dodge. The roll lane is checked first, before attack and cast.
        _pendActions |= 2; _pendDx = _heldDx; _pendDy = _heldDy;   // dodge
        _pendDodgeView = ThreatTime(nowMs);
    }
    if (Due(ref _heldAttackUntil, tick, PlayerActions.CanAttack(ref _act, tick)))
    {
        // Bit 8 marks an attack. It ORs into the same mask as the dodge, so both can go out in one
        // send.
        _pendActions |= 8;                            // attack
        _pendAttackView = RenderTime(nowMs);
        (_pendAttackAimX, _pendAttackAimY) = LastSwingAim = (_swingAimX, _swingAimY);
        NameTarget(_swingTargeted);
    }
    // The cast lane has one slot. It waits while another action id is pending, and an active dodge
    // can make CastBusy hold it.
    if (Due(ref _heldCastUntil, tick, _pendActionId == 0 && !PlayerActions.CastBusy(ref _act, tick, _now.DodgeUntil > tick)))
    {
        _pendActionId = _heldCastAction; _pendActionArg = _heldCastArg;
        _pendActionView = RenderTime(nowMs);
        _pendCastAimX = _heldCastAimX; _pendCastAimY = _heldCastAimY;
    }
}
/// <summary>
/// until == 0 means nothing is held. Without a prediction the canStart guard is ignored and the
/// action fires on its first due tick.
/// </summary>
private bool Due(ref long until, long tick, bool canStart)
{
    if (until == 0) return false;
    // When expired, the hold is cleared and counted. It never fires late.
    if (tick >= until) { until = 0; BufferedExpired++; return false; }   // window closed
    if (_havePred && !canStart) return false;     // lane still busy, hold
    // until - 8 is the tick the hold was buffered for. Example: buffered with NextTick 100 gives
    // until 108. Firing on 100 is not counted, but firing on 101 through 107 counts as
    // BufferedSent.
    if (tick > until - 8) BufferedSent++;         // landed past the window: the hold read through
    until = 0; return true;
}

// ---- charged staff -------------------------------------------------------
/// <summary>Whether the own arrow is drawing.</summary>
public bool ChargingNow => _havePred && StaffCharge.Charging(ref _act);

/// <summary>The own draw's level, capped by Focus. Attacker-predicted, never waits on the wire.</summary>
public int ChargeLevelNow => _havePred ? StaffCharge.Level(ref _act, NextTick, _rune.Focus) : 0;

/// <summary>
/// The own draw's level without the Focus cap. The gauge reads THIS,
/// not <see cref="ChargeLevelNow"/>.
/// </summary>
public int ChargeLevelUncapped => _havePred ? StaffCharge.Level(ref _act, NextTick, int.MaxValue) : 0;

/// <summary>
/// Resolve the aim that goes into the NEXT send, for a skill that releases on
/// attack. With no aim at all and no bow, the target aim fills in so a click
/// still fires the spell.
/// </summary>
private void ReleaseAim(long nowMs, int x, int y, out short ax, out short ay)
{
    // The flash reads at release time while the draw is charging.
    _pendReleaseFlash = ChargingNow ? ThreatTime(nowMs) : 0;
    // (x | y) == 0 holds only when both are zero. A bow with no aim keeps the zero aim instead of
    // taking the target's.
    var tap = (x | y) == 0 && _act.Weapon != Weapon.Bow;
    if (tap) TargetAim(out x, out y);
    NameTarget(tap);
    ClampAim(x, y, out ax, out ay);
}

/// <summary>
/// The chat log the UI renders. Client-local history, capped at
/// <see cref="MaxChatLines"/> newest-last.
/// Accepted and rejected lines both land here: a rejection is a chat line with
/// no sender.
/// </summary>
public IReadOnlyList<ChatLine> ChatLines => _chatLines;
/// <summary>
/// Newest last. AddChatLine drops index 0 once MaxChatLines is reached.
/// </summary>
private readonly List<ChatLine> _chatLines = new();

/// <summary>Every chat message that reached this client, mute-filtered ones included.</summary>
public int ChatReceived { get; private set; }
/// <summary>Chat lines the server rejected (the line still entered ChatLines).</summary>
public int ChatRejects { get; private set; }

/// <summary>Characters this client muted by id, client-local, never persisted.</summary>
public IReadOnlyCollection<ulong> Muted => _muted;
private readonly SortedSet<ulong> _muted = new();

/// <summary>Characters whose chat never reaches this screen. Replaced by every
/// chat_settings the server sends. Mute is the client's own filter, this is not.</summary>
public IReadOnlyCollection<ulong> Blocked => _blocked;
private readonly SortedSet<ulong> _blocked = new();

/// <summary>
/// The chat tab setting. Sent with <see cref="SetChatTab"/>, replaced by every
/// chat_settings the server sends.
/// </summary>
public ChatTab ChatTab { get; private set; }

/// <summary>The names you blocked, as the server's chat settings list them.</summary>
public IReadOnlyList<BlockedName> BlockedNames => _blockedNames;
private BlockedName[] _blockedNames = Array.Empty<BlockedName>();

/// <summary>The server's chat settings landed, the UI's one signal to redraw the sheet.</summary>
public event Action ChatSettingsChanged;

/// <summary>Set the chat tab and send the whole setting. No-op
/// unchanged or before Welcome.</summary>
public void SetChatTab(ChatTab tab)
{
    // The tab is stored before sending, so calling again with the same tab sends nothing.
    if (tab == ChatTab || !Welcomed) return;
    ChatTab = tab;
    var pkt = new ChatSettingsPacket { Tab = tab };
    // The settings packet is written into the 3-byte _settingsOut.
    int len = pkt.Write(_settingsOut);
    _sendReliable(_settingsOut.AsSpan(0, len));
}
private readonly byte[] _settingsOut = new byte[3];

/// <summary>The UI's line event, fired by AddChatLine whenever a line ENTERS
/// the log: accepted lines, local refusals, rejections. Mute-filtered lines never
/// enter.</summary>
public event Action<ChatLine> ChatReceivedLine;

/// <summary>Zone chat over the reliable channel.</summary>
public ushort Say(string text) => SendChat(ChatOp.Say, text);
/// <summary>Party chat over the same wire.</summary>
public ushort PartySay(string text) => SendChat(ChatOp.Party, text);
/// <summary>Whisper by name: the server resolves it.</summary>
public ushort Whisper(string name, string text) => SendChat(ChatOp.Whisper, text, name: name);

/// <summary>The name of whoever whispered last, client-local.</summary>
public string LastWhisperFrom { get; private set; } = string.Empty;

/// <summary>Send a preset phrase, by wire code (<see cref="ChatPhrases"/>).</summary>
public ushort QuickChat(ChatOp op, byte phrase, string name = "") => SendChat(op, string.Empty, phrase, name);

/// <summary>
/// Mute by id, client-local: this table drops that character's chat at receipt.
/// </summary>
public void Mute(ulong characterId) => _muted.Add(characterId);
public void Unmute(ulong characterId) => _muted.Remove(characterId);

/// <summary>Block by character id: the server stops sending that character's
/// chat to us and resends chat_settings.</summary>
/// <returns>The chat intent's seq (0 no-op).</returns>
public ushort Block(ulong characterId)
{
    // Optimistic hide, the server's chat_settings is the settled answer.
    _blocked.Add(characterId);
    return SendChat(ChatOp.Block, string.Empty, characterId: characterId);
}
public ushort Unblock(ulong characterId)
{
    _blocked.Remove(characterId);
    return SendChat(ChatOp.Unblock, string.Empty, characterId: characterId);
}

/// <summary>One chat send over the reliable channel. Say, party and whisper
/// text is cleaned and checked client-side first, a bad line is refused
/// locally instead of sent, and a send too long for the packet is refused too.</summary>
/// <returns>The seq written, 0 when not welcomed or the line is refused.</returns>
public ushort SendChat(ChatOp op, string text, byte phrase = 0, string name = "", ulong characterId = 0)
{
    // 0 is never a real seq, so callers read 0 as "nothing sent".
    if (!Welcomed) return 0;
    // Parses as (op is Say or Party or Whisper) && phrase == 0. Preset phrases and block ops skip
    // the text check.
    if (op is ChatOp.Say or ChatOp.Party or ChatOp.Whisper && phrase == 0)
    {
        // Check returns null for an acceptable line. Otherwise it returns a code, which becomes
        // both the line's text key and its raw text.
        var line = ChatText.Check(ChatText.Clean(text ?? string.Empty));
        // The local refusal uses the same shape as a server rejection: entity uint.MaxValue, no
        // sender, seq 0.
        if (line != null) { AddChatLine(new ChatLine(0, ChatKind.Say, 0, uint.MaxValue, 0, string.Empty, ChatCodes.Line(line), line, 0)); return 0; }   // a bad line never sends
    }
    // The seq wraps after 65535. The next line skips 0 so 0 stays reserved.
    ushort seq = unchecked(++_chatSeq);
    if (seq == 0) _chatSeq = seq = 1;
    var packet = new ChatSendPacket
    {
        Seq = seq, Op = op, Phrase = phrase, CharacterId = characterId,
        Name = name ?? string.Empty, Text = text ?? string.Empty,
    };
    int len;
    // The seq has already advanced, so a too-long line leaves a gap in the seq run.
    try { len = packet.Write(_chatOut); }
    catch (ArgumentOutOfRangeException) { AddChatLine(new ChatLine(0, ChatKind.Say, 0, uint.MaxValue, 0, string.Empty, ChatCodes.Line("chat.too-long"), "chat.too-long", 0)); return 0; }
    _sendReliable(_chatOut.AsSpan(0, len));
    return seq;
}
private void ReceiveChat(ReadOnlySpan<byte> data)
{
    // The first byte is the packet type. Other types fall through and are ignored.
    switch ((PacketType)data[0])
    {
        case PacketType.ChatMessage: OnChatMessage(data); break;
        case PacketType.ChatSettings: OnChatSettings(data); break;
        case PacketType.PlayerReportResult: OnPlayerReportResult(data); break;
    }
}

private void OnChatMessage(ReadOnlySpan<byte> data)
{
    var p = Packet.Read<ChatMessagePacket>(data);
    // Counted before the mute check, so muted lines still count.
    ChatReceived++;
    // Mute keys on character id; system lines are never muted.
    if (p.Kind != ChatKind.System && _muted.Contains(p.CharacterId)) return;
    // Set after the mute check, so a muted whisperer never becomes the reply target.
    if (p.Kind == ChatKind.Whisper) LastWhisperFrom = p.Name;   // reply target
    string text = p.Phrase != 0 ? ChatPhrases.English[p.Phrase] : p.Text;
    var line = new ChatLine(p.MessageId, p.Kind, p.Phrase, p.Entity, p.CharacterId, p.Name, text, null, 0);
    AddChatLine(in line);
}
private void OnChatSettings(ReadOnlySpan<byte> data)
{
    var p = Packet.Read<ChatSettingsPacket>(data);
    ChatTab = p.Tab;
    // A null list is treated as empty.
    _blockedNames = p.Blocked ?? Array.Empty<BlockedName>();
    // Rebuilt from the server's list. An optimistic Block or Unblock is replaced by this answer.
    _blocked.Clear();
    foreach (var b in _blockedNames) _blocked.Add(b.CharacterId);
    ChatSettingsChanged?.Invoke();
}

private void OnChatReject(in IntentRejectPacket p)
{
    // Rejections count in ChatReceived too (the packet arrived).
    ChatReceived++;
    ChatRejects++;
    // No speaker, so no entity and no name; the text is the rejection's own code.
    var line = new ChatLine(0, ChatKind.Say, 0, uint.MaxValue, 0, string.Empty, ChatCodes.Line(p.Code), p.Code, p.Seq);
    AddChatLine(in line);
}
private void AddChatLine(in ChatLine line)
{
    // When full, the oldest line is dropped before the new one is added. The event fires after the
    // add.
    if (_chatLines.Count >= MaxChatLines) _chatLines.RemoveAt(0);
    _chatLines.Add(line);
    ChatReceivedLine?.Invoke(line);
}

/// <summary>
/// Shared monotonic ms for UI reads this frame (core HP bar, etc.), never the
/// wall clock.
/// </summary>
public long ArrivalClock(long nowMs) => _clock.ArrivalClock(nowMs);
/// <summary>RenderTime as core computes it.</summary>
public long RenderTime(long nowMs) => _clock.RenderTime(nowMs);
/// <summary>Uncapped server-time estimate.</summary>
public long ServerTimeEstimate(long nowMs) => _clock.ServerTimeEstimate(nowMs);
/// <summary>
/// Day dial position from the server time estimate, the welcome's day cycle
/// and offset. Before welcome 320.
/// </summary>
public int DayPermille(long nowMs) => Welcomed
    ? DayClock.Permille(ServerTimeEstimate(nowMs), (int)Welcome.DayCycleMs, (int)Welcome.DayOffsetMs)
    : 320;

/// <summary>
/// Day clock ms: the server time estimate plus the day offset. -1 before welcome.
/// </summary>
public long DayClockMs(long nowMs) => Welcomed
    ? ServerTimeEstimate(nowMs) + Welcome.DayOffsetMs
    : -1;

/// <summary>
/// Before welcome the packet is dropped. Only a held welcome's pair is updated.
/// </summary>
private void OnDayClock(ReadOnlySpan<byte> data)
{
    var p = Packet.Read<DayClockPacket>(data);
    // Width and offset ride the same packet, one update replaces a held welcome's pair.
    if (Welcomed)
    {
        // Edited through a local and written back as a whole.
        var w = Welcome;
        w.DayCycleMs = p.CycleMs;
        w.DayOffsetMs = p.OffsetMs;
        Welcome = w;
    }
}

/// <summary>
/// The clock for the threat channel: the render clock by default, the
/// uncapped <see cref="ServerTimeEstimate"/> when the config picks it.
/// </summary>
public long ThreatTime(long nowMs) =>
    Config.ThreatClock == ThreatClock.Render ? RenderTime(nowMs) : ServerTimeEstimate(nowMs);

// ---- response ping -------------------------------------------------------
/// <summary>Whether the clock sync is calibrated.</summary>
public bool ClockReady => _clock.Ready;
/// <summary>Measured round trip.</summary>
public int RttMs => _clock.RttMs;
/// <summary>Trace instrumentation, MEASUREMENT ONLY.</summary>
public int InputLagTicks { get; private set; }

/// <summary>
/// One RTT sample from our own input timeline. The server echoes the
/// newest seq and the ms those inputs were held before the snapshot rode out,
/// so subtracting the hold and the seq's first send stamp leaves the round trip.
/// </summary>
private void RttSample(in OwnState own, long nowMs)
{
    // A sample is taken only when the seq's first send stamp is still known. Example: first sent
    // at 1000, now 1130, hold 30, gives a 100 ms round trip.
    if (_sched.TryFirstSent(own.NewestInputSeq, out var anchorMs))
        _clock.AddRttSample(nowMs - anchorMs - own.HoldMs);
}

private void OnCombatEvents(ReadOnlySpan<byte> data)
{
    var r = new WireReader(data);
    // Skips the type byte before the body is read.
    r.U8();                             // type
    uint tick = 0;
    // Fills at most n entries of the 48-slot scratch. The scratch is reused every packet.
    var n = CombatEventsPacket.Read(ref r, out tick, _combatScratch);
    for (int i = 0; i < n; i++)
    {
        // Each event goes to the UI queue, the own-hit ring and the log in that order.
        EnqueueCombat(_combatScratch[i]);
        RememberOwnHit(_combatScratch[i]);
        LogCombat(_combatScratch[i]);
        if (_combatScratch[i].Outcome == CombatOutcome.Wipe)
        {
            Wipes++;
            LastWipe = _combatScratch[i];
        }
    }
}

/// <summary>Last OWN-directed hits, newest first: real hits, blocks left out. Allocation-free.</summary>
public int RecentHitsOnSelf(Span<OwnHit> into)
{
    // Never more than the ring holds (8) or the span's length.
    int take = Math.Min(into.Length, _ownHitCount);
    for (int i = 0; i < take; i++)
        into[i] = _ownHits[(_ownHitNext - 1 - i + 16) % 8];
    return take;
}
/// <summary>The 8-slot ring of own-directed hits.</summary>
private readonly OwnHit[] _ownHits = new OwnHit[8];

/// <summary>Combat events that ended in a wipe.</summary>
public int Wipes { get; private set; }
/// <summary>The most recent wipe's event, for a UI that wants the attacker name.</summary>
public CombatEvent LastWipe { get; private set; }

/// <summary>Own death, captured when the event arrives.</summary>
public bool TryOwnDeath(out CombatEvent death)
{
    death = _ownDeath;
    return _haveOwnDeath;
}
/// <summary>Hits directed at THIS client.</summary>
private void RememberOwnHit(in CombatEvent e)
{
    // Only hits on our entity index with the welcome's generation count. An older holder of the
    // same index is ignored.
    if (!Welcomed || e.Target != Self || e.TargetGen != (byte)Welcome.EntityGeneration) return;
    // A death is recorded even with zero damage. It stays until a later death replaces it.
    if (e.Outcome == CombatOutcome.TargetDied) { _ownDeath = e; _haveOwnDeath = true; }
    // Blocks and zero-damage events stop here and never enter the ring.
    bool struck = e.Outcome == CombatOutcome.TargetDied || e.Damage > 0;
    if (!struck) return;                                         // a block still names an attacker
    _ownHits[_ownHitNext] = new OwnHit(e.Attacker, e.AttackerGen, e.Outcome, e.Damage, e.AtMs);
    // The count saturates at 8. After that each write overwrites the oldest slot.
    _ownHitNext = (_ownHitNext + 1) % 8; if (_ownHitCount < 8) _ownHitCount++;
}

// Intake ring: when full, the oldest event is dropped and counted.
private readonly CombatEvent[] _combat = new CombatEvent[256];
public int PendingCombatEvents => _combatCount;

/// <summary>One server-resolved fight beat (damage numbers, death labels). False when drained.</summary>
public bool TryDequeueCombatEvent(out CombatEvent e)
{
    if (_combatCount == 0) { e = default; return false; }
    // Reads from the head, the oldest event.
    e = _combat[_combatHead]; _combatHead = (_combatHead + 1) % _combat.Length; _combatCount--;
    return true;
}
private void EnqueueCombat(in CombatEvent e)
{
    Stats.CombatEvents++;
    // When full, the head advances to drop the oldest event, and the drop is counted before the
    // new one is written.
    if (_combatCount == _combat.Length) { _combatHead = (_combatHead + 1) % _combat.Length; _combatCount--; Stats.CombatEventsDropped++; }
    // The tail slot is head + count, wrapped around the 256-entry ring.
    _combat[(_combatHead + _combatCount) % _combat.Length] = e;
    _combatCount++;
}

/// <summary>Local/test-only wire trigger for the enemy counter perfect-block read.</summary>
public bool RequestTestCounter(long nowMs)
{
    if (!Welcomed) return false;
    // Overwrites any pending action id, unlike the buffered cast, which waits for an empty slot.
    _pendActionId = InputActionId.TestCounter; _pendActionArg = 0;
    _pendActionView = ThreatTime(nowMs); return true;
}

/// <summary>
/// The latest work_step, held for the UI.
/// </summary>
public WorkStepPacket? WorkStep { get; private set; }
public long WorkStepsReceived { get; private set; }

/// <summary>Maker-name packets received.</summary>
public int MakerNamesReceived { get; private set; }

private readonly Dictionary<long, string> _makerNames = new();
/// <summary>The maker's name by id, empty when unknown.</summary>
public string MakerNameOf(long makerId) => _makerNames.TryGetValue(makerId, out var n) ? n : "";

private void OnMakerNames(ReadOnlySpan<byte> data)
{
    // A repeated id keeps the newest name. The counter counts packets, not names.
    foreach (var m in Packet.Read<MakerNamesPacket>(data).Names)
        _makerNames[m.CharacterId] = m.Name;
    MakerNamesReceived++;
}
private void OnWorkStep(ReadOnlySpan<byte> data)
{
    WorkStepsReceived++;
    // Each packet replaces the last. Nothing is queued.
    WorkStep = Packet.Read<WorkStepPacket>(data);
}

// ---- crafting / item use -------------------------------------------------
private readonly IntentChannel<CraftIntentPacket> _craftIntent = new();

public int CraftRejects => _craftIntent.Rejects;
public (ushort seq, string reason) LastCraftReject => _craftIntent.LastReject;

/// <summary>Send a craft intent over the reliable channel.</summary>
public ushort SendCraftIntent(CraftOp op, uint recipe = 0, int count = 1,
    CraftAction action = default, long nowMs = 0, uint property = 0)
{
    if (!Welcomed) return 0;
    // Count is clamped to a byte. ViewMs is sent only for Craft, and Property only for Use.
    return _craftIntent.Send(new CraftIntentPacket { Seq = _craftIntent.Next(), Op = op,
        Recipe = recipe, Count = (byte)Math.Clamp(count, 0, 255), Action = action,
        ViewMs = op == CraftOp.Craft ? (uint)MeterClock(nowMs) : 0,
        Property = op == CraftOp.Use ? property : 0 }, _sendReliable);
}
/// <summary>Ask an npc to render parts: give one, want another.</summary>
public ushort SendRenderParts(uint npc, int bagSlot, uint give, uint want)
{
    if (!Welcomed) return 0;
    // RenderParts reuses the fields: Recipe carries give, Count the bag slot and Property want. A
    // slot above 255 clamps to 255.
    return _craftIntent.Send(new CraftIntentPacket { Seq = _craftIntent.Next(), Op = CraftOp.RenderParts,
        Recipe = give, Count = (byte)Math.Clamp(bagSlot, 0, 255), Property = want, Npc = npc }, _sendReliable);
}
public ushort SendSalvage(int bagSlot, long itemId)
{
    if (!Welcomed) return 0;
    // The bag slot rides in Count, clamped to 0..255.
    return _craftIntent.Send(new CraftIntentPacket { Seq = _craftIntent.Next(), Op = CraftOp.Salvage,
        Count = (byte)Math.Clamp(bagSlot, 0, 255), ItemId = itemId }, _sendReliable);
}

/// <summary>Aim direction as a byte heading, 256 steps per turn; 0 for no aim.</summary>
public static byte Heading(int aimX, int aimY) =>
    (aimX | aimY) == 0 ? (byte)0 : (byte)((int)Math.Round(Math.Atan2(aimY, aimX) / (2 * Math.PI) * 256) & 255);

public bool Welcomed { get; private set; }
public WelcomePacket Welcome { get; private set; }
/// <summary>
/// Read from Welcome, so it has no meaning until Welcomed is set.
/// </summary>
public uint Self => Welcome.EntityIndex;
public bool IsAdmin { get; private set; }
public ClientConfig Config => _cfg;
public bool ZoneMismatch { get; private set; }

public AimAssist AimAssist { get; set; } = AimAssist.Full;
private readonly Dictionary<uint, LookCache> _looks = new();
private readonly byte[] _lookOut = new byte[55];
private readonly PendingImpact[] _impacts = new PendingImpact[16];
private readonly OwnRelease[] _releases = new OwnRelease[8];
private uint _nextReleaseKey = 1;
private long _ownArrowDelayMs = -20;
private long _ownBoltDelayMs = -20;
private readonly ArrowTrack[] _arrows = new ArrowTrack[64];
private readonly ArrowState[] _arrowScratch = new ArrowState[24];
private readonly IntentChannel<BankIntentPacket> _bankIntent = new();
private readonly byte[] _chatOut = new byte[1088];
private readonly CombatEvent[] _combatScratch = new CombatEvent[48];
public uint[] HuntedParts { get; private set; } = Array.Empty<uint>();
private long _lastFrameMs = -1;
private long _nextTickMs = -1;
public ClientStats Stats { get; } = new ClientStats();
public long[] ReceivedByType { get; } = new long[128];
public long DodgeRefusedAtMs { get; private set; } = long.MinValue;
private readonly IntentRejectRouter _rejects = new();
private readonly HashSet<uint> _discovered = new();
private readonly Queue<uint> _newPlaces = new();
private readonly Dictionary<ulong, PartyMatePosition> _matePositions = new();
private readonly Dictionary<uint, (byte Gen, uint Species)> _species = new();
private readonly EntityInfoEntry[] _infoIn = new EntityInfoEntry[64];
private readonly FishPredictor _fishLine = new();
public FishLogLine[] FishLog { get; private set; } = Array.Empty<FishLogLine>();
public int FoodLeft { get; private set; } = 5;
private HazardWire[] _hazards = new HazardWire[40];
public bool HoldToHeavy { get; set; } = true;
private readonly List<Held> _held = new();
private readonly HashSet<uint> _newestSet = new();
private CowPet[] _cowPets = Array.Empty<CowPet>();
private readonly InputHistory _inputs = new();
private readonly InputEntry[] _scratch = new InputEntry[12];
private readonly byte[] _out = new byte[718];
private readonly byte[] _entryOut = new byte[15];
private long _leaveFromMs = -1;
private long _swingCycle = -1;
private readonly LossMeter _loss = new();
private long _lossSeq = -1;
private readonly Dictionary<uint, SurfaceStripWire> _surfaceStrips = new();

public GameClient(ClientConfig cfg, PacketSender send, PacketSender sendReliable = null)
{
    _cfg = cfg;
    _zone = cfg.Zone ?? ZoneData.Empty;
    _send = send;
    // With no reliable sender given, reliable traffic goes through the plain sender.
    _sendReliable = sendReliable ?? send;
    _clock = new ClockSync(new ClockSyncSettings { InterpolationDelayMs = cfg.InterpDelayMs });
    _sched = new InputSendSchedule(new InputSendSettings
    {
        SendIntervalMs = cfg.SendIntervalMs, SendOnAction = cfg.SendOnAction, MaxEntriesPerPacket = cfg.MaxEntriesPerPacket,
    }, 12, 256);
    _smooth = new CorrectionSmoother(cfg.SmoothingMs, cfg.SnapMm);
    // The intent channels are field initializers, which C# runs before this body, so every handler
    // exists when routed.
    RouteRejects();
}

/// <summary>Each intent lane's reject packet goes to its own handler.</summary>
private void RouteRejects()
{
    _rejects.On(PacketType.ItemReject, _itemIntent.Reject);
    _rejects.On(PacketType.PartyReject, OnPartyReject);
    _rejects.On(PacketType.ChatReject, OnChatReject);
    _rejects.On(PacketType.EntryReject, OnEntryReject);
    _rejects.On(PacketType.LootReject, _lootIntent.Reject);
    _rejects.On(PacketType.VendorReject, _vendorIntent.Reject);
    _rejects.On(PacketType.BankReject, _bankIntent.Reject);
    _rejects.On(PacketType.TradeReject, _tradeIntent.Reject);
    _rejects.On(PacketType.RepairReject, _repairIntent.Reject);
    _rejects.On(PacketType.RuneReject, _runeIntent.Reject);
    _rejects.On(PacketType.TalentReject, _talentIntent.Reject);
    _rejects.On(PacketType.CraftReject, _craftIntent.Reject);
    _rejects.On(PacketType.RunShopReject, _runShopIntent.Reject);
}
}
}
