using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Protocol;
using Godot;

namespace Client.Tests.Res;

/// <summary>The client's shipped res:// files, each read by its own reader beside the pilot zone
/// (data/zones/pilot.json). palette.json (CozyKit) and look.json (DungeonLook) are read only
/// through Godot's FileAccess, with no engine-free parse entry, so they are not read here.</summary>
public sealed class ResFileTests
{
    private static readonly string Zone = ZoneFile.Find("", AppContext.BaseDirectory)!;

    private static string Res(string name) =>
        File.ReadAllText(Path.GetFullPath(Path.Combine(Zone, "../../../003_CalrivanClient", name)));

    /// <summary>The open world's minimap features as MapData reads them: the zone file with its layout.</summary>
    private static MapFeatures Pilot() =>
        MapFeatures.FromOpenWorld(File.ReadAllText(Zone), Res("layout_pilot.json"), ZoneFile.Load(Zone));

    [Fact]
    public void The_region_sheet_anchors_the_pilot_zone_inside_it_and_has_what_the_painter_reads()
    {
        var sheet = RegionLayout.Parse(Res("maps/tardale.json"));
        var pilot = Pilot();
        // The minimap marks the pilot hearth and workbench.
        Assert.Contains(pilot.Markers, m => m.Kind == MapMarkerKind.Hearth && m.Id == MapFeatures.RiseHearthId);
        Assert.Contains(pilot.Markers, m => m.Kind == MapMarkerKind.BuildingSite && m.Id == "base:workbench");
        // RegionMapPart anchors the sheet on the pilot zone's origin cell.
        var zone = RegionZone.From(pilot, new MapSpace(0, 0, sheet.ZoneOrigins["pilot"], sheet.CellMetres));

        Assert.True(new Rect2(Vector2.Zero, sheet.SizeCells).Encloses(zone.Bounds));
        // The painter indexes these areas and outlines the lake and the town, and dashes the last river.
        Assert.All(new[] { "farm", "forest", "ridge", "marsh" }, a => Assert.True(sheet.Areas.ContainsKey(a)));
        Assert.All(new[] { "lake", "town" }, a => Assert.True(sheet.Areas[a].Length >= 3));
        Assert.True(sheet.Rivers[^1].Length >= 2);
    }
}
