using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public readonly record struct DungeonRoom(
    uint Id, byte Floor, DungeonRoomKind Kind, int MinX, int MinY, int MaxX, int MaxY)
{
    /// <summary>
    /// Bounds are inclusive on all four sides, so a point on a shared edge is in both rooms.
    /// </summary>
    public bool Contains(int x, int y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;
    /// <summary>
    /// This rounds toward MinX on both sides of zero. 0..5 gives 2 and -5..0 gives -3, where (MinX
    /// + MaxX) / 2 would give -2.
    /// </summary>
    public int CentreX => MinX + (MaxX - MinX) / 2;
    public int CentreY => MinY + (MaxY - MinY) / 2;
}

/// <summary>
/// A generated dungeon: rooms, doorways and their rules, points, encounter slots and
/// fire channels. Units are millimetres.
/// <para>
/// Walls are derived rather than stored: each room edge, split by the doorways on it.
/// A doorway has to fit on the edge its two rooms share, and <see cref="Validate"/>
/// refuses one that does not.
/// </para>
/// </summary>
public sealed class DungeonData
{
    public const int MaxChannels = 64;
    public const int SaveVersion = 2;
    public const int RunExitInsetMm = 1500;
    /// <summary>
    /// Bit 7 of a door's rule byte in a save. ValidateDoorRule refuses rule values above 7, so the
    /// rule never uses this bit.
    /// </summary>
    const int NeedFlag = 128;

    public uint Id { get; }
    public int WallHalfMm { get; }
    public ReadOnlySpan<DungeonRoom> Rooms => _rooms;
    public ReadOnlySpan<DungeonDoor> Doors => _doors;
    public ReadOnlySpan<DungeonPoint> Points => _points;
    public ReadOnlySpan<EncounterSlot> Slots => _slots;
    public ReadOnlySpan<DungeonChannel> Channels => _channels;
    public bool IsEmpty => _rooms.Length == 0;

    public DungeonData(uint id, int wallHalfMm,
        ReadOnlySpan<DungeonRoom> rooms, ReadOnlySpan<DungeonDoor> doors,
        ReadOnlySpan<DungeonPoint> points, ReadOnlySpan<EncounterSlot> slots,
        ReadOnlySpan<DungeonChannel> channels = default)
    {
        Id = id;
        WallHalfMm = wallHalfMm;
        _rooms = rooms.ToArray();
        _doors = doors.ToArray();
        // A need of every link says no more than a need of zero: hold it as zero, so
        // one door has one form.
        for (int i = 0; i < _doors.Length; i++)
            if (_doors[i].Need != 0 && _doors[i].Need == _doors[i].Links.Length)
            {
                // This runs before Validate. A non-switch door whose need equals its link count is
                // cleared here rather than refused.
                _doors[i] = _doors[i] with { Need = 0 };
            }
        _points = points.ToArray();
        _slots = slots.ToArray();
        _channels = channels.ToArray();
        // Validation runs on the copies last. Every instance, including those from Read and
        // Through, therefore keeps the rules checked below.
        Validate();
    }

    /// <summary>
    /// The room a point is in, or -1 if none is: a doorway's centre sits on its own
    /// edge, so it is in both sides, and this answers the first.
    /// </summary>
    public int RoomOf(int x, int y)
    {
        for (int i = 0; i < _rooms.Length; i++)
            if (_rooms[i].Contains(x, y)) return i;
        return -1;
    }

    public int RoomIndex(uint id)
    {
        for (int i = 0; i < _rooms.Length; i++) if (_rooms[i].Id == id) return i;
        return -1;
    }

    public int DoorIndex(uint id)
    {
        for (int i = 0; i < _doors.Length; i++) if (_doors[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Point ids are unique only within a kind, so a lookup needs both.
    /// </summary>
    public int PointIndex(DungeonPointKind kind, uint id)
    {
        for (int i = 0; i < _points.Length; i++)
            if (_points[i].Kind == kind && _points[i].Id == id) return i;
        return -1;
    }

    public int SlotIndex(uint id)
    {
        for (int i = 0; i < _slots.Length; i++) if (_slots[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Every wall, as fixed colliders, in a fixed order: room by room, west, east,
    /// south, north, and within an edge from the low end up. The order never changes,
    /// so the list is the same each time.
    /// </summary>
    public ZoneCollider[] Walls()
    {
        var walls = new List<ZoneCollider>();
        // The 32 ints hold 16 windows at two ints each. The check below throws once they are full.
        Span<int> cuts = stackalloc int[32];
        for (int r = 0; r < _rooms.Length; r++)
        {
            var room = _rooms[r];
            Edge(walls, r, vertical: true, line: room.MinX, from: room.MinY, to: room.MaxY, cuts);
            Edge(walls, r, vertical: true, line: room.MaxX, from: room.MinY, to: room.MaxY, cuts);
            Edge(walls, r, vertical: false, line: room.MinY, from: room.MinX, to: room.MaxX, cuts);
            Edge(walls, r, vertical: false, line: room.MaxY, from: room.MinX, to: room.MaxX, cuts);
        }
        return walls.ToArray();
    }

    void Edge(List<ZoneCollider> walls, int room, bool vertical, int line, int from, int to, Span<int> cuts)
    {
        // The doorways lying on this edge, as cut windows sorted along it by insertion.
        int n = 0;
        foreach (var d in _doors)
        {
            // A door cuts the edges of both its rooms, so each room's copy of the shared wall gets
            // the gap.
            if ((d.A != room && d.B != room) || d.Vertical != vertical) continue;
            int coord = vertical ? d.X : d.Y;
            if (coord != line) continue;
            int c = vertical ? d.Y : d.X;
            if (n == cuts.Length) throw new ArgumentException("more than 16 doorways on one edge");
            int i = n;
            // Insertion sort by window start. Windows on one line never overlap (DoorsOverlap), so
            // sorting by start also orders the ends.
            while (i > 0 && cuts[i - 2] > c - d.HalfWidth)
            {
                cuts[i] = cuts[i - 2];
                cuts[i + 1] = cuts[i - 1];
                i -= 2;
            }
            cuts[i] = c - d.HalfWidth;
            cuts[i + 1] = c + d.HalfWidth;
            n += 2;
        }
        // Wall between consecutive cuts, with the ends of the run as the outer ones.
        int start = from;
        for (int i = 0; i <= n; i += 2)
        {
            int end = i < n ? cuts[i] : to;
            // This skips zero-length pieces where two windows touch or a window reaches a corner.
            // OnSharedEdge keeps every window within from..to, so no piece runs backwards.
            if (end > start)
                walls.Add(vertical
                    ? ZoneCollider.Segment(line, start, line, end, WallHalfMm)
                    : ZoneCollider.Segment(start, line, end, line, WallHalfMm));
            if (i < n) start = cuts[i + 1];
        }
    }

    public uint Hash()
    {
        var w = new SimWriter(256);
        Write(w);
        // This is 32-bit FNV-1a: its offset basis, then xor and multiply by its prime for each
        // byte.
        uint h = 2166136261u;
        foreach (var b in w.ToArray()) { h ^= b; h *= 16777619u; }
        return h;
    }

    /// <summary>
    /// Hash runs over exactly these bytes, so any change to the layout changes every hash. Read has
    /// to mirror this order field for field.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteUInt32(Id);
        w.WriteInt32(WallHalfMm);
        w.WriteInt32(_rooms.Length);
        foreach (var r in _rooms)
        {
            w.WriteUInt32(r.Id); w.WriteByte(r.Floor); w.WriteByte((byte)r.Kind);
            w.WriteInt32(r.MinX); w.WriteInt32(r.MinY); w.WriteInt32(r.MaxX); w.WriteInt32(r.MaxY);
        }
        w.WriteInt32(_doors.Length);
        foreach (var d in _doors)
        {
            w.WriteUInt32(d.Id);
            w.WriteInt32(d.A); w.WriteInt32(d.B); w.WriteInt32(d.X); w.WriteInt32(d.Y);
            w.WriteBool(d.Vertical); w.WriteInt32(d.HalfWidth);
            // The rule and whether a need follows share one byte: the need is written
            // only when it is set.
            bool active = d.Need != 0 && d.Need != d.Links.Length;
            // The rule keeps the low bits and the flag adds 128. For example, rule 3 with a need
            // set is written as 131.
            w.WriteByte((byte)((byte)d.Rule | (active ? NeedFlag : 0)));
            if (active) w.WriteInt32(d.Need);
            w.WriteInt32(d.Links.Length);
            foreach (var l in d.Links) w.WriteInt32(l);
            // Validate forces Key to zero for every other rule, so skipping it loses nothing.
            if (d.Rule == DoorRule.Item) w.WriteUInt32(d.Key);
        }
        w.WriteInt32(_points.Length);
        foreach (var p in _points)
        {
            w.WriteUInt32(p.Id); w.WriteByte((byte)p.Kind); w.WriteInt32(p.Room);
            w.WriteInt32(p.X); w.WriteInt32(p.Y);
        }
        w.WriteInt32(_slots.Length);
        foreach (var s in _slots)
        {
            w.WriteUInt32(s.Id); w.WriteInt32(s.Room); w.WriteByte((byte)s.Kind);
            w.WriteInt32(s.X); w.WriteInt32(s.Y); w.WriteInt32(s.RadiusMm);
            w.WriteUInt32(s.Roster); w.WriteBool(s.Optional);
        }
        // Channels go last, where Read expects them.
        WriteChannels(w);
    }

    /// <summary>
    /// Reads what <see cref="Write"/> wrote. A bad count, or a dungeon that does not
    /// validate, is a format error.
    /// </summary>
    public static DungeonData Read(ref SimReader r)
    {
        uint id = r.ReadUInt32();
        int wall = r.ReadInt32();
        // C# evaluates arguments left to right, so the inline reads below consume fields in the
        // order Write put them.
        var rooms = new DungeonRoom[Count(ref r)];
        for (int i = 0; i < rooms.Length; i++)
            rooms[i] = new DungeonRoom(r.ReadUInt32(), r.ReadByte(), (DungeonRoomKind)r.ReadByte(),
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        var doors = new DungeonDoor[Count(ref r)];
        for (int i = 0; i < doors.Length; i++)
        {
            uint did = r.ReadUInt32();
            int a = r.ReadInt32(), b = r.ReadInt32(), dx = r.ReadInt32(), dy = r.ReadInt32();
            bool vertical = r.ReadBool();
            int half = r.ReadInt32();
            byte flags = r.ReadByte();
            // A rule byte above 7 without the flag passes through here. It is then refused by
            // ValidateDoorRule and surfaces as a format error.
            var rule = (DoorRule)(byte)(flags & ~NeedFlag);
            int need = (flags & NeedFlag) != 0 ? r.ReadInt32() : 0;
            var links = new int[Count(ref r)];
            for (int j = 0; j < links.Length; j++) links[j] = r.ReadInt32();
            uint key = rule == DoorRule.Item ? r.ReadUInt32() : 0u;
            doors[i] = new DungeonDoor(did, a, b, dx, dy, vertical, half, rule, links, need, key);
        }
        var points = new DungeonPoint[Count(ref r)];
        for (int i = 0; i < points.Length; i++)
            points[i] = new DungeonPoint(r.ReadUInt32(), (DungeonPointKind)r.ReadByte(), r.ReadInt32(),
                r.ReadInt32(), r.ReadInt32());
        var slots = new EncounterSlot[Count(ref r)];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = new EncounterSlot(r.ReadUInt32(), r.ReadInt32(), (EncounterSlotKind)r.ReadByte(),
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt32(), r.ReadBool());
        var channels = ReadChannels(ref r);
        // ArgumentOutOfRangeException is an ArgumentException too, so a bad wall half-width also
        // becomes a format error.
        try { return new DungeonData(id, wall, rooms, doors, points, slots, channels); }
        catch (ArgumentException ex) { throw new SimFormatException("dungeon save: " + ex.Message); }
    }

    static int Count(ref SimReader r)
    {
        int n = r.ReadInt32();
        // Each count is bounded before anything is allocated, so a damaged count cannot ask for
        // more than 4096 items.
        return n is >= 0 and <= 4096 ? n : throw new SimFormatException("dungeon save: bad count");
    }

    public int ChannelIndex(uint id)
    {
        for (int i = 0; i < _channels.Length; i++) if (_channels[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Marks in <paramref name="burning"/> every channel the fire reaches: from each
    /// source, along the branch its hatch picks, the open one where
    /// <paramref name="pointOn"/> says the hatch point is on.
    /// </summary>
    public void Route(ReadOnlySpan<bool> pointOn, Span<bool> burning)
    {
        // burning must be at least Channels.Length long. pointOn is indexed by point index, not
        // channel index.
        burning.Clear();
        for (int s = 0; s < _channels.Length; s++)
        {
            if (!_channels[s].Source) continue;
            int c = s;
            // Validation refuses loops; the step bound holds the walk finite anyway.
            for (int step = 0; c != -1 && step < _channels.Length; step++)
            {
                burning[c] = true;
                var ch = _channels[c];
                // A hatch of -1, or one past the end of pointOn, counts as off.
                c = ch.Next(ch.Hatch != -1 && ch.Hatch < pointOn.Length && pointOn[ch.Hatch]);
            }
        }
    }

    void WriteChannels(SimWriter w)
    {
        w.WriteInt32(_channels.Length);
        foreach (var c in _channels)
        {
            w.WriteUInt32(c.Id);
            w.WriteBool(c.Source);
            w.WriteInt32(c.Hatch);
            w.WriteInt32(c.Closed);
            w.WriteInt32(c.Open);
            w.WriteInt32(c.Lights);
            w.WriteInt32(c.Path.Length);
            foreach (int p in c.Path) w.WriteInt32(p);
        }
    }

    static DungeonChannel[] ReadChannels(ref SimReader r)
    {
        var channels = new DungeonChannel[Count(ref r)];
        for (int i = 0; i < channels.Length; i++)
        {
            uint id = r.ReadUInt32();
            bool source = r.ReadBool();
            int hatch = r.ReadInt32();
            int closed = r.ReadInt32();
            int open = r.ReadInt32();
            int lights = r.ReadInt32();
            var path = new int[Count(ref r)];
            for (int j = 0; j < path.Length; j++) path[j] = r.ReadInt32();
            channels[i] = new DungeonChannel(id, path, source, hatch, closed, open, lights);
        }
        return channels;
    }

    public bool BossRoom(int room) => _rooms[room].Kind is DungeonRoomKind.MiniBoss or DungeonRoomKind.Boss;

    /// <summary>
    /// The floor whose pack a door waits on: the lower floor for a door between floors,
    /// its own floor for a one-way door or one by a boss room, and -1 for none.
    /// </summary>
    public int PacksFloor(int d)
    {
        var door = _doors[d];
        byte fa = _rooms[door.A].Floor, fb = _rooms[door.B].Floor;
        // A door between floors waits on the lower floor's pack.
        if (fa != fb) return IntMath.Min(fa, fb);
        if (door.Rule == DoorRule.OneWay || BossRoom(door.A)) return fa;
        return BossRoom(door.B) ? fb : -1;
    }

    /// <summary>
    /// Whether a door holds the way: it has a rule, or a floor's pack waits on it.
    /// </summary>
    public bool Gated(int d) => _doors[d].Rule != DoorRule.Open || PacksFloor(d) >= 0;

    /// <summary>
    /// The dungeon cut off after <paramref name="lastFloor"/>: every door between a floor
    /// up to it and one beyond is sealed, and an exit point is put on its near side.
    /// Where no door crosses, this is the same dungeon.
    /// </summary>
    public DungeonData Through(byte lastFloor)
    {
        // The copy leaves this instance's doors unchanged.
        var doors = (DungeonDoor[])_doors.Clone();
        var points = new List<DungeonPoint>(_points);
        bool out_ = false;
        for (int i = 0; i < doors.Length; i++)
        {
            var d = doors[i];
            byte fa = _rooms[d.A].Floor, fb = _rooms[d.B].Floor;
            if ((fa <= lastFloor) == (fb <= lastFloor)) continue;
            // Key must be zero for any rule but Item, and the links and need go with the old rule.
            doors[i] = d with { Rule = DoorRule.Sealed, Links = Array.Empty<int>(), Need = 0, Key = 0 };
            // The exit takes the door's id. Door ids are unique, so the exits added here never
            // share an id with each other.
            points.Add(ExitBy(d, fa <= lastFloor ? d.A : d.B));
            out_ = true;
        }
        // With no crossing door the same instance comes back. Otherwise the new one is validated
        // again in the constructor.
        return out_ ? new DungeonData(Id, WallHalfMm, _rooms, doors, points.ToArray(), _slots,
            _channels) : this;
    }

    /// <summary>
    /// The exit point by a sealed door, set into the room on the near side, by at most
    /// half that room's depth.
    /// </summary>
    DungeonPoint ExitBy(in DungeonDoor d, int room)
    {
        var r = _rooms[room];
        // This is the room's depth across the door, its width for a vertical door. A 2000 mm room
        // gives an inset of 1000. A 6000 mm room is held to 1500. Half the depth keeps the point
        // inside the room.
        int along = d.Vertical ? r.MaxX - r.MinX : r.MaxY - r.MinY;
        int inset = IntMath.Min(RunExitInsetMm, along / 2);
        // Room A lies west or south of the door (OnSharedEdge), so stepping into A is the negative
        // direction.
        int side = room == d.A ? -1 : 1;
        return d.Vertical
            ? new DungeonPoint(d.Id, DungeonPointKind.Exit, room, d.X + side * inset, d.Y)
            : new DungeonPoint(d.Id, DungeonPointKind.Exit, room, d.X, d.Y + side * inset);
    }

    void Validate()
    {
        // Wall half-width must lie in 0..2000 mm.
        if (WallHalfMm is < 0 or > 2000) throw new ArgumentOutOfRangeException(nameof(WallHalfMm));
        for (int i = 0; i < _rooms.Length; i++) ValidateRoom(i);
        for (int i = 0; i < _doors.Length; i++) { ValidateDoorPlace(i); ValidateDoorRule(i); }
        for (int i = 0; i < _points.Length; i++) ValidatePoint(i);
        for (int i = 0; i < _slots.Length; i++) ValidateSlot(i);
        for (int i = 0; i < _channels.Length; i++) ValidateChannel(i);
    }

    void ValidateChannel(int i)
    {
        var c = _channels[i];
        if (_channels.Length > MaxChannels) throw new ArgumentException($"more than {MaxChannels} channels");
        if (c.Path.Length < 4 || c.Path.Length % 2 != 0)
            throw new ArgumentException($"channel {i}: a path needs two points or more");
        if (RoomOf(c.Path[0], c.Path[1]) < 0 || RoomOf(c.Path[^2], c.Path[^1]) < 0)
            throw new ArgumentException($"channel {i}: an end is not in a room");
        if (c.Hatch != -1)
        {
            if (c.Hatch < 0 || c.Hatch >= _points.Length || _points[c.Hatch].Kind != DungeonPointKind.Vent)
                throw new ArgumentException($"channel {i}: its hatch is not a vent");
            if (!Branch(c.Closed) || !Branch(c.Open))
                throw new ArgumentException($"channel {i}: a branch is not a channel");
        }
        else if (c.Closed != -1 || c.Open != -1)
            throw new ArgumentException($"channel {i}: branches without a hatch");
        if (c.Lights != -1 && (c.Lights < 0 || c.Lights >= _points.Length || _points[c.Lights].Kind != DungeonPointKind.Lantern))
            throw new ArgumentException($"channel {i}: it lights no lantern");
        // Duplicate ids would make ChannelIndex answer the first of them.
        for (int j = 0; j < i; j++)
            if (_channels[j].Id == c.Id)
                throw new ArgumentException($"channels {j} and {i} share an id");
        // A channel whose branches lead back to it would loop.
        if (Reaches(i, i, 0))
            throw new ArgumentException($"channel {i}: its fire comes back to it");
    }

    bool Branch(int c) => c == -1 || (c >= 0 && c < _channels.Length);

    bool Reaches(int from, int target, int depth)
    {
        // A walk deeper than the number of channels must repeat a channel, so it counts as a loop.
        // This also refuses a channel whose branches lead into a loop elsewhere.
        if (depth > _channels.Length) return true;
        var c = _channels[from];
        foreach (int b in new[] { c.Closed, c.Open })
            if (b != -1 && (b == target || Reaches(b, target, depth + 1))) return true;
        return false;
    }

    void ValidateRoom(int i)
    {
        var r = _rooms[i];
        // A room needs a positive width and height.
        if (r.MaxX <= r.MinX || r.MaxY <= r.MinY) throw new ArgumentException($"room {i} is empty");
        // Floor 0 is reserved for no floor.
        if (r.Floor == 0) throw new ArgumentException($"room {i} has no floor");
        for (int j = 0; j < i; j++)
        {
            var o = _rooms[j];
            if (r.Id == o.Id) throw new ArgumentException($"rooms {j} and {i} share an id");
            // The comparisons are strict, so rooms that only touch along an edge or at a corner
            // pass. Doorways depend on rooms touching.
            if (r.MinX < o.MaxX && o.MinX < r.MaxX && r.MinY < o.MaxY && o.MinY < r.MaxY)
                throw new ArgumentException($"rooms {j} and {i} overlap");
        }
    }

    void ValidateDoorPlace(int i)
    {
        var d = _doors[i];
        if (d.A < 0 || d.B < 0 || d.A >= _rooms.Length || d.B >= _rooms.Length || d.A == d.B)
            throw new ArgumentException($"door {i}: bad rooms");
        // Room for two bodies of radius 175 mm abreast, clear of the wall's thickness.
        if (d.HalfWidth <= 350 + WallHalfMm) throw new ArgumentException($"door {i}: too narrow for a body");
        for (int j = 0; j < i; j++)
        {
            var o = _doors[j];
            if (o.Id == d.Id) throw new ArgumentException($"doors {j} and {i} share an id");
            if (DoorsOverlap(o, d)) throw new ArgumentException($"doors {j} and {i} overlap");
        }
        if (!OnSharedEdge(d, _rooms[d.A], _rooms[d.B]))
            throw new ArgumentException($"door {i}: not on an edge rooms {d.A} (west or south) and {d.B} share");
    }

    /// <summary>
    /// Two windows on one line overlap when their centres are closer than the sum of their
    /// half-widths. Windows that only touch pass.
    /// </summary>
    static bool DoorsOverlap(in DungeonDoor o, in DungeonDoor d)
        => o.Vertical == d.Vertical
           && (o.Vertical ? o.X == d.X : o.Y == d.Y)
           && IntMath.Abs((o.Vertical ? o.Y - d.Y : o.X - d.X)) < o.HalfWidth + d.HalfWidth;

    /// <summary>
    /// A doorway lies on the east or north side of its room <b>A</b>, where the west or
    /// south side of room <b>B</b> meets it, and fits within both.
    /// </summary>
    static bool OnSharedEdge(in DungeonDoor d, in DungeonRoom a, in DungeonRoom b)
        => d.Vertical
           ? a.MaxX == d.X && b.MinX == d.X && d.Y - d.HalfWidth >= IntMath.Max(a.MinY, b.MinY)
             && d.Y + d.HalfWidth <= IntMath.Min(a.MaxY, b.MaxY)
           : a.MaxY == d.Y && b.MinY == d.Y && d.X - d.HalfWidth >= IntMath.Max(a.MinX, b.MinX)
             && d.X + d.HalfWidth <= IntMath.Min(a.MaxX, b.MaxX);

    void ValidateDoorRule(int i)
    {
        var d = _doors[i];
        if ((byte)d.Rule > 7) throw new ArgumentException($"door {i}: unknown rule {(byte)d.Rule}");
        if (d.Rule == DoorRule.OneWay)
        {
            if (d.Links.Length != 1 || (d.Links[0] != d.A && d.Links[0] != d.B))
                throw new ArgumentException($"door {i}: a one-way door opens from one of its rooms");
        }
        else
        {
            // A switch door or a cleared door names what opens it; no other rule links
            // anything.
            bool named = d.Switches || d.Rule == DoorRule.Cleared;
            if (!named && d.Links.Length != 0) throw new ArgumentException($"door {i}: rule {d.Rule} links nothing");
            if (named && d.Links.Length == 0) throw new ArgumentException($"door {i}: rule {d.Rule} needs links");
            // A need of 0 means every link. Only a switch door may ask for fewer.
            if (d.Need < 0 || d.Need > d.Links.Length || (d.Need != 0 && !d.Switches))
                throw new ArgumentException($"door {i}: need {d.Need} of {d.Links.Length}");
            if ((d.Key != 0) != (d.Rule == DoorRule.Item))
                throw new ArgumentException($"door {i}: only an item door names a key, and it must");
            // The link kind is the rule's: lanterns for roots, vents for vents, and
            // required slots for a cleared door.
            var kind = d.Rule == DoorRule.Roots ? DungeonPointKind.Lantern
                : d.Rule == DoorRule.Vents ? DungeonPointKind.Vent
                : default(DungeonPointKind);
            foreach (int l in d.Links)
            {
                bool ok = d.Rule == DoorRule.Cleared
                    ? l >= 0 && l < _slots.Length && !_slots[l].Optional
                    : l >= 0 && l < _points.Length && _points[l].Kind == kind;
                if (!ok) throw new ArgumentException(
                    $"door {i}: link {l} is not a {(d.Rule == DoorRule.Cleared ? "required slot" : kind.ToString())}");
            }
        }
    }

    void ValidatePoint(int i)
    {
        var p = _points[i];
        // Contains is inclusive, so a point on its room's edge counts as inside.
        if (p.Room < 0 || p.Room >= _rooms.Length || !_rooms[p.Room].Contains(p.X, p.Y))
            throw new ArgumentException($"{p.Kind} {i} is not in its room");
        for (int j = 0; j < i; j++)
            if (_points[j].Kind == p.Kind && _points[j].Id == p.Id)
                throw new ArgumentException($"{p.Kind}s {j} and {i} share an id");
    }

    void ValidateSlot(int i)
    {
        var s = _slots[i];
        if (s.Room < 0 || s.Room >= _rooms.Length || !_rooms[s.Room].Contains(s.X, s.Y))
            throw new ArgumentException($"slot {i} is not in its room");
        if (s.RadiusMm <= 0) throw new ArgumentException($"slot {i} has no radius");
        for (int j = 0; j < i; j++) if (_slots[j].Id == s.Id) throw new ArgumentException($"slots {j} and {i} share an id");
    }

    readonly DungeonRoom[] _rooms;
    readonly DungeonDoor[] _doors;
    readonly DungeonPoint[] _points;
    readonly EncounterSlot[] _slots;
    readonly DungeonChannel[] _channels;

    /// <summary>
    /// This has no rooms, so IsEmpty is true, and every validation loop has nothing to check.
    /// </summary>
    public static readonly DungeonData Empty = new DungeonData(0, 0, [], [], [], []);
}
