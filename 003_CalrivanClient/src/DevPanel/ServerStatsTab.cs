/*
 * Builds the dev panel's "server" tab as eight read-only readouts in the Connection, Snapshots and
 * Prediction groups. Each readout is a closure that reads the net host's stats again whenever it
 * is evaluated. The host is looked up once per Build, and when it is missing, an offline
 * placeholder stands in so every readout still renders.
 */
namespace Calrivan.Client.DevPanel;

using Calrivan.Client.Net;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// The read-only statistics tab over the live net client's counters. The tick
/// estimate shows only while in the world; unavailable readouts show a dash.
/// </summary>
public sealed class ServerStatsTab : IDevPanelTab
{
    public string Id => "server";
    public string Title => "Server";
    public int Order => 10;

    public DevPanelTabContent Build(DevPanelContext context)
    {
        var net = context.Get<INetSimHost>();
        // Each closure calls stats() anew, so a readout shows the latest counters. With no host,
        // the placeholder reports Offline with -1 RTT and lag bound, which Optional turns into
        // "-".
        NetStats stats() => net?.Stats ?? new NetStats(NetSessionState.Offline, 0, -1, -1, 0, 0, 0, 0, 0);

        return new DevPanelTabContent(new List<DevSetting>
        {
            new ReadoutSetting("session", "Session", "Connection", () => stats().State.ToString()),
            new ReadoutSetting("tick", "Server tick (estimate)", "Connection", () => Number(stats().ServerTickEstimate, stats().State)),
            new ReadoutSetting("rtt", "RTT ms", "Connection", () => Optional(stats().RttMs)),
            new ReadoutSetting("lag-bound", "Lag bound ms", "Connection", () => Optional(stats().LagBoundMs)),
            new ReadoutSetting("snapshot-hz", "Snapshot rate Hz", "Snapshots", () => Optional(stats().SnapshotHz)),
            new ReadoutSetting("snapshots", "Snapshots received", "Snapshots", () => stats().Snapshots.ToString(CultureInfo.InvariantCulture)),
            new ReadoutSetting("reconciles", "Reconciles / mispredictions", "Prediction", () => $"{stats().Reconciles.ToString(CultureInfo.InvariantCulture)} / {stats().Mispredictions.ToString(CultureInfo.InvariantCulture)}"),
            new ReadoutSetting("decode-errors", "Decode errors", "Prediction", () => stats().DecodeErrors.ToString(CultureInfo.InvariantCulture)),
        }, _ => { });

        // A tick estimate is shown only in the InWorld state. In any other state it prints "-",
        // even when the estimate is nonzero.
        static string Number(long value, NetSessionState state)
            => state == NetSessionState.InWorld ? value.ToString(CultureInfo.InvariantCulture) : "-";

        // Zero and negative values both count as unavailable. The placeholder's -1 and a 0 both
        // show "-", while 45 shows "45".
        static string Optional(int value) => value > 0 ? value.ToString(CultureInfo.InvariantCulture) : "-";
    }
}
