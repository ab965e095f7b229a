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
}

public enum DisconnectKind : byte
{
    Rejected,
    ClosedByRemote,
    Timeout,
    Local,
    Other,
}
