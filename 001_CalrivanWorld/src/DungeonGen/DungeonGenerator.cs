namespace Calrivan.World.DungeonGen;

using Calrivan.World.Ports;

/// The deterministic dungeon builder: the same recipe, templates, seed and attempt give the same rooms, doors, locks
/// and names on every machine.
public sealed class DungeonGenerator
{
    // One way a child room could join its parent: the two sockets, and for a hall its length and sideways shift.
    private readonly record struct Join(int ParentSocket, int ChildSocket, int LengthMm, int ShiftMm);

    private const int NoTemplate = -1;
    private const int NoRoom = -1;
    /// <summary>
    /// Clearance every new room keeps from existing boxes, except its parent on a flush join.
    /// </summary>
    private const int RoomGapMm = 2000;
    private const int StraightPermille = 500;
    // A floor that fails is undone and built again, this many times, before giving up.
    private const int TriesPerFloor = 16;
    // At most this many joins are tried for one room before it gives up.
    private const int TriesPerRoom = 24;
    // For each socket pair the generator samples this many corridor lengths instead of walking every metre in the
    // range.
    private const int LengthsPerSocket = 2;
    private const int MinShiftM = 4;
    private const int MaxShiftM = 10;
    // At most this many socket pairs are routed for one loop or shortcut.
    private const int TriesPerLoop = 12;
    public const int Version = 1;
    /// <summary>
    /// Millimetres per metre; lengths and offsets are drawn in whole metres and scaled by this.
    /// </summary>
    private const int Mm = 1000;
    private const int HallGapMm = 1000;

    private readonly GenRecipe _recipe;
    private readonly IReadOnlyList<GenTemplate> _templates;
    private readonly GenRng _rng;
    private readonly HallRouter _router;
    private readonly List<GenRoom> _rooms = new();
    private readonly List<GenRect> _boxes = new();
    // Per room: the template it came from, or NoTemplate for a room with none.
    private readonly List<int> _templateOf = new();
    private readonly List<bool[]> _socketUsed = new();
    private readonly List<GenDoor> _doors = new();
    private GenBeat _lastBeat;
    private string _failure = "";

    private DungeonGenerator(GenRecipe recipe, IReadOnlyList<GenTemplate> templates, ulong seed, int attempt)
    {
        _recipe = recipe;
        _templates = templates;
        _rng = new GenRng(seed, attempt);
        _router = new HallRouter(recipe.Hall.WidthMm, Mm);
    }

    /// <summary>Builds one layout, or null with <paramref name="failure"/> naming what did not fit. The same
    /// recipe, templates, roster, seed and attempt give the same layout; raise <paramref name="attempt"/> to try
    /// the same seed again with a different path.</summary>
    public static GenLayout? Try(GenRecipe recipe, IReadOnlyList<GenTemplate> templates, ulong seed, int attempt,
        out string failure)
    {
        // Each call builds a fresh generator, so nothing carries between calls.
        DungeonGenerator self = new(recipe, templates, seed, attempt);
        // The retries are deterministic: the same seed under the same attempt walks the same rooms.
        bool built = self.Floors();
        failure = self._failure;
        return built ? new GenLayout(recipe, seed, attempt, self._rooms, self._doors) : null;
    }

    // Records why the build failed and returns false.
    private bool Fail(string why)
    {
        _failure = why;
        return false;
    }

    // Builds the floors in order; a floor that fails is undone and tried again, up to TriesPerFloor times.
    private bool Floors()
    {
        int stair = NoRoom;
        for (int f = 0; f < _recipe.Floors.Length; f++)
        {
            int rooms = _rooms.Count, doors = _doors.Count;
            // The stair room's sockets are copied rather than kept by reference. The first room of
            // this floor marks them used, and a failed try must hand them back unchanged. They are
            // null on the first floor, which has no stair room yet.
            bool[]? stairSockets = stair == NoRoom ? null : (bool[])_socketUsed[stair].Clone();
            GenBeat? stairBeat = _lastBeat;
            // Taken once before the tries, so every failed try restores the stair room's sockets and the last beat.
            bool good = false;
            for (int t = 0; t < TriesPerFloor && !good; t++)
            {
                // A copy, so a failed try leaves stair pointing at the previous floor's last room
                // for the next try.
                int at = stair;
                good = Floor(f, ref at);
                if (good) stair = at; else Undo(rooms, doors, stair, stairSockets, stairBeat);
            }
            if (!good) return false;
        }
        return true;
    }

