/*
 * Turns a zone JSON file into a DungeonFile. ZoneFile parses the zone, then a private Reader walks
 * the "dungeon" object in a fixed order (floors, rooms, points, slots, channels, doors), so each
 * part can refer by name to parts read before it. File coordinates are shifted by the zone's
 * origin with y flipped, and a room stamped from a template gets its box, points, slots and
 * sockets offset from its "at" position. Names are kept in lists parallel to the built arrays, so
 * a name's list index is the index the dungeon data uses, and the public Room, Door, Point and
 * Slot lookups return those indices. Bad values and dangling references throw FormatException
 * during the read.
 */
namespace Calrivan.Protocol;

using System.Text.Json;
using Calrivan.World.Ports;

/// A dungeon read from a zone file: the zone itself, plus the dungeon's floors, rooms, points, slots, channels and doors. The dungeon's walls are added to the zone's colliders. Rooms may be stamped from the room templates in data/dungeons/templates.json, which are loaded only when a room names one.
public sealed partial class DungeonFile
{
    public const string RootcellarPath = "data/zones/rootcellar.json";
    public const string SunkenMinePath = "data/zones/sunken_mine.json";
    public const string DrownedCryptPath = "data/zones/drowned_crypt.json";

    public required ZoneData Zone { get; init; }
    public required DungeonData Dungeon { get; init; }
    public required IReadOnlyList<string> FloorNames { get; init; }
    public required IReadOnlyList<string> RoomNames { get; init; }
    public required IReadOnlyList<string> DoorNames { get; init; }
    public required IReadOnlyList<string> PointNames { get; init; }
    public required IReadOnlyList<string> SlotNames { get; init; }

    /// Per exit point index, the exit kind its file names.
    public required IReadOnlyDictionary<int, string> ExitKinds { get; init; }

    /// <summary>
    /// The templates file is looked for upward from the zone file's own directory, so the zone file
    /// needs an ancestor directory holding data/dungeons/templates.json.
    /// </summary>
    public static DungeonFile Load(string path) =>
        Parse(File.ReadAllBytes(path), () => DungeonTemplates.Load(DungeonTemplates.Find(path) ?? throw new FormatException(
            path + " names a room template and no data/dungeons/templates.json lies above it")));

    /// Searches each start directory and its parents for the file.
    public static string? Find(params string[] searchFrom) => Find(RootcellarPath, searchFrom);

