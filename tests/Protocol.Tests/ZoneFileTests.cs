/*
 * Locates the zone file from the test's base directory, loads it, and checks that the spawn point
 * and the hearth's Y lie within the zone's bounds.
 */
using Calrivan.Protocol;

namespace Calrivan.Protocol.Tests;

public sealed class ZoneFileTests
{
    [Fact]
    public void ShippedZoneLoads()
    {
        var path = ZoneFile.Find("", AppContext.BaseDirectory);
        Assert.NotNull(path);
        var zone = ZoneFile.Load(path).Zone;
        Assert.InRange(zone.SpawnX, zone.MinX, zone.MaxX);
        Assert.InRange(zone.SpawnY, zone.MinY, zone.MaxY);
        Assert.InRange(zone.HearthY, zone.MinY, zone.MaxY);
    }
}