    private bool Floor(int f, ref int last)
    {
        GenFloorRecipe floor = _recipe.Floors[f];
        byte number = (byte)(f + 1);
        List<int> main = new();
        List<int> segment = new();
        if (!MainPath(floor, number, ref last, main, segment)) return false;
        if (!Loops(floor, main, segment)) return Fail($"floor {number}: loops");
        if (!Sides(floor, number, main)) return false;
        if (!Locks(floor, number)) return false;
        if (floor.Shortcut && !Shortcut(main, segment)) return Fail($"floor {number}: shortcut");
        return Score(floor, number);
    }

    private bool Score(GenFloorRecipe floor, byte number)
    {
        FloorScore score = DungeonScore.Floor(Plan(), number);
        GenScoreRules rules = _recipe.Score;
        // A floor that builds is still rejected when its score falls outside the recipe's rules.
        if (score.StraightPermille > rules.MaxStraightPermille) return Fail($"floor {number}: too straight");
        if (score.Loops < rules.MinLoops) return Fail($"floor {number}: too few loops");
        // Fail returns false, so this line yields true only when the dead-end rule holds.
        return score.DeadEndPermille <= rules.MaxDeadEndPermille || Fail($"floor {number}: too many dead ends");
    }

    private ScorePlan Plan()
    {
        DungeonRoom[] rooms = new DungeonRoom[_rooms.Count];
        for (int i = 0; i < rooms.Length; i++)
        {
            GenRect box = _boxes[i];
            // Z is negated for scoring, so min and max swap to keep min below max. A box spanning
            // 2000 to 5000 scores as -5000 to -2000.
            rooms[i] = new DungeonRoom(0, _rooms[i].Floor, _rooms[i].Kind, box.MinX, -box.MaxZ, box.MaxX,
                -box.MinZ);
        }
        DungeonDoor[] doors = new DungeonDoor[_doors.Count];
        for (int i = 0; i < doors.Length; i++)
        {
            GenDoor d = _doors[i];
            // Only one-way doors keep their rule for scoring; every other gate is scored as Open.
            DoorRule rule = d.Rule == GenGate.OneWay ? DoorRule.OneWay : DoorRule.Open;
            // The scorer takes half the door width.
            doors[i] = new DungeonDoor(0, d.A, d.B, d.X, -d.Z, false, d.WidthMm / 2, rule,
                Array.Empty<int>(), 0, 0);
        }
        return new ScorePlan(rooms, doors);
    }

    // Puts back what a failed floor left: its rooms and doors go, and the stair room gets its sockets back.
    private void Undo(int rooms, int doors, int stair, bool[]? stairSockets, GenBeat? stairBeat)
    {
        int built = _rooms.Count - rooms;
        // The four per-room lists are parallel and indexed by room, so they must always shrink
        // together.
        _rooms.RemoveRange(rooms, built);
        _boxes.RemoveRange(rooms, built);
        _templateOf.RemoveRange(rooms, built);
        _socketUsed.RemoveRange(rooms, built);
        _doors.RemoveRange(doors, _doors.Count - doors);
        // Cloned again so the saved copy stays untouched if this floor fails more than once.
        if (stairSockets != null) _socketUsed[stair] = (bool[])stairSockets.Clone();
        _lastBeat = stairBeat!;
    }

