using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

/// The engine client's link abstraction.
public interface INetTransport : IDisposable
{
    /// <summary>
    /// The login overload forwards here by default and drops the payload. A transport that needs
    /// the login must override that overload.
    /// </summary>
    void Connect(string host, int port, string key);

    /// A connect with a login payload; by default the payload is ignored.
    void Connect(string host, int port, string key, ReadOnlySpan<byte> login)
        => Connect(host, port, key);

    /// The reason a connect was refused, if any.
    string? Refusal => null;

    /// The server's update offer, if any.
    UpdateOffer? Update => null;

    /// The reason of a kick, when one is what closed the link.
    string? Kick => null;

    /// <summary>
    /// Received packets and connection changes are reported only through the callbacks passed to
    /// this call.
    /// </summary>
    void Poll(PacketHandler received, Action<bool> connectedChanged);

    void Send(ReadOnlySpan<byte> data);
    /// <summary>
    /// Unless SendBulk is overridden, bulk transfers also arrive here.
    /// </summary>
    void SendReliable(ReadOnlySpan<byte> data);

    /// A bulk transfer; a transport without its own bulk channel sends it
    /// reliably.
    void SendBulk(ReadOnlySpan<byte> data) => SendReliable(data);

    /// The transport's own round-trip estimate in milliseconds.
    int TransportRttMs { get; }
}

/// Reads the local player's controls each frame.
public interface IControlSource
{
    /// Samples the controls, stamped with `nowMs`.
    ControlFrame Read(long nowMs);

    /// Whether interact is held right now. Default false.
    bool InteractHeld() => false;

    /// Whether a mark was pressed this frame. Default false.
    bool MarkPressed() => false;

    /// Whether a mark note was pressed this frame. Default false.
    bool MarkNotePressed() => false;

    /// The rune picked this frame, or -1 when no pick happened.
    int RunePressed() => -1;

    /// The ability picked this frame, or -1 when no pick happened.
    int AbilityPressed() => -1;

    /// Whether eat was pressed this frame. Default false.
    bool EatPressed() => false;
}

/// The link's statistics: session state, server tick estimate, round trip,
/// lag bound, snapshot rate and the snapshot, reconcile, misprediction and
/// decode error counters.
public readonly record struct NetStats(
    NetSessionState State,
    long ServerTickEstimate,
    int RttMs,
    int LagBoundMs,
    int SnapshotHz,
    long Snapshots,
    long Reconciles,
    long Mispredictions,
    long DecodeErrors);

/// One character slot: the slot id, the character's name, level, appearance
/// and place.
public readonly record struct CharacterSlotModel(
    ulong Id,
    string Name,
    int Level,
    Appearance Look,
    uint Place);

/// One party card's state.
public readonly record struct PartyMemberModel(
    ulong CharacterId,
    string Name,
    int Level,
    int WeightClass,
    bool Online,
    bool IsLeader,
    bool IsSelf,
    uint Place,
    int HealthPercent,
    bool Down);

/// A party, or a pending invite to one, with its members.
public sealed record PartyModel(
    uint PartyId,
    bool IsInvite,
    IReadOnlyList<PartyMemberModel> Members);
