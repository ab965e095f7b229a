using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>Client configuration: the interpolation delay, the send
/// throttle, the packet-size cap, the zones, the threat clock — the one
/// definition shared by the headless client and Calrivan (<c>DESIGN.md</c>
/// §12: no duplicated orchestration).</summary>
public sealed record ClientConfig
{
    /// <summary>
    /// At the defaults this delay spans two send intervals (100 / 50 = 2). Raising SendIntervalMs
    /// without raising this leaves fewer intervals inside the delay.
    /// </summary>
    public int InterpDelayMs { get; init; } = 100;
    public int SendIntervalMs { get; init; } = 50;
    public bool SendOnAction { get; init; } = true;
    public int MaxEntriesPerPacket { get; init; } = 6;

    /// <summary>How own sim advances the threat clock. ServerEstimate
    /// tracks the wire, so own threat epoch matches peers' — the bar
    /// setting for sim equivalence.</summary>
    public ThreatClock ThreatClock { get; init; } = ThreatClock.ServerEstimate;

    // Read-side smoothing: how long a RECONCILE correction's render
    // offset takes to decay, and the error above which it is treated as
    // authoritative and does NOT decay. The sim always converges
    // exactly; only the drawn position eases in.
    public int SmoothingMs { get; init; } = 80;
    /// <summary>
    /// With the defaults, an error of up to 1,500 mm eases out over 80 ms. A larger one replaces
    /// the offset at once, which ClientStats counts as a snap.
    /// </summary>
    public int SnapMm { get; init; } = 1500;

    /// <summary>The ZoneData the offline harness draws from. The live
    /// client carries richer vision data per packet (RunLevel zones,
    /// remote snapshot zones) — it uses ZoneFor/RunZoneFor.</summary>
    public ZoneData Zone { get; init; } = DemoZone.Zone;

    /// <summary>Zone for a remote's snapshots, keyed by the snapshot's
    /// ZoneId. The invariant only holds if every client resolves a zone
    /// to the SAME ZoneData — server carries over-broadcast, clients
    /// filter by their own vision.</summary>
    public Func<uint, ZoneData> ZoneFor { get; init; } =
        _ => DemoZone.Zone;

    /// <summary>Zone for the own run-level snapshot, keyed by its
    /// ZoneId — the run-level carriers (Arena, Trial) carry their own
    /// ZoneData. Own physics must use THIS, not ZoneFor: falling back
    /// to the town carrier collides the run player against the town's
    /// wider bounds and diverges sim equivalence.</summary>
    public Func<RunLevelPacket, ZoneData> RunZoneFor { get; init; } =
        _ => DemoZone.Zone;
}

/// <summary>The clock the own threat channel (dodge and guard stamps) reads: the render clock, or the
/// uncapped server-time estimate.</summary>
public enum ThreatClock : byte { Render, ServerEstimate }

/// <summary>The zone a config left at its defaults draws from: the pilot zone file
/// (<see cref="ZoneFile.DefaultPath"/>) found upward from the build output, loaded once; the empty
/// zone where there is none.</summary>
public static class DemoZone
{
    private static readonly Lazy<ZoneData> _zone = new(() =>
        ZoneFile.Find("", AppContext.BaseDirectory) is { } path ? ZoneFile.Load(path).Zone : ZoneData.Empty);

    public static ZoneData Zone => _zone.Value;
}
