using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Onboarding.Model;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Client.Tests.Res;

/// <summary>The places the client names, read from the shipped packs and the region map file
/// (maps/tardale.json) beside the pilot zone (data/zones/pilot.json).</summary>
public sealed class PlaceFileTests
{
    private static readonly string Zone = ZoneFile.Find("", AppContext.BaseDirectory)!;

    private static RegionLayout Sheet() => RegionLayout.Parse(File.ReadAllText(
        Path.GetFullPath(Path.Combine(Zone, "../../../003_CalrivanClient/maps/tardale.json"))));

    /// <summary>The pilot zone's places as the packs ship them, secrets aside (the map does not
    /// give those away).</summary>
    private static List<PlaceDef> Shown() =>
        [.. HgContent.Places(HgContent.Shipped).Where(p => p.Zone == "base:pilot" && p.Kind != PlaceKind.Secret)];

    [Fact]
    public void The_region_map_pins_each_shipped_place_at_its_cell_b6_and_v2_among_them()
    {
        var sheet = Sheet();
        var zone = ZoneFile.Load(Zone).Zone;
        var space = new MapSpace(zone.OriginX, zone.OriginY, sheet.ZoneOrigins["pilot"], sheet.CellMetres);
        bool At(MapPlace pin, PlaceDef p) => pin.Cell.DistanceTo(space.CellOf(p.X, p.Y)) < 0.01f;

        var shown = Shown();
        Assert.Equal(shown.Count, sheet.Places.Count);
        Assert.All(shown, p => Assert.Contains(sheet.Places, pin => At(pin, p)));
        // The onboarding's first objective and a step with no area aim at these two.
        foreach (var pin in new[] { FirstObjective.MapPlace, ExactPlaces.NoArea })
            Assert.True(At(sheet.Place(pin), shown.Single(p => p.Id == ExactPlaces.DefOf(pin))));
    }

    [Fact]
    public void The_first_steps_are_taken_from_Inga_by_the_hearth_and_every_place_has_its_arrival()
    {
        var quests = HgContent.Quests(HgContent.Shipped);
        Assert.All(FirstObjective.Opening, id => Assert.Contains(quests, q => q.Id == id));
        var inga = HgContent.Npcs(HgContent.Shipped).Single(n => n.Id == quests.Single(q => q.Id == FirstObjective.Quest).Giver);
        var hearth = Shown().Single(p => p.Id == ExactPlaces.DefOf(FirstObjective.MapPlace));
        Assert.Equal("Inga", inga.Name);
        Assert.InRange(Math.Abs(inga.X - hearth.X) + Math.Abs(inga.Y - hearth.Y), 0, hearth.RadiusMm + 2000);
        // Each quest step's area is a pin of the map, so the quest log and the objective can show it.
        var sheet = Sheet();
        Assert.All(quests.SelectMany(q => q.Steps).Where(s => s.Area.Length > 0), s => Assert.NotNull(sheet.Place(s.Area)));
        var named = Shown().Where(p => p.Id.StartsWith("tardale:", StringComparison.Ordinal)).ToList();
        Assert.Equal(10, named.Count);
        Assert.All(named, p => Assert.NotNull(Arrivals.Line(p.Id)));
    }
}