    private bool MainPath(GenFloorRecipe floor, byte number, ref int last, List<int> main, List<int> segment)
    {
        int run = 0;
        foreach (GenBeat beat in floor.Path)
        {
            // PickTemplate throws instead of calling Fail, so this case leaves Try as an exception
            // with no failure text.
            int t = PickTemplate(beat);
            // The roster is drawn after the template. Reordering these draws changes every layout
            // for a seed.
            GenRosterSet? rosters = beat.Rosters.Length == 0
                ? null
                : beat.Rosters[_rng.Below(beat.Rosters.Length)];
            string name = RoomName(number, beat.Name);
            int room;
            if (last == NoRoom)
            {
                room = PlaceFirst(t, name, number, rosters);
            }
            else
            {
                // Only the first beat of a floor after the first reaches here with an empty main
                // path. It joins the previous floor's last room flush, and the same flag widens
                // the opening in TryJoin.
                bool direct = main.Count == 0;
                (GenGate Gate, string[] Links, int Need) exit = ExitDoor(last, _lastBeat);
                room = Attach(last, t, name, number, rosters, exit, direct);
            }
            if (room == NoRoom) return Fail($"floor {number}: no place for {beat.Name}");
            main.Add(room);
            segment.Add(run);
            // A locked or gated room starts a new segment: everything beyond it sits behind a gate.
            if (beat.Lock != null || Gate(beat, _templates[t]) != GenGate.Open) run++;
            last = room;
            _lastBeat = beat;
        }
        return true;
    }

    // A template for a beat: one tagged for it, or with the beat's kind for a beat that lists none.
    private int PickTemplate(GenBeat beat)
    {
        List<int> ok = new();
        for (int t = 0; t < _templates.Count; t++)
        {
            GenTemplate template = _templates[t];
            bool tagged = Array.IndexOf(beat.Templates, template.Id) >= 0;
            // When a beat names templates, a tagged template is taken whatever its kind.
            if (beat.Templates.Length == 0 ? template.Kind == beat.Kind : tagged) ok.Add(t);
        }
        // A recipe with no template for a beat is a recipe that cannot be built, and building without one would
        // quietly drop a whole section of the floor rather than fail it.
        if (ok.Count == 0) throw new ArgumentException($"beat {beat.Name}: no template fits");
        return ok[_rng.Below(ok.Count)];
    }

    /// <summary>What a door leading <em>into</em> a beat is sealed by - the beat's own gate, or the default for its
    /// kind.</summary>
    public static GenGate Gate(GenBeat beat, GenTemplate t)
    {
        // A beat left at the default gate falls back to the gate for its kind.
        GenGate gate = beat.Gate != default
            ? beat.Gate
            : beat.Kind == DungeonRoomKind.Puzzle ? GenGate.Switches : beat.Kind == DungeonRoomKind.Boss ? GenGate.Cleared : GenGate.Open;
        // A gate naming switches on a room that carries none would be a door that could never open.
        if (gate == GenGate.Switches && t.Switches.Length == 0) return GenGate.Open;
        if (gate == GenGate.Cleared && t.RequiredSlots.Length == 0) return GenGate.Open;
        return gate;
    }

    // The door out of a room: open for a room with no template, locked for a locked beat, and otherwise shut by the
    // switches or slots the room names - with the count that clears it.
    private (GenGate Gate, string[] Links, int Need) ExitDoor(int room, GenBeat beat)
    {
        if (_templateOf[room] == NoTemplate) return (GenGate.Open, Array.Empty<string>(), 0);
        // A locked beat's door carries the beat's Need and no links.
        if (beat.Lock != null) return (GenGate.Lock, Array.Empty<string>(), beat.Need);
        GenTemplate t = _templates[_templateOf[room]];
        GenGate gate = Gate(beat, t);
        string[] local = gate == GenGate.Switches ? t.Switches : gate == GenGate.Cleared ? t.RequiredSlots : Array.Empty<string>();
        string[] names = new string[local.Length];
        // Links are prefixed with the room name so two rooms with a switch of the same name never
        // share it.
        for (int i = 0; i < local.Length; i++) names[i] = _rooms[room].Name + "_" + local[i];
        // Need applies to switches only; a cleared gate takes 0.
        return (gate, names, gate == GenGate.Switches ? beat.Need : 0);
    }

