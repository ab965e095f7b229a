using Calrivan.Client.Ui.Entry;
using Calrivan.Protocol;
using Calrivan.World;

namespace Client.Tests.Res;

/// <summary>The pilot zone as the client reads it (data/zones/pilot.json, the client's default zone) and the
/// entryways the client places on it, with the shipped places of their doors.</summary>
public sealed class EntrywayTests
{
    [Fact]
    public void Every_entryway_the_client_places_lies_inside_the_pilot_zone()
    {
        var zone = ZoneFile.Load(ZoneFile.Find("", AppContext.BaseDirectory)!).Zone;
        Assert.All(EntryDoorView.All, d => Assert.True(
            d.X >= zone.MinX && d.X <= zone.MaxX && d.Y >= zone.MinY && d.Y <= zone.MaxY, d.DoorId));
        // Each dungeon door's discovery place stands where the client places the door.
        var places = HgContent.Places(HgContent.Shipped);
        Assert.All(EntryDoorView.All.Where(d => !d.IsDescent), d =>
            Assert.Equal((d.X, d.Y), places.Single(p => p.Id == d.DoorId) is var p ? (p.X, p.Y) : default));
    }
}
