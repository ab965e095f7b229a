namespace Obririx.Net;

/// <summary>
/// The game names a class per Send; the transport maps it onto its own channels.
/// </summary>
public enum Delivery : byte
{
    Unreliable,
    Sequenced,
    ReliableOrdered,
    ReliableUnordered,
    Reliable,
}

public enum DisconnectKind : byte
{
    Rejected,
    ClosedByRemote,
    Timeout,
    Local,
    Other,
    /// <summary>A connect the server rejected: the same close as <see cref="Rejected"/>.</summary>
    Refused = Rejected,
    /// <summary>A live session the server ended: the same close as <see cref="ClosedByRemote"/>.</summary>
    Kicked = ClosedByRemote,
}