    private int PlaceFirst(int t, string name, byte floor, GenRosterSet? rosters)
    {
        GenTemplate template = _templates[t];
        // Centred on z = 0, rounded to whole metres.
        int z0 = -(template.SizeZMm / 2 / Mm) * Mm;
        GenRoom room = new(name, floor, template.Kind, template.Id, new GenRect(0, z0, template.SizeXMm,
            z0 + template.SizeZMm), rosters);
        return AddRoom(room, t);
    }

    private int AddRoom(GenRoom room, int template)
    {
        _rooms.Add(room);
        _boxes.Add(room.Box);
        _templateOf.Add(template);
        // A room with no template gets no sockets, so Joins and Connect never attach anything to
        // it.
        _socketUsed.Add(new bool[template == NoTemplate ? 0 : _templates[template].Sockets.Length]);
        return _rooms.Count - 1;
    }

    // The path beat locked by the named side beat, or null.
    private static string? LockedBy(GenFloorRecipe floor, string side)
    {
        foreach (GenBeat beat in floor.Path) if (beat.Lock == side) return beat.Name;
        return null;
    }

    private bool Locks(GenFloorRecipe floor, byte number)
    {
        foreach (GenBeat beat in floor.Path)
        {
            if (beat.Lock == null) continue;
            int opener = RoomNamed(RoomName(number, beat.Name));
            int key = RoomNamed(RoomName(number, beat.Lock));
            // RoomNamed returns NoRoom, -1, when the key room was never placed.
            if (key < 0 || _templateOf[key] == NoTemplate) return Fail($"floor {number}: no key room {beat.Lock}");
            GenTemplate t = _templates[_templateOf[key]];
            // A key room opens the lock with its switches, or with its slots when it has none.
            string[] by = t.Switches.Length > 0 ? t.Switches : t.RequiredSlots;
            if (by.Length == 0) return Fail($"floor {number}: key room {beat.Lock} has no switches or slots");
            GenGate gate = t.Switches.Length > 0 ? GenGate.Switches : GenGate.Cleared;
            string[] names = new string[by.Length];
            for (int i = 0; i < by.Length; i++) names[i] = _rooms[key].Name + "_" + by[i];
            // Locked doors out of the locked beat's room that name no links yet take the key room's switches or slots.
            for (int d = 0; d < _doors.Count; d++)
                if (_doors[d].A == opener && _doors[d].Rule == GenGate.Lock && _doors[d].Links.Length == 0)
                    _doors[d] = _doors[d] with { Rule = gate, Links = names, Need = gate == GenGate.Switches ? _doors[d].Need : 0 };
        }
        return true;
    }

    private string RoomName(byte floor, string beat) => $"{_recipe.Prefix}{floor}_{beat}";

    private int RoomNamed(string name)
    {
        for (int i = 0; i < _rooms.Count; i++) if (_rooms[i].Name == name) return i;
        return NoRoom;
    }

    // A one-way hall from a room in the last gate segment back to a room in the first.
    private bool Shortcut(List<int> main, List<int> segment)
    {
        int boss = segment[segment.Count - 1];
        // With no gate on the floor, the last segment is the first, so there is nothing to cut
        // back to.
        if (boss == 0) return true;
        // A stair room is never where the shortcut starts.
        List<(int Boss, int First)> pairs = new();
        for (int i = 0; i < main.Count; i++)
            for (int j = 0; j < main.Count; j++)
                if (segment[i] == boss && segment[j] == 0 && _rooms[main[i]].Kind != DungeonRoomKind.Stair)
                    pairs.Add((main[i], main[j]));
        _rng.Shuffle(pairs);
        foreach ((int b, int f) in pairs)
        {
            int door = Connect(b, f, _rooms[b].Name + "_shortcut");
            if (door < 0) continue;
            GenDoor d = _doors[door];
            // Connect returns the hall's last door, the one entering the first-segment room. Its
            // link names the room on its A side.
            _doors[door] = d with { Rule = GenGate.OneWay, Links = new[] { _rooms[d.A].Name } };
            return true;
        }
        return false;
    }