    /// <summary>
    /// Start directories are tried in the order given, and each is walked up to the filesystem root
    /// before the next is tried, so an ancestor of the first start wins over the second start
    /// itself. The first existing file is returned; null comes back when none exists or no start is
    /// given.
    /// </summary>
    public static string? Find(string relative, string[] searchFrom)
    {
        foreach (var start in searchFrom)
        {
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            {
                var candidate = Path.Combine(d.FullName, relative);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Without a loader, a room that names a template makes the read throw.
    /// </summary>
    public static DungeonFile Parse(ReadOnlySpan<byte> utf8) => Parse(utf8, null);

    internal static DungeonFile Parse(ReadOnlySpan<byte> utf8, Func<DungeonTemplates?>? templates)
    {
        // The same bytes are parsed twice: ZoneFile reads the zone part, and a separate
        // JsonDocument gives Reader the "origin_mm" and "dungeon" properties.
        var zone = ZoneFile.Parse(utf8);
        var reader = new Utf8JsonReader(utf8);
        using var doc = JsonDocument.ParseValue(ref reader);
        return new Reader(doc.RootElement, templates).Read(zone.Zone);
    }

    public int Room(string name) => Index(RoomNames, name);
    public int Door(string name) => Index(DoorNames, name);
    public int Point(string name) => Index(PointNames, name);
    public int Slot(string name) => Index(SlotNames, name);

    /// <summary>
    /// A linear search that returns the first match, so with duplicate names the earliest index
    /// wins. A miss here is a KeyNotFoundException, not the FormatException the reader uses.
    /// </summary>
    private static int Index(IReadOnlyList<string> names, string name)
    {
        for (var i = 0; i < names.Count; i++) if (names[i] == name) return i;
        throw new KeyNotFoundException(name);
    }

    /// <summary>
    /// Matching is exact and case-sensitive; any other spelling is a format error.
    /// </summary>
    internal static DungeonRoomKind RoomKind(string kind) => kind switch
    {
        "entry" => DungeonRoomKind.Entry,
        "hall" => DungeonRoomKind.Hall,
        "pack" => DungeonRoomKind.Pack,
        "puzzle" => DungeonRoomKind.Puzzle,
        "rest" => DungeonRoomKind.Rest,
        "miniboss" => DungeonRoomKind.MiniBoss,
        "boss" => DungeonRoomKind.Boss,
        "stair" => DungeonRoomKind.Stair,
        "exit" => DungeonRoomKind.Exit,
        _ => throw new FormatException("unknown room kind " + kind),
    };

    /// <summary>
    /// Uses the same exact, case-sensitive matching as RoomKind.
    /// </summary>
    internal static EncounterSlotKind SlotKind(string kind) => kind switch
    {
        "trash" => EncounterSlotKind.Trash,
        "elite" => EncounterSlotKind.Elite,
        "miniboss" => EncounterSlotKind.MiniBoss,
        "boss" => EncounterSlotKind.Boss,
        _ => throw new FormatException("unknown slot kind " + kind),
    };

    /// The dungeon cut to a tier's floor count; without one, the whole dungeon.
    public DungeonFile At(DungeonTierDef? tier) => tier is { Floors: > 0 } ? Through((byte)tier.Floors) : this;

    /// <summary>
    /// The dungeon cut off after floor <paramref name="floors"/> as the world cuts it (<see cref="DungeonData.Through"/>):
    /// the doors out of the last floor sealed, an exit by each. The rooms, the names and the zone's walls stay as read.
    /// </summary>
    private DungeonFile Through(byte floors) => new()
    {
        Zone = Zone, Dungeon = Dungeon.Through(floors), FloorNames = FloorNames, RoomNames = RoomNames,
        DoorNames = DoorNames, PointNames = PointNames, SlotNames = SlotNames, ExitKinds = ExitKinds,
    };

    private sealed partial class Reader
    {
        /// <summary>
        /// The zone origin from "origin_mm", read as plain integers with no unit conversion, unlike
        /// coordinates inside "dungeon", which go through ZoneFile.Mm.
        /// </summary>
        private readonly int _ox, _oy;
        private readonly JsonElement _dj;
        private readonly Func<DungeonTemplates?>? _loadTemplates;
        /// <summary>
        /// The cached templates, which stay null until the first templated room asks for them.
        /// </summary>
        private DungeonTemplates? _templates;
        private readonly List<string> _floorNames = new();
        private readonly List<string> _roomNames = new();
        private readonly List<string> _pointNames = new();
        private readonly List<string> _slotNames = new();
        private readonly List<string> _doorNames = new();
        /// <summary>
        /// Each built list is parallel to its name list: the i-th room, point, slot or door is
        /// named by the i-th name entry, and that is how lookups by name become the indices the
        /// dungeon data stores.
        /// </summary>
        private readonly List<DungeonRoom> _rooms = new();
        private readonly List<DungeonPoint> _points = new();
        private readonly List<EncounterSlot> _slots = new();
        private readonly List<DungeonDoor> _doors = new();
        private readonly List<DungeonChannel> _channels = new();
        /// <summary>
        /// Exit kind by global point index; only exit points get an entry.
        /// </summary>
        private readonly Dictionary<int, string> _exitKinds = new();
        /// Per room, the template it was stamped from and where; null for an authored box. A door needs the sockets of the rooms it crosses.
        private readonly List<(RoomTemplate, int, int, JsonElement)?> _placed = new();

        public Reader(JsonElement root, Func<DungeonTemplates?>? templates)
        {
            // The loader is only held here; a file with no templated room never calls it.
            _loadTemplates = templates;
            var origin = root.GetProperty("origin_mm");
            _ox = origin[0].GetInt32();
            _oy = origin[1].GetInt32();

            _dj = root.GetProperty("dungeon");
            // The version is checked before any dungeon part is read.
            var version = _dj.GetProperty("version").GetInt32();
            if (version != 1) throw new FormatException($"dungeon version {version}, expected 1");
        }

        /// File millimetres to world millimetres, measured from the zone's origin.
        private int X(JsonElement e) => checked(_ox + ZoneFile.Mm(e));
        /// <summary>
        /// World y runs opposite to file y, so file y is subtracted from the origin: with origin y
        /// 5000, file y 300 becomes world y 4700. The checked arithmetic throws OverflowException
        /// instead of wrapping.
        /// </summary>
        private int Y(JsonElement e) => checked(_oy - ZoneFile.Mm(e));
        private int Xmm(int fileMm) => checked(_ox + fileMm);
        private int Ymm(int fileMm) => checked(_oy - fileMm);

        /// <summary>
        /// The first successful load is cached. A missing loader, or one that returns null, makes
        /// the templated room's read fail.
        /// </summary>
        private DungeonTemplates Templates => _templates ??= _loadTemplates?.Invoke()
            ?? throw new FormatException("a room names a template and no templates were given");

        /// <summary>
        /// A key holding JSON null is an error here, and a missing key throws from GetProperty.
        /// </summary>
        private static string Str(JsonElement e, string key) => e.GetProperty(key).GetString()
            ?? throw new FormatException(key + " is null");

        /// <summary>
        /// The dungeon from what was read: its id is the hash of the file's "id", its walls are
        /// "wall_half_m" thick on each side.
        /// </summary>
        private DungeonData Build(ZoneData zone) => new(ContentId.Hash(Str(_dj, "id")), ZoneFile.Mm(_dj.GetProperty("wall_half_m")),
            _rooms.ToArray(), _doors.ToArray(), _points.ToArray(), _slots.ToArray(), _channels.ToArray());

        public DungeonFile Read(ZoneData z)
        {
            // This order is required. Rooms check their floor against the floor list. Points and
            // slots find rooms by name and use _placed. Channels find vents and lanterns among the
            // points. Doors need rooms, slots, points and template sockets.
            Floors();
            Rooms();
            // Point indices follow this call order: kind by kind, with a kind's authored points
            // first and then its templated points room by room. The exit indices in ExitKinds use
            // this numbering.
            Points("lanterns", DungeonPointKind.Lantern);
            Points("vents", DungeonPointKind.Vent);
            Points("brand_hearths", DungeonPointKind.BrandHearth);
            Points("rest_hearths", DungeonPointKind.RestHearth);
            Points("exits", DungeonPointKind.Exit);
            Points("tar_barrels", DungeonPointKind.TarBarrel);
            Points("rot_floors", DungeonPointKind.RotFloor);
            Points("flood_floors", DungeonPointKind.FloodFloor);
            Slots();
            Channels();

            foreach (var d in _dj.GetProperty("doors").EnumerateArray()) Door(d);

            // Build copies the lists into arrays at this point, so it has to run after every part
            // is read.
            var dungeon = Build(z);
            // The zone's own colliders come first and the dungeon walls are appended after them;
            // every other zone field is copied unchanged.
            var colliders = new List<ZoneCollider>(z.Colliders.ToArray());
            colliders.AddRange(dungeon.Walls());
            return new DungeonFile
            {
                Zone = new ZoneData(z.OriginX, z.OriginY, z.SpawnX, z.SpawnY, z.HearthX, z.HearthY,
                    z.RespawnRadiusMm, z.MinX, z.MinY, z.MaxX, z.MaxY, colliders.ToArray()),
                Dungeon = dungeon,
                FloorNames = _floorNames,
                RoomNames = _roomNames,
                DoorNames = _doorNames,
                PointNames = _pointNames,
                SlotNames = _slotNames,
                ExitKinds = _exitKinds,
            };
        }

        private void Floors()
        {
            foreach (var f in _dj.GetProperty("floors").EnumerateArray())
            {
                // Floor numbers must run 1, 2, 3 in file order, so floor n is FloorNames[n - 1]; a
                // gap, a repeat or a start at 0 is rejected.
                if (f.GetProperty("floor").GetInt32() != _floorNames.Count + 1)
                    throw new FormatException("floors must be numbered 1, 2, 3 in order");
                _floorNames.Add(Str(f, "name"));
            }
        }

        private void Rooms()
        {
            foreach (var r in _dj.GetProperty("rooms").EnumerateArray())
            {
                var id = Str(r, "id");
                var floor = r.GetProperty("floor").GetInt32();
                // The check uses the floor list read just before, so an empty floors list rejects
                // every room.
                if (floor is < 1 || floor > _floorNames.Count)
                    throw new FormatException($"room {id}: floor {floor} is not listed");

                if (r.TryGetProperty("template", out var name))
                {
                    // Either key is refused even if it would match, so the template's SizeX and
                    // SizeZ alone give the box.
                    if (r.TryGetProperty("min", out _) || r.TryGetProperty("max", out _))
                        throw new FormatException($"room {id}: a templated room takes its box from the template");
                    var t = Templates[name.GetString() ?? ""];
                    var at = r.GetProperty("at");
                    var ax = ZoneFile.Mm(at[0]);
                    var ay = ZoneFile.Mm(at[1]);
                    // A room's own "kind" overrides the template's; a null kind becomes "" and
                    // then fails in RoomKind.
                    var kind = r.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : t.Kind;
                    // The box spans SizeX by SizeZ from "at". Because y is flipped, the far file
                    // edge ay + SizeZ gives the lower world y. For example, with origin (0,
                    // 10000), at (1000, 2000) and a 4000 by 3000 template, x runs from 1000 to
                    // 5000 and y from 5000 to 8000.
                    _rooms.Add(new DungeonRoom(ContentId.Hash(id), (byte)floor, RoomKind(kind),
                        Xmm(ax), Ymm(ay + t.SizeZ), Xmm(ax + t.SizeX), Ymm(ay)));
                    // The file offset is kept so template points, slots and sockets can be placed
                    // later, and the room element so Slots can read its "rosters".
                    _placed.Add((t, ax, ay, r));
                }
                else
                {
                    var min = r.GetProperty("min");
                    var max = r.GetProperty("max");
                    // The y flip swaps the y ends: file max y gives the lower world y, and file
                    // min y the upper one.
                    _rooms.Add(new DungeonRoom(ContentId.Hash(id), (byte)floor, RoomKind(Str(r, "kind")),
                        X(min[0]), Y(max[1]), X(max[0]), Y(min[1])));
                    // A null entry keeps _placed index-aligned with _rooms, so _placed[r] always
                    // belongs to room r.
                    _placed.Add(null);
                }
                _roomNames.Add(id);
            }
        }

        private int Room(string name)
        {
            // IndexOf finds the first room with this name; here a miss is a FormatException.
            var i = _roomNames.IndexOf(name);
            if (i < 0) throw new FormatException("no room " + name);
            return i;
        }

        private void Points(string key, DungeonPointKind kind)
        {
            // Each kind's list is optional in the file, and templated points of the kind are still
            // added when it is absent.
            if (_dj.TryGetProperty(key, out var list))
                foreach (var p in list.EnumerateArray())
                {
                    var at = p.GetProperty("p");
                    // Only exits read a "kind"; every other point passes an empty exit kind, which
                    // Point ignores.
                    Point(Str(p, "id"), kind, Room(Str(p, "room")), X(at[0]), Y(at[1]),
                        kind == DungeonPointKind.Exit ? Str(p, "kind") : "");
                }

            for (var r = 0; r < _placed.Count; r++)
            {
                // Authored rooms hold null and are skipped. A templated point is named with the
                // room id, an underscore and the template point id, so the same template placed
                // twice gives distinct names.
                if (_placed[r] is not (var t, var ox, var oy, _)) continue;
                // Template offsets are added to the room's file position before the origin shift,
                // with the template's Z used as file y.
                foreach (var p in t.Points[key])
                    Point(_roomNames[r] + "_" + p.Id, kind, r, Xmm(ox + p.X), Ymm(oy + p.Z), p.ExitKind);
            }
        }

        private void Point(string name, DungeonPointKind kind, int room, int x, int y, string exitKind)
        {
            // The key is the index the point is about to take, which is _points.Count before the
            // Add.
            if (kind == DungeonPointKind.Exit) _exitKinds[_points.Count] = exitKind;
            _points.Add(new DungeonPoint(ContentId.Hash(name), kind, room, x, y));
            _pointNames.Add(name);
        }

        private void Slots()
        {
            if (_dj.TryGetProperty("slots", out var list))
                foreach (var s in list.EnumerateArray())
                {
                    var at = s.GetProperty("p");
                    // A missing roster leaves an empty name, which is stored as roster id 0;
                    // "optional" defaults to false.
                    var roster = s.TryGetProperty("roster", out var r) ? r.GetString() ?? "" : "";
                    Slot(Str(s, "id"), Room(Str(s, "room")), SlotKind(Str(s, "kind")),
                        X(at[0]), Y(at[1]), ZoneFile.Mm(s.GetProperty("radius")), roster, s.TryGetProperty("optional", out var o) && o.GetBoolean());
                }

            for (var r = 0; r < _placed.Count; r++)
            {
                if (_placed[r] is not (var t, var ox, var oy, var json)) continue;
                // The keys are ordinal, so the roster names in a room must match template slot ids
                // exactly.
                var roomRosters = new Dictionary<string, string>(StringComparer.Ordinal);
                if (json.TryGetProperty("rosters", out var rs))
                    foreach (var p in rs.EnumerateObject()) roomRosters[p.Name] = p.Value.GetString() ?? "";
                foreach (var s in t.Slots)
                {
                    // Each roster that gets used is removed, so only rosters for slots the
                    // template lacks are left. With rosters for a and zz and template slots a and
                    // b, a gets its roster, b gets id 0, and zz is left over to fail the check
                    // below.
                    roomRosters.Remove(s.Id, out var map);
                    Slot(_roomNames[r] + "_" + s.Id, r, SlotKind(s.Kind),
                        Xmm(ox + s.X), Ymm(oy + s.Z), s.RadiusMm, map ?? "", s.Optional);
                }
                if (roomRosters.Count > 0)
                    throw new FormatException($"room {_roomNames[r]}: template {t.Id} has no slot {string.Join(", ", roomRosters.Keys)}");
            }
        }

        private void Slot(string name, int room, EncounterSlotKind kind, int x, int y, int radius, string roster, bool optional)
        {
            // An empty roster name is stored as 0 without being hashed.
            _slots.Add(new EncounterSlot(ContentId.Hash(name), room, kind, x, y, radius,
                roster.Length == 0 ? 0 : ContentId.Hash(roster), optional));
            _slotNames.Add(name);
        }

        private void Channels()
        {
            // With no "channels" key, the dungeon has no channels.
            if (!_dj.TryGetProperty("channels", out var list)) return;

            // All ids are gathered first so a branch can name a channel listed later; a channel's
            // index is its place in this list.
            var names = new List<string>();
            foreach (var c in list.EnumerateArray()) names.Add(Str(c, "id"));

            foreach (var c in list.EnumerateArray())
            {
                var id = Str(c, "id");
                var path = new List<int>();
                // Path points are flattened to x, y, x, y in world millimetres.
                foreach (var v in c.GetProperty("path").EnumerateArray())
                {
                    path.Add(X(v[0]));
                    path.Add(Y(v[1]));
                }

                var hatch = -1;
                var closed = -1;
                var open = -1;
                // Branches are read only when a hatch is present; without one, "closed" and "open"
                // are ignored and stay -1, the absent marker used for each optional reference
                // here.
                if (c.TryGetProperty("hatch", out var h))
                {
                    hatch = PointNamed(h.GetString() ?? "", DungeonPointKind.Vent, id);
                    closed = Branch(c, "closed", names, id);
                    open = Branch(c, "open", names, id);
                }
                var lights = -1;
                if (c.TryGetProperty("lights", out var l))
                    lights = PointNamed(l.GetString() ?? "", DungeonPointKind.Lantern, id);

                // An absent "source" means false.
                var src = c.TryGetProperty("source", out var s) && s.GetBoolean();
                _channels.Add(new DungeonChannel(ContentId.Hash(id), path.ToArray(), src, hatch, closed, open, lights));
            }
        }

        private static int Branch(JsonElement c, string key, List<string> names, string channel)
        {
            if (!c.TryGetProperty(key, out var v)) return -1;
            // If two channels share an id, the first one wins.
            var i = names.IndexOf(v.GetString() ?? "");
            if (i < 0) throw new FormatException("channel " + channel + ": no channel " + v.GetString());
            return i;
        }

        /// <summary>
        /// Names are compared in full, so a templated point needs its room prefix, and a point with
        /// the right name but the wrong kind is not found.
        /// </summary>
        private int PointNamed(string name, DungeonPointKind kind, string owner)
        {
            for (var i = 0; i < _points.Count; i++)
                if (_points[i].Kind == kind && _pointNames[i] == name) return i;
            throw new FormatException($"{owner}: no {kind} {name}");
        }

        private void Door(JsonElement d)
        {
            var name = Str(d, "id");
            var rooms = d.GetProperty("rooms");
            // The two rooms are named in an array, and their order matters only for sockets, which
            // pair with rooms by position.
            var a = Room(rooms[0].GetString() ?? "");
            var b = Room(rooms[1].GetString() ?? "");
            // The point is found before Edge may swap a and b, so sockets[0] still belongs to the
            // first listed room.
            var (x, y) = DoorPoint(d, name, a, b);
            // east is true for a door on an x boundary, and the door keeps the reordered a and b.
            var east = Edge(name, ref a, ref b, x, y);

            // switches holds indices whose meaning depends on the rule: slot indices for cleared,
            // point indices for lantern or vent switches, and the opening room's index for oneway.
            var switches = new List<int>();
            var need = 0;
            var key = 0u;
            DoorRule rule;
            var ruleName = Str(d, "rule");
            switch (ruleName)
            {
                case "open":
                    rule = DoorRule.Open;
                    break;
                case "cleared":
                    rule = DoorRule.Cleared;
                    foreach (var s in d.GetProperty("slots").EnumerateArray())
                    {
                        // Slots are matched by full name, so a templated slot needs its room
                        // prefix.
                        var i = _slotNames.IndexOf(s.GetString() ?? "");
                        if (i < 0) throw new FormatException("door " + name + ": no slot " + s.GetString());
                        switches.Add(i);
                    }
                    break;
                case "switches":
                    foreach (var s in d.GetProperty("switches").EnumerateArray())
                        switches.Add(Switch(s.GetString() ?? "", name));

                    // Switches are all lanterns or all vents.
                    var kind = switches.Count > 0 ? _points[switches[0]].Kind : DungeonPointKind.Lantern;
                    // An empty switches list takes the lantern default and becomes a Roots door
                    // with no switches.
                    foreach (var s in switches)
                        if (_points[s].Kind != kind)
                            throw new FormatException("door " + name + ": switches are all lanterns or all vents");

                    rule = kind == DungeonPointKind.Lantern ? DoorRule.Roots : DoorRule.Vents;
                    // need is assigned inside the condition. When it is absent it stays 0, and any
                    // given value below 1 is rejected.
                    if (d.TryGetProperty("need", out var n) && (need = n.GetInt32()) < 1)
                        throw new FormatException("door " + name + ": need at least 1");
                    break;
                case "item":
                    rule = DoorRule.Item;
                    // Only item doors carry a key id; every other rule leaves it at 0.
                    key = ContentId.Hash(Str(d, "key"));
                    break;
                case "carried":
                    rule = DoorRule.Carried;
                    if (Str(d, "carried") != "brand")
                        throw new FormatException("door " + name + ": only a brand can be carried");
                    break;
                case "oneway":
                    rule = DoorRule.OneWay;
                    // An unknown name gives -1, which matches neither room and so fails the check;
                    // after Edge's swap, a and b still hold the same two rooms.
                    var from = _roomNames.IndexOf(Str(d, "from"));
                    if (from != a && from != b)
                        throw new FormatException("door " + name + ": opens from one of its rooms, not " + Str(d, "from"));
                    switches.Add(from);
                    break;
                default:
                    throw new FormatException($"door {name}: unknown rule {ruleName} (open, cleared, switches, item, carried, oneway)");
            }

            // Every property must be either a common key or one its rule uses, so a key from
            // another rule is an error, and an open door accepts only the common keys.
            foreach (var p in d.EnumerateObject())
            {
                var common = p.Name is "id" or "rooms" or "p" or "sockets" or "width" or "rule" or "note";
                if (!common && !RuleKey(rule, p.Name))
                    throw new FormatException($"door {name}: {p.Name} does not belong to rule {ruleName}");
            }

            // The width is halved with integer division, so an odd width such as 1501 gives 750.
            _doors.Add(new DungeonDoor(ContentId.Hash(name), a, b, x, y, east,
                ZoneFile.Mm(d.GetProperty("width")) / 2, rule, switches.ToArray(), need, key));
            _doorNames.Add(name);
        }

        /// True when the rooms share an edge at x, false when they share one at y; a and b are ordered so a's box ends where b's begins.
        private bool Edge(string name, ref int a, ref int b, int x, int y)
        {
            var ra = _rooms[a];
            var rb = _rooms[b];
            // Only the boundary coordinate is compared, with x boundaries tested first, so a point
            // lying on both an x and a y boundary counts as an x edge. For example, with a
            // spanning x 0 to 4000, b spanning 4000 to 8000 and the door at x 4000, the result is
            // true with no swap.
            if (ra.MaxX == x && rb.MinX == x) return true;
            if (rb.MaxX == x && ra.MinX == x) { (a, b) = (b, a); return true; }
            if (ra.MaxY == y && rb.MinY == y) return false;
            if (rb.MaxY == y && ra.MinY == y) { (a, b) = (b, a); return false; }
            throw new FormatException("door " + name + " is not on an edge its rooms share");
        }

        /// The keys a door may carry beyond the common ones, by rule.
        private static bool RuleKey(DoorRule rule, string key) => rule switch
        {
            DoorRule.Cleared => key == "slots",
            DoorRule.Roots or DoorRule.Vents => key is "switches" or "need",
            DoorRule.Item => key == "key",
            DoorRule.Carried => key == "carried",
            DoorRule.OneWay => key == "from",
            _ => false,
        };

        /// <summary>
        /// Only lanterns and vents are considered, so a point of another kind with the same name is
        /// passed over; the first match wins.
        /// </summary>
        private int Switch(string name, string door)
        {
            for (var i = 0; i < _points.Count; i++)
            {
                var kind = _points[i].Kind;
                if (kind is not (DungeonPointKind.Lantern or DungeonPointKind.Vent)) continue;
                if (_pointNames[i] == name) return i;
            }
            throw new FormatException("door " + door + ": no lantern or vent " + name);
        }

        /// The door's point, given either directly or as two sockets, one per room, that must meet.
        private (int, int) DoorPoint(JsonElement d, string name, int a, int b)
        {
            // When both "p" and "sockets" are given, "p" wins.
            if (d.TryGetProperty("p", out var p)) return (X(p[0]), Y(p[1]));

            var sockets = d.GetProperty("sockets");
            var (ax, ay) = Socket(a, sockets[0].GetString() ?? "", name);
            var (bx, by) = Socket(b, sockets[1].GetString() ?? "", name);
            // Both sockets go through the same origin shift, so they must coincide exactly in file
            // millimetres too; no tolerance is allowed.
            if (ax != bx || ay != by)
                throw new FormatException($"door {name}: sockets {sockets[0]} and {sockets[1]} do not meet");
            return (ax, ay);
        }

        private (int, int) Socket(int room, string socket, string door)
        {
            // An authored box has nothing in _placed and so has no sockets to offer.
            if (_placed[room] is not (var t, var ox, var oy, _))
                throw new FormatException($"door {door}: room {_roomNames[room]} has no template, so no sockets");
            if (!t.Sockets.TryGetValue(socket, out var s))
                throw new FormatException($"door {door}: template {t.Id} has no socket {socket}");
            // Like template points, socket offsets are relative to the room's "at", with Item1
            // along x and Item2 along file y before the flip.
            return (Xmm(ox + s.Item1), Ymm(oy + s.Item2));
        }
    }
}
