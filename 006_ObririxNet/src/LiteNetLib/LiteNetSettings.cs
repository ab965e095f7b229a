using System.Net;
using LiteNetLib;

namespace Obririx.Net.LiteNetLib;

/// <summary>The LiteNetLib transports' knobs. Every default is usable.</summary>
public sealed record LiteNetSettings
{
    /// <summary>Silence after which a peer counts as gone.</summary>
    public int DisconnectTimeoutMs { get; init; } = 5000;

    /// <summary>The IPv4 address a server listens on.</summary>
    public IPAddress Bind { get; init; } = IPAddress.Any;
}

/// <summary>Between the game's delivery classes and close kinds and LiteNetLib's.</summary>
internal static class LiteNetMap
{
    public static DeliveryMethod Of(Delivery delivery) => delivery switch
    {
        Delivery.Unreliable => DeliveryMethod.Unreliable,
        Delivery.Sequenced => DeliveryMethod.Sequenced,
        Delivery.ReliableUnordered => DeliveryMethod.ReliableUnordered,
        // Reliable is the ordered class: what must not be lost must not pass what went before.
        _ => DeliveryMethod.ReliableOrdered,
    };

    public static DisconnectInfo Of(global::LiteNetLib.DisconnectInfo info)
    {
        var kind = info.Reason switch
        {
            DisconnectReason.ConnectionRejected => DisconnectKind.Rejected,
            DisconnectReason.RemoteConnectionClose => DisconnectKind.ClosedByRemote,
            DisconnectReason.Timeout => DisconnectKind.Timeout,
            DisconnectReason.DisconnectPeerCalled => DisconnectKind.Local,
            _ => DisconnectKind.Other,
        };
        var data = info.AdditionalData is { IsNull: false, AvailableBytes: > 0 } d ? d.PeekRemainingBytes() : Array.Empty<byte>();
        return new DisconnectInfo(kind, data);
    }
}