    private int Attach(int parent, int t, string name, byte floor, GenRosterSet? rosters, (GenGate Gate, string[] Links, int Need) exit, bool direct)
    {
        List<Join> sockets = Joins(parent, _templates[t], direct);
        // Extra joins past TriesPerRoom are never tried, even when more were generated.
        for (int s = 0; s < sockets.Count && s < TriesPerRoom; s++)
        {
            int place = TryJoin(parent, t, name, floor, rosters, exit, sockets[s], direct);
            if (place != NoRoom) return place;
        }
        return NoRoom;
    }

    /// <summary>Everywhere a child could join the world: a direct butt join and sampled corridors for every free
    /// parent/child socket pair, all shuffled together so a floor's joins stay seed-stable.</summary>
    private List<Join> Joins(int parent, GenTemplate child, bool direct)
    {
        GenHallRules h = _recipe.Hall;
        List<Join> outs = new();
        if (_templateOf[parent] == NoTemplate) return outs;
        GenSocket[] sockets = _templates[_templateOf[parent]].Sockets;
        for (int p = 0; p < sockets.Length; p++)
        {
            if (_socketUsed[parent][p]) continue;
            for (int c = 0; c < child.Sockets.Length; c++)
            {
                if (child.Sockets[c].Side != GenSides.Opposite(sockets[p].Side)) continue;
                // When direct is set, the short-circuit skips the Chance draw. A direct join takes
                // every matching socket pair flush and samples no corridors.
                if (direct || _rng.Chance(h.DirectPermille)) outs.Add(new Join(p, c, 0, 0));
                if (direct) continue;
                for (int pass = 0; pass < LengthsPerSocket; pass++)
                {
                    // Lengths are whole metres. MinMm 6500 becomes 6 before the draw.
                    int length = _rng.Range(h.MinMm / Mm, h.MaxMm / Mm) * Mm;
                    // About StraightPermille in 1000 halls run straight. The rest shift 4 to 10 m
                    // to either side.
                    int shift = _rng.Chance(StraightPermille)
                        ? 0
                        : (_rng.Coin() ? 1 : -1) * _rng.Range(MinShiftM, MaxShiftM) * Mm;
                    outs.Add(new Join(p, c, length, shift));
                }
            }
        }
        // The shuffle fixes the try order from the seed. Adding or moving any RNG draw above
        // changes it.
        _rng.Shuffle(outs);
        return outs;
    }

