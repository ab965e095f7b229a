namespace Obririx.Net;

/// <summary>What a <see cref="ServerHost"/> admits and how it answers. Every default is usable but the key.</summary>
public sealed record ServerHostSettings
{
    /// <summary>The bare connect key; clients send it versioned, key/pN/build.</summary>
    public string Key { get; init; } = "";

    /// <summary>The protocol number a versioned key must carry to be accepted.</summary>
    public int Protocol { get; init; } = 1;

    /// <summary>This server's build, named in the reject a version mismatch gets.</summary>
    public string Build { get; init; } = "?";

    /// <summary>The longest build text read from a key or written into a reject.</summary>
    public int MaxBuildLength { get; init; } = 16;

    public int MaxPeers { get; init; } = 64;

    /// <summary>The period of <see cref="ServerHost.Run"/>'s loop.</summary>
    public int TickMs { get; init; } = 20;

    /// <summary>Connects per source address; null never throttles.</summary>
    public PacketLimit? ConnectPerSource { get; init; }

    /// <summary>Whether loopback connects skip the per-source throttle.</summary>
    public bool LoopbackExempt { get; init; }

    /// <summary>Per-peer packet pacing; null turns pacing off.</summary>
    public RatePolicy? RatePolicy { get; init; }

    /// <summary>The hello probe whose queries <see cref="ServerHost.HelloAnswer"/> answers.</summary>
    public HelloProbe? Hello { get; init; }

    /// <summary>The health ping answered from loopback.</summary>
    public HealthPing? Health { get; init; }

    /// <summary>The refusal codes written into a rate kick, a throttled connect and a maintenance refusal.</summary>
    public string RateKickCode { get; init; } = "rate";
    public string ThrottledCode { get; init; } = "throttled";
    public string MaintenanceCode { get; init; } = "maintenance";
}
