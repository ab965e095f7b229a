using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Protocol.Tests;

public sealed class DungeonFileTests
{
    /// <summary>The three dungeon files the client loads: each parses, has its tier 0, and spawns in its
    /// entry room; the rootcellar's encounters name its slots.</summary>
    [Fact]
    public void ShippedDungeonsLoadWithTierZeroAndEncounters()
    {
        foreach (var relative in new[] { DungeonFile.RootcellarPath, DungeonFile.SunkenMinePath, DungeonFile.DrownedCryptPath })
        {
            var file = DungeonFile.Load(DungeonFile.Find(relative, [AppContext.BaseDirectory])!);
            var d = file.Dungeon;
            Assert.Contains(HgContent.DungeonTiers(HgContent.Shipped, d.Id), t => t.Tier == 0);
            Assert.Equal(DungeonRoomKind.Entry, d.Rooms[d.RoomOf(file.Zone.SpawnX, file.Zone.SpawnY)].Kind);
        }
        var rootcellar = DungeonFile.Find(DungeonFile.RootcellarPath, [AppContext.BaseDirectory])!;
        Assert.Equal(2, EncounterFile.Load(EncounterFile.Beside(rootcellar)!, DungeonFile.Load(rootcellar)).Count);
    }
}