    // One place the child could sit off the parent. A direct join is one room dropped flush against its parent.
    // Anything longer carries a hall along, and only places the room when the hall can be routed to it.
    private int TryJoin(int parent, int t, string name, byte floor, GenRosterSet? rosters,
        (GenGate Gate, string[] Links, int Need) exit, Join j, bool stairDrop)
    {
        GenTemplate template = _templates[t];
        GenSocket parentSocket = _templates[_templateOf[parent]].Sockets[j.ParentSocket];
        GenSocket childSocket = template.Sockets[j.ChildSocket];
        GenRect pb = _boxes[parent];
        int px = pb.MinX + parentSocket.X, pz = pb.MinZ + parentSocket.Z;
        // A socket facing along z has Dx 0, so its sideways shift goes on x, and otherwise on z.
        bool horizontal = GenSides.Dx(parentSocket.Side) == 0;
        // A direct join is flush: the child's own socket lands where the parent's does. Anything longer goes out
        // LengthMm beyond the parent and over by ShiftMm.
        int sx = px + GenSides.Dx(parentSocket.Side) * j.LengthMm +
                      (horizontal ? j.ShiftMm : 0);
        int sz = pz + GenSides.Dz(parentSocket.Side) * j.LengthMm +
                      (horizontal ? 0 : j.ShiftMm);
        // The child box is set so its socket lands on (sx, sz). With sx 10000 and socket X 3000,
        // MinX is 7000.
        GenRect box = new(sx - childSocket.X, sz - childSocket.Z,
            sx - childSocket.X + template.SizeXMm, sz - childSocket.Z + template.SizeZMm);
        for (int r = 0; r < _boxes.Count; r++)
            if (box.Near(_boxes[r], j.LengthMm == 0 && r == parent ? 0 : RoomGapMm)) return NoRoom;
        // A direct join needs no route.
        GenHall route = null!;
        if (j.LengthMm != 0)
        {
            // The router sees a copy with the candidate box added last, so a failed route leaves
            // _boxes untouched.
            List<GenRect> world = new(_boxes) { box };
            route = _router.Route(world, parent, px, pz, parentSocket.Side,
                world.Count - 1, sx, sz, childSocket.Side);
            if (route == null) return NoRoom;
        }
        int room = AddRoom(new GenRoom(name, floor, template.Kind, template.Id, box, rosters), t);
        // Sockets are marked only once the room is placed, so failed joins leave both sides free.
        _socketUsed[parent][j.ParentSocket] = true;
        _socketUsed[room][j.ChildSocket] = true;
        // The first room of a floor joins the stair room through an opening as wide as a hall.
        int width = stairDrop ? _recipe.Hall.WidthMm : _recipe.Hall.DoorWidthMm;
        // A direct join has no route - the doorway sits on the parent's socket - and otherwise the hall carries the
        // exit gate on its first door.
        if (route == null) AddDoor(parent, room, px, pz, width, exit);
        else AddHall(parent, room, route, floor, name + "_way", exit);
        return room;
    }

    // A routed hall becomes one corridor room per run, with a door at each end of every run.
    private void AddHall(int from, int to, GenHall hall, byte floor, string stem,
        (GenGate Gate, string[] Links, int Need) exit)
    {
        int at = from;
        // n runs need n + 1 doors, so i runs to Runs.Length inclusive. Doors holds flat x, z
        // pairs: 2 runs give 3 doors from 6 numbers.
        for (int i = 0; i <= hall.Runs.Length; i++)
        {
            int next = to;
            if (i < hall.Runs.Length)
            {
                // A single run keeps the bare stem; longer halls number their runs from 1.
                string joint = hall.Runs.Length == 1 ? stem : $"{stem}_{i + 1}";
                next = AddRoom(new GenRoom(joint, floor, DungeonRoomKind.Hall, null, hall.Runs[i], null), NoTemplate);
            }
            // A corridor room has no switches or slots to gate a door with, so only the first door out of the
            // parent carries the exit gate; every other door is Open.
            (GenGate Gate, string[] Links, int Need) gate = i == 0 ? exit : (GenGate.Open, Array.Empty<string>(), 0);
            AddDoor(at, next, hall.Doors[2 * i], hall.Doors[2 * i + 1], _recipe.Hall.DoorWidthMm, gate);
            at = next;
        }
    }

    private void AddDoor(int a, int b, int x, int z, int widthMm, (GenGate Gate, string[] Links, int Need) rule) =>
        _doors.Add(new GenDoor(_rooms[a].Name + "_" + _rooms[b].Name, a, b, x, z, widthMm, rule.Gate,
            rule.Links, rule.Need));

