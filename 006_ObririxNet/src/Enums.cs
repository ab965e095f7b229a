/*
 * Declares byte-backed enums for end reasons, field encodings, health and service answers, packet
 * direction, refusal stage and session state; none carries logic.
 */
namespace Obririx.Net;

public enum EndReason : byte
{
    None,
    VersionMismatch,
    Refused,
    Kicked,
    RefusedOther,
    Aborted,
    Ended,
    Rejected,
}

public enum FieldCoding : byte
{
    U8,
    U16,
    U32,
    I8,
    I16,
    I32,
    VarU,
    VarS,
    Bits,
}

public enum HealthAnswer : byte
{
    None,
    Healthy,
    Unhealthy,
}

public enum PacketDirection : byte
{
    ToServer,
    ToClient,
    Both,
}

public enum RefusalStage : byte
{
    Full,
    Maintenance,
    Throttled,
}

public enum SessionState : byte
{
    Idle,
    Connecting,
    Connected,
    Ended,
}

public enum SteamAnswer : byte
{
    /// <summary>
    /// Numbering starts at 1, so a default zero names no answer.
    /// </summary>
    Ok = 1,
    Refused = 2,
    Down = 3,
}
