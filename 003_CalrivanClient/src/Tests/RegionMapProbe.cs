/*
 * Hooks a test scene into the client shell's regional map by replacing the map screen's state
 * reader with one that reads from an in-memory fake source. Each setter changes the source or the
 * canvas and then refreshes the screen, so the tests can read back the map's description, view and
 * bake count. Attach must succeed before any other member is called, because they all use _map.
 */
using System.Linq;
using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Party;

namespace Calrivan.Client.Tests;

/// Scene-side seam for the regional-map tests. Picks out the map part from the
/// shell's registry and supplies a fake source that both populates the map and
/// builds MapState through its own production reader.
public partial class RegionMapProbe : Node
{
    /// <summary>
    /// Read lazily by the ReadState closure, so changes made here show up on the next Refresh.
    /// </summary>
    private readonly FakeMapSource _source = new();
    private RegionMapPart? _map;
    private PartyMemberView[] _members = System.Array.Empty<PartyMemberView>();

    private Vector2 Door
    {
        get
        {
            var zone = _map.Screen.Canvas.Zone;
            var doors = zone?.Doors;
            // Falls back to (5, 7.6) when there is no zone or the zone has no doors; otherwise the
            // first door's cell is used.
            return doors == null || doors.Count == 0
                ? new Vector2(5, 7.6f)
                : (Vector2)doors[0].Cell;
        }
    }

    /// <summary>
    /// Returns false, leaving the probe unattached, if the shell is not a ClientShell or the map
    /// part or its screen is missing.
    /// </summary>
    public bool Attach(Node shell)
    {
        if (shell is not ClientShell cs) return false;
        var map = cs.Context.Service<RegionMapPart>();
        if (map == null || map.Screen == null) return false;
        _map = map;
        // The closure reads the _members field, so it sees later SetParty replacements; every
        // member's position resolves to Door.
        _map.Screen.ReadState = () => MapState.Read(_source, _map.Space,
            _members, _ => Door, _map.MouthOf);
        SetParty(true);
        return true;
    }

    public void SetInCave(string key)
    {
        _source.ZoneId = 0;
        _source.CaveKey = key;
        _map.Screen.Refresh();
    }

    // Cell centre -> the mm cell the world sim stores for it.
    public void SetParty(bool party, bool inDungeon = false)
    {
        // The offsets are in cells: with the fallback door (5, 7.6), self sits at (4.55, 7.9) and
        // the mate at (4.9, 7.65) before conversion.
        var cell = _map.Space.MmOf(Door + new Vector2(-0.45f, 0.30f));
        var mate = _map.Space.MmOf(Door + new Vector2(-0.10f, 0.05f));
        var zone = inDungeon ? "place.tardale.rootcellar" : "";
        _source.ZoneId = inDungeon ? Calrivan.World.Ports.ContentId.Hash("tardale:rootcellar") : 0;
        _source.CaveKey = "";
        _source.SelfX = cell.X;
        _source.SelfY = cell.Y;
        _source.SelfFacing = 1;
        _source.PartyList.Clear();
        // Liv always keeps an empty zone, so in dungeon mode she is in a different place from the
        // other two.
        _members = party
            ? new[]
            {
                new PartyMemberView("1", "Ylva", 100, 100, true, true, true, true, false, zone),
                new PartyMemberView("2", "Ottar", 100, 100, false, true, false, true, false, zone),
                new PartyMemberView("3", "Liv", 100, 100, false, true, false, true, false, ""),
            }
            : System.Array.Empty<PartyMemberView>();
        if (party)
            _source.PartyList.Add(new MapBody(mate.X, mate.Y, "Ottar", 1));
        _map.Screen.Refresh();
    }

    public bool IsOpen() => _map.IsOpen;

    public void Open() => _map.Open();

    public void SetReveal(bool all)
    {
        _map.Screen.Canvas.RevealAll = all;
        _map.Screen.Refresh();
        _map.Screen.Canvas.QueueRedraw();
    }

    public void Show(string kind, bool shown) => _map.Screen.SetShown(kind, shown);

    public string Describe() => _map.Screen.Describe();

    public float ViewCells() => _map.Screen.Canvas.ViewCells;

    public Vector2 Centre() => _map.Screen.Canvas.Centre;

    public void Look(float x, float y, float cells) => _map.Screen.Canvas.CentreOn(new(x, y), cells);

    public void Pan(float x, float y) => _map.Screen.Canvas.Pan(new(x, y));

    public void Close() => _map.Close();

    public int Bakes() => _map.Screen.Canvas.Sheet.Bakes;
}