    // Loops join two main-path rooms of one gate segment that are not neighbours, tried in shuffled order.
    private bool Loops(GenFloorRecipe floor, List<int> main, List<int> segment)
    {
        if (floor.Loops == 0) return true;
        List<(int A, int B)> pairs = new();
        for (int i = 0; i < main.Count; i++)
            for (int j = i + 2; j < main.Count; j++)
                if (segment[i] == segment[j]) pairs.Add((main[i], main[j]));
        _rng.Shuffle(pairs);
        int made = 0;
        foreach ((int a, int b) in pairs)
        {
            if (made == floor.Loops) break;
            // The index counts only loops made, so names run loop1, loop2 without gaps.
            if (Loop(a, b, made)) made++;
        }
        return made == floor.Loops;
    }

    /// <summary>
    /// Connect returns a door index, or NoRoom (-1) when no hall fits.
    /// </summary>
    private bool Loop(int a, int b, int index) => Connect(a, b, $"{_rooms[a].Name}_loop{index + 1}") != NoRoom;

    /// <summary>A corridor between two rooms already placed, closing a loop or making a shortcut.</summary>
    private int Connect(int a, int b, string stem)
    {
        if (_templateOf[a] == NoTemplate || _templateOf[b] == NoTemplate) return NoRoom;
        GenSocket[] from = _templates[_templateOf[a]].Sockets;
        GenSocket[] to = _templates[_templateOf[b]].Sockets;
        List<(int A, int B)> pairs = new();
        for (int i = 0; i < from.Length; i++)
            for (int j = 0; j < to.Length; j++)
                if (!_socketUsed[a][i] && !_socketUsed[b][j]) pairs.Add((i, j));
        _rng.Shuffle(pairs);
        // Only halls within the recipe's loop length are kept.
        GenHallRules h = _recipe.Hall;
        int made = 0;
        // made counts pairs tried, not halls made, so at most TriesPerLoop routes are attempted.
        while (made < pairs.Count && made < TriesPerLoop)
        {
            (int si, int ri) = pairs[made];
            int fx = _boxes[a].MinX + from[si].X, fz = _boxes[a].MinZ + from[si].Z;
            int tx = _boxes[b].MinX + to[ri].X, tz = _boxes[b].MinZ + to[ri].Z;
            GenHall route = _router.Route(_boxes, a, fx, fz, from[si].Side, b, tx, tz, to[ri].Side);
            // A route outside the loop length range uses up one try and leaves both sockets free.
            if (route == null || route.LengthMm < h.LoopMinMm || route.LengthMm > h.LoopMaxMm) { made++; continue; }
            _socketUsed[a][si] = true;
            _socketUsed[b][ri] = true;
            AddHall(a, b, route, _rooms[a].Floor, stem, (GenGate.Open, Array.Empty<string>(), 0));
            // This is the index of the hall's last door, the one entering b.
            return _doors.Count - 1;
        }
        return NoRoom;
    }

    /// <summary>Side rooms: dead ends off a main-path room, never part of the spine. The ordinary join machinery
    /// places them.</summary>
    private bool Sides(GenFloorRecipe floor, byte number, List<int> main)
    {
        foreach (GenBeat beat in floor.Sides)
        {
            int t = PickTemplate(beat);
            GenRosterSet? rosters = beat.Rosters.Length == 0
                ? null
                : beat.Rosters[_rng.Below(beat.Rosters.Length)];
            // A side room that names no place of its own but opens a lock hangs off the room that lock seals.
            List<int> candidates = new();
            // An explicit At wins over the room the side beat unlocks.
            string? at = beat.At ?? LockedBy(floor, beat.Name);
            foreach (int room in main)
                if (_rooms[room].Kind != DungeonRoomKind.Stair && (at == null || _rooms[room].Name == RoomName(number, at)))
                    candidates.Add(room);
            _rng.Shuffle(candidates);
            int placed = NoRoom;
            for (int i = 0; i < candidates.Count && placed == NoRoom; i++)
                placed = Attach(candidates[i], t, RoomName(number, beat.Name), number, rosters,
                    (GenGate.Open, Array.Empty<string>(), 0), direct: false);
            if (placed == NoRoom) return Fail($"floor {number}: no place for side room {beat.Name}");
        }
        return true;
    }
}
