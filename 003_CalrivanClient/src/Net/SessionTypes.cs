/*
 * Enums for session state and a delegate for packet handlers.
 */
using System;

namespace Calrivan.Client.Net;

public enum LoginGate { None, Probing, Look, Invite, Login, Unreachable }

/// <summary>
/// Idle aliases Offline: both are 0 and compare equal.
/// </summary>
public enum NetSessionState { Offline, Connecting, Handshaking, InWorld, Disconnected, Idle = Offline }

public enum NetSimPhase { None, BeforeClientUpdate, AfterClientUpdate }

/// <summary>
/// A handler cannot store the span; copy any bytes needed after the call.
/// </summary>
public delegate void PacketHandler(ReadOnlySpan<byte> data);

public enum PressKind : byte { Dodge, Attack, Guard }

/// <summary>Which part of the session a <see cref="IPlayerSession.Changed"/> is about.</summary>
public enum SessionModel { Characters, Party, EntryInfo, ReadyCheck, Bag, Equipment, Sheet, Instance }
