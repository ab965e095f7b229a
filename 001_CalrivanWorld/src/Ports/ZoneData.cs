using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Records for one zone's static layer: the collision colliders, the
/// spawn and hearth points, the underground caves and doors, the safe area,
/// observer nodes, stations, placed hearths and the aggression dial.</summary>
public sealed partial class ZoneData
{
    /// <summary>
    /// Every point sits at 1,024,000 mm, the middle of the 2,048,000 mm map, with a 3,000 mm
    /// respawn radius and no colliders. The bounds fall back to the whole map.
    /// </summary>
    public static readonly ZoneData Empty = new(
        1_024_000, 1_024_000, 1_024_000, 1_024_000, 1_024_000, 1_024_000, 3_000,
        ReadOnlySpan<ZoneCollider>.Empty);

    private readonly ZoneCollider[] _colliders;
    private readonly ZoneCave[] _caves;
    private readonly ZoneDoor[] _doors;
    /// <summary>
    /// Not readonly: the With methods fill these in on a freshly built copy after construction.
    /// </summary>
    private ZoneNode[] _nodes;
    private ZoneStation[] _stations;
    private ZoneHearth[] _hearths;

    /// <summary>How many placed hearths a zone may hold.</summary>
    public const int MaxHearths = 64;

    public int OriginX { get; }
    public int OriginY { get; }
    public int SpawnX { get; }
    public int SpawnY { get; }
    public int HearthX { get; }
    public int HearthY { get; }
    public int RespawnRadiusMm { get; }
    public int MinX { get; }
    public int MinY { get; }
    public int MaxX { get; }
    public int MaxY { get; }

    public ReadOnlySpan<ZoneCollider> Colliders => _colliders;

    /// <summary>The zone's underground caves.</summary>
    public ReadOnlySpan<ZoneCave> Caves => _caves;

    /// <summary>The zone's doors.</summary>
    public ReadOnlySpan<ZoneDoor> Doors => _doors;

    /// <summary>The zone's observer nodes.</summary>
    public ReadOnlySpan<ZoneNode> Nodes => _nodes;

    /// <summary>The zone's interactable stations.</summary>
    public ReadOnlySpan<ZoneStation> Stations => _stations;

    /// <summary>The zone's placed hearths, in placement order. Empty in any
    /// zone that places none.</summary>
    public ReadOnlySpan<ZoneHearth> Hearths => _hearths;

    /// <summary>The zone's terrain collision.</summary>
    public ZoneCollision Collision { get; }

    /// <summary>The zone's authored safe area; empty for every zone that
    /// authors none.</summary>
    public SafeArea Safe { get; init; } = SafeArea.None;

    /// <summary>The zone's aggression dial in per-mille; 1000 unless the build
    /// authored a value through <see cref="WithAggression"/>. Part of
    /// <see cref="Hash"/> only when it differs from 1000.</summary>
    public int AggressionPerMille { get; private set; } = AttackTokens.AggressionDefault;

    /// <summary>
    /// The bounds default to the full map, 0..2,047,999, the same as Read assumes for pre-v2
    /// streams.
    /// </summary>
    public ZoneData(
        int originX,
        int originY,
        int spawnX,
        int spawnY,
        int hearthX,
        int hearthY,
        int respawnRadiusMm,
        ReadOnlySpan<ZoneCollider> colliders)
        : this(
            originX, originY, spawnX, spawnY, hearthX, hearthY, respawnRadiusMm,
            0, 0, 2_047_999, 2_047_999, colliders)
    {
    }

    public ZoneData(
        int originX,
        int originY,
        int spawnX,
        int spawnY,
        int hearthX,
        int hearthY,
        int respawnRadiusMm,
        int minX,
        int minY,
        int maxX,
        int maxY,
        ReadOnlySpan<ZoneCollider> colliders)
        : this(
            originX, originY, spawnX, spawnY, hearthX, hearthY, respawnRadiusMm,
            minX, minY, maxX, maxY, colliders, ReadOnlySpan<ZoneCave>.Empty,
            ReadOnlySpan<ZoneDoor>.Empty)
    {
    }

    /// <summary>
    /// The whole static layer: the points, the bounds, the colliders, the caves and the doors,
    /// with the collision built over them. Nodes, stations and hearths start empty; the With
    /// methods fill them in.
    /// </summary>
    public ZoneData(
        int originX,
        int originY,
        int spawnX,
        int spawnY,
        int hearthX,
        int hearthY,
        int respawnRadiusMm,
        int minX,
        int minY,
        int maxX,
        int maxY,
        ReadOnlySpan<ZoneCollider> colliders,
        ReadOnlySpan<ZoneCave> caves,
        ReadOnlySpan<ZoneDoor> doors)
    {
        OriginX = originX;
        OriginY = originY;
        SpawnX = spawnX;
        SpawnY = spawnY;
        HearthX = hearthX;
        HearthY = hearthY;
        RespawnRadiusMm = respawnRadiusMm;
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
        _colliders = colliders.ToArray();
        _caves = caves.ToArray();
        _doors = doors.ToArray();
        _nodes = [];
        _stations = [];
        _hearths = [];
        Collision = new ZoneCollision(_colliders, minX, minY, maxX, maxY, _caves);
    }

    /// <summary>The index of the door with this <paramref name="id"/>, or
    /// <c>-1</c>.</summary>
    public int DoorIndex(uint id)
    {
        // A linear scan that returns the first match, so with duplicate ids the lowest index wins.
        for (int i = 0; i < _doors.Length; i++)
            if (_doors[i].Id == id)
                return i;
        return -1;
    }

    /// <summary>Put a body back on a side a door stands on. Outside the
    /// underground band <c>x, y</c> are returned untouched; inside a cave they
    /// are kept; otherwise the body moves to the outer end of the door whose
    /// inner end is nearest, or to the zone spawn when the zone has no door.</summary>
    public void Arrival(ref int x, ref int y)
    {
        if (!Underground.Reserved(y))
            return;
        // Already inside a cave: keep it.
        foreach (ZoneCave cave in _caves)
            if (cave.Contains(x, y))
                return;

        // The strict comparison below makes a tie go to the lower door index. best stays -1 only
        // when the zone has no doors.
        int best = -1;
        long bestSq = long.MaxValue;
        for (int i = 0; i < _doors.Length; i++)
        {
            // Longs, so the squared distance cannot overflow.
            long dx = _doors[i].InnerX - x;
            long dy = _doors[i].InnerY - y;
            long sq = dx * dx + dy * dy;
            if (sq < bestSq)
            {
                bestSq = sq;
                best = i;
            }
        }

        if (best < 0)
        {
            x = SpawnX;
            y = SpawnY;
        }
        else
        {
            x = _doors[best].OuterX;
            y = _doors[best].OuterY;
        }
    }

    /// <summary>A world point inside the 2,048,000 mm map.</summary>
    private static bool InMap(int x, int y) => (uint)x < 2_048_000 && (uint)y < 2_048_000;

    /// <summary>This value with its observer nodes replaced.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="nodes"/> is
    /// longer than 1024, or a node has no kind or lies outside the map.</exception>
    public ZoneData WithNodes(ReadOnlySpan<ZoneNode> nodes)
    {
        // The cap matches the count ReadPlaces accepts, so any value built here can be written and
        // read back.
        if (nodes.Length > 1024)
            throw new ArgumentOutOfRangeException(nameof(nodes), "at most 1024 nodes");

        foreach (ZoneNode node in nodes)
        {
            if (node.Kind == 0 || !InMap(node.X, node.Y))
                throw new ArgumentOutOfRangeException(
                    nameof(nodes), $"node {node} must have a kind and lie in the map");
        }

        // This copy is the base that WithStations, WithHearths and WithAggression build on. Any
        // field left out of this initializer is lost by all four methods.
        return new ZoneData(
            OriginX, OriginY, SpawnX, SpawnY, HearthX, HearthY, RespawnRadiusMm,
            MinX, MinY, MaxX, MaxY, _colliders, _caves, _doors)
        {
            Safe      = Safe,
            AggressionPerMille = AggressionPerMille,
            _nodes    = nodes.ToArray(),
            _stations = _stations,
            _hearths  = _hearths,
        };
    }

    /// <summary>This value with its interact stations replaced.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="stations"/> is
    /// longer than 256, or a station has no kind or lies outside the map.</exception>
    public ZoneData WithStations(ReadOnlySpan<ZoneStation> stations)
    {
        if (stations.Length > 256)
            throw new ArgumentOutOfRangeException(
                nameof(stations), "at most 256 stations");

        foreach (ZoneStation st in stations)
        {
            if (st.Kind == 0 || !InMap(st.X, st.Y))
                throw new ArgumentOutOfRangeException(
                    nameof(stations), $"station {st} must have a kind and lie in the map");
        }

        // WithNodes(_nodes) re-checks the already-valid nodes and yields an independent copy. Only
        // the stations are then swapped in.
        ZoneData value = WithNodes(_nodes);
        value._stations = stations.ToArray();
        return value;
    }

    /// <summary>This value with its placed hearths replaced. The array is kept
    /// in the given order, never reordered or deduplicated.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="hearths"/> is
    /// longer than <see cref="MaxHearths"/>, or a hearth lies outside the map.</exception>
    public ZoneData WithHearths(ReadOnlySpan<ZoneHearth> hearths)
    {
        if (hearths.Length > MaxHearths)
            throw new ArgumentOutOfRangeException(
                nameof(hearths), $"at most {MaxHearths} hearths");

        foreach (ZoneHearth h in hearths)
        {
            if (!InMap(h.X, h.Y))
                throw new ArgumentOutOfRangeException(
                    nameof(hearths), $"hearth {h} must lie in the map");
        }

        ZoneData value = WithNodes(_nodes);
        value._hearths = hearths.ToArray();
        return value;
    }

    /// <summary>This value with its aggression dial set.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="perMille"/>
    /// is outside the range <see cref="AttackTokens.ClampAggression"/> keeps.</exception>
    public ZoneData WithAggression(int perMille)
    {
        // The clamp is the single definition of the allowed range. Only values it leaves unchanged
        // pass, and ReadPlaces applies the same test.
        if (perMille != AttackTokens.ClampAggression(perMille))
        {
            throw new ArgumentOutOfRangeException(
                nameof(perMille),
                "aggression 500 to 1500 per mille");
        }

        ZoneData value = WithNodes(_nodes);
        value.AggressionPerMille = perMille;
        return value;
    }

    /// <summary>A deterministic point for snapshot n: a pure function of the
    /// centre and the snapshot id &#8212; eight octants by three rings, resolved
    /// against the zone's collision and then confined.</summary>
    public void PointAround(int cx, int cy, int n, out int x, out int y)
    {
        // Map a negative id n to ~n so the octant index stays non-negative.
        n = n < 0 ? -(n + 1) : n;
        IntGeometry.OctantVector((byte)(n & 7), out int ox, out int oy);
        // Octant n & 7 and ring 1..3. For n = 13 this gives octant 5, ring 2 and, with a 3000 mm
        // radius, 2000 mm.
        int ring = ((n >> 3) % 3) + 1;
        int radius = RespawnRadiusMm * ring / 3;
        x = cx + (ox * radius) / 1000;
        y = cy + (oy * radius) / 1000;
        // Confine runs after Resolve, so wherever Resolve pushes the point, the result is confined
        // last.
        Collision.Resolve(ref x, ref y);
        Collision.Confine(ref x, ref y);
    }

    public uint Hash()
    {
        // FNV-1a, 32-bit: this offset basis, then xor a byte and multiply by 16777619. Bytes go
        // low to high, so the result does not depend on host byte order.
        uint hash = 2166136261u;

        void Feed(int v)
        {
            for (int i = 0; i < 4; i++)
            {
                hash ^= (byte)(v >> 8 * i);
                hash *= 16777619u;
            }
        }

        // The order of Feed calls is part of the fingerprint. Reordering or adding an
        // unconditional field changes the hash of every zone and breaks replay comparisons against
        // stored values.
        Feed(OriginX);
        Feed(OriginY);
        Feed(SpawnX);
        Feed(SpawnY);
        Feed(HearthX);
        Feed(HearthY);
        Feed(RespawnRadiusMm);
        Feed(MinX);
        Feed(MinY);
        Feed(MaxX);
        Feed(MaxY);
        // Each list is prefixed by its length, so records cannot shift between neighbouring lists
        // and still give the same byte stream.
        Feed(_colliders.Length);
        foreach (ZoneCollider c in _colliders)
        {
            Feed((byte)c.Kind);
            Feed(c.X);
            Feed(c.Y);
            Feed(c.X1);
            Feed(c.Y1);
            Feed(c.R);
            Feed(c.HalfX);
            Feed(c.HalfY);
            Feed(c.Cos);
            Feed(c.Sin);
            Feed(c.Flags);
        }

        // Fed ONLY when a cave or door exists: every zone that keeps none
        // hashes exactly the bytes it always did.
        if (_caves.Length + _doors.Length > 0)
        {
            Feed(_caves.Length);
            foreach (ZoneCave cave in _caves)
            {
                Feed((int)cave.Id);
                Feed(cave.MinX);
                Feed(cave.MinY);
                Feed(cave.MaxX);
                Feed(cave.MaxY);
            }

            Feed(_doors.Length);
            foreach (ZoneDoor door in _doors)
            {
                Feed((int)door.Id);
                Feed((byte)door.Kind);
                Feed(door.OuterX);
                Feed(door.OuterY);
                Feed(door.OuterFacing);
                Feed(door.InnerX);
                Feed(door.InnerY);
                Feed(door.InnerFacing);
                Feed(door.FadeTicks);
                Feed(door.Cave);
            }
        }

        // Fed ONLY when an area is authored: every zone that authors none hashes
        // exactly the bytes it always did.
        if (!Safe.IsEmpty)
        {
            ReadOnlySpan<int> points = Safe.Points;
            // Counts ints, not points, whereas Write stores the pair count. The two need not
            // agree.
            Feed(points.Length);
            foreach (int p in points)
                Feed(p);
        }

        // Fed ONLY when a place is occupied.
        if (_nodes.Length != 0)
        {
            Feed(_nodes.Length);
            foreach (ZoneNode node in _nodes)
            {
                Feed((int)node.Kind);
                Feed(node.X);
                Feed(node.Y);
            }
        }

        if (_stations.Length != 0)
        {
            Feed(_stations.Length);
            foreach (ZoneStation st in _stations)
            {
                Feed((int)st.Kind);
                Feed(st.X);
                Feed(st.Y);
            }
        }

        if (_hearths.Length != 0)
        {
            Feed(_hearths.Length);
            foreach (ZoneHearth h in _hearths)
            {
                Feed(h.X);
                Feed(h.Y);
            }
        }

        // Fed ONLY when the dial is authored away from base, so every other
        // zone hashes exactly the bytes it always did.
        if (AggressionPerMille != 1000)
            Feed(AggressionPerMille);

        return hash;
    }

    /// <summary>The current persisted format. v2 adds the bounds, v3 a flags
    /// byte per collider carrying <see cref="ZoneCollider.Low"/>, v5 the caves
    /// and doors, v6 the safe area, v7 the observer nodes, v8 the interact
    /// stations, v9 the placed hearths, v10 the surface material in the
    /// collider flags' upper bits and v11 the aggression dial.</summary>
    public const int SaveVersion = 11;

    /// <summary>The highest collider flags byte a v10+ stream may carry.</summary>
    private const int MaxColliderFlags = 5;

    /// <summary>
    /// This always writes the current SaveVersion layout. The version is not written here, so
    /// whoever reads must pass it to Read. The field order must match Read's exactly.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteInt32(OriginX);
        w.WriteInt32(OriginY);
        w.WriteInt32(SpawnX);
        w.WriteInt32(SpawnY);
        w.WriteInt32(HearthX);
        w.WriteInt32(HearthY);
        w.WriteInt32(RespawnRadiusMm);
        w.WriteInt32(MinX);
        w.WriteInt32(MinY);
        w.WriteInt32(MaxX);
        w.WriteInt32(MaxY);
        w.WriteInt32(_colliders.Length);
        foreach (ZoneCollider c in _colliders)
        {
            w.WriteByte((byte)c.Kind);
            w.WriteByte(c.Flags);
            w.WriteInt32(c.X);
            w.WriteInt32(c.Y);
            // Only the fields the kind uses are written. Read consumes the same count per kind, so
            // adding a field to one kind shifts every later record.
            switch (c.Kind)
            {
                case ColliderKind.Circle:
                    w.WriteInt32(c.R);
                    break;
                case ColliderKind.Box:
                    w.WriteInt32(c.HalfX);
                    w.WriteInt32(c.HalfY);
                    w.WriteInt32(c.Cos);
                    w.WriteInt32(c.Sin);
                    break;
                default:
                    w.WriteInt32(c.X1);
                    w.WriteInt32(c.Y1);
                    w.WriteInt32(c.R);
                    break;
            }
        }

        w.WriteInt32(_caves.Length);
        foreach (ZoneCave cave in _caves)
        {
            w.WriteUInt32(cave.Id);
            w.WriteInt32(cave.MinX);
            w.WriteInt32(cave.MinY);
            w.WriteInt32(cave.MaxX);
            w.WriteInt32(cave.MaxY);
        }

        w.WriteInt32(_doors.Length);
        foreach (ZoneDoor door in _doors)
        {
            w.WriteUInt32(door.Id);
            w.WriteByte((byte)door.Kind);
            w.WriteInt32(door.OuterX);
            w.WriteInt32(door.OuterY);
            w.WriteByte(door.OuterFacing);
            w.WriteInt32(door.InnerX);
            w.WriteInt32(door.InnerY);
            w.WriteByte(door.InnerFacing);
            w.WriteInt32(door.FadeTicks);
            w.WriteInt32(door.Cave);
        }

        ReadOnlySpan<int> safePoints = Safe.Points;
        // The pair count is written, then the flat X, Y ints. ReadSafe reads n and then 2n ints.
        w.WriteInt32(safePoints.Length / 2);
        foreach (int p in safePoints)
            w.WriteInt32(p);

        WritePlaces(w);
    }

    private void WritePlaces(SimWriter w)
    {
        w.WriteInt32(_nodes.Length);
        foreach (ZoneNode node in _nodes)
        {
            w.WriteUInt32(node.Kind);
            w.WriteInt32(node.X);
            w.WriteInt32(node.Y);
        }

        w.WriteInt32(_stations.Length);
        foreach (ZoneStation st in _stations)
        {
            w.WriteUInt32(st.Kind);
            w.WriteInt32(st.X);
            w.WriteInt32(st.Y);
        }

        w.WriteInt32(_hearths.Length);
        foreach (ZoneHearth h in _hearths)
        {
            w.WriteInt32(h.X);
            w.WriteInt32(h.Y);
        }

        // Always written, even at 1000, unlike Hash, which skips the base value.
        w.WriteInt32(AggressionPerMille);
    }

    /// <summary>
    /// version defaults to the current format. Older streams must pass their own version, and any
    /// section they lack takes the defaults below.
    /// </summary>
    public static ZoneData Read(ref SimReader r, int version = SaveVersion)
    {
        int originX = r.ReadInt32();
        int originY = r.ReadInt32();
        int spawnX = r.ReadInt32();
        int spawnY = r.ReadInt32();
        int hearthX = r.ReadInt32();
        int hearthY = r.ReadInt32();
        int respawn = r.ReadInt32();
        int minX = 0;
        int minY = 0;
        int maxX = 2_047_999;
        int maxY = 2_047_999;
        if (version >= 2)
        {
            minX = r.ReadInt32();
            minY = r.ReadInt32();
            maxX = r.ReadInt32();
            maxY = r.ReadInt32();
        }

        int count = r.ReadInt32();
        // Counts are capped before allocating, so a corrupt count fails with FormatException
        // instead of a huge array.
        if (count < 0 || count > 1_000_000)
            throw new System.FormatException($"zone collider count {count}");
        var colliders = new ZoneCollider[count];
        for (int i = 0; i < count; i++)
        {
            var kind = (ColliderKind)r.ReadByte();
            // Pre-v3 streams have no flags byte, so their colliders read as not Low and Stone.
            byte flags = version >= 3 ? r.ReadByte() : (byte)0;
            // bit 0 is Low (pre-v10: all the byte held); the material bits above
            // it (v10+) widen this bound, and reading rejects anything higher.
            if (flags > (version >= 10 ? MaxColliderFlags : 1))
                throw new System.FormatException($"zone collider flags {flags}");
            int x = r.ReadInt32();
            int y = r.ReadInt32();
            // C# evaluates arguments left to right, so these ReadInt32 calls consume fields in
            // Write's order. The factories re-validate radii and rotation and throw
            // ArgumentOutOfRangeException on bad values, not FormatException.
            colliders[i] = kind switch
            {
                ColliderKind.Circle => ZoneCollider.Circle(x, y, r.ReadInt32()),
                ColliderKind.Box => ZoneCollider.Box(
                    x, y, r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()),
                // A kind outside the enum is corruption, not a segment.
                ColliderKind.Segment => ZoneCollider.Segment(
                    x, y, r.ReadInt32(), r.ReadInt32(), r.ReadInt32()),
                _ => throw new System.FormatException($"zone collider kind {(byte)kind}"),
            };
            // The flags bound checked above caps the material at flags >> 1 = 2 for v10+ and 0
            // before.
            colliders[i] = colliders[i]
                .WithLow((flags & 1) != 0)
                // The bits above bit 0 carry the material.
                .WithMaterial((SurfaceMaterial)(flags >> 1));
        }

        // Pre-v5 streams carry no underground record.
        if (version < 5)
            return new ZoneData(
                originX, originY, spawnX, spawnY, hearthX, hearthY, respawn,
                minX, minY, maxX, maxY, colliders);

        int ncaves = r.ReadInt32();
        if (ncaves < 0 || ncaves > 1000)
            throw new System.FormatException($"zone cave count {ncaves}");
        var caves = new ZoneCave[ncaves];
        // The arguments are Id, MinX, MinY, MaxX, MaxY, read left to right as Write stores them.
        for (int i = 0; i < ncaves; i++)
            caves[i] = new ZoneCave(
                r.ReadUInt32(), r.ReadInt32(), r.ReadInt32(),
                r.ReadInt32(), r.ReadInt32());

        int ndoors = r.ReadInt32();
        if (ndoors < 0 || ndoors > 10000)
            throw new System.FormatException($"zone door count {ndoors}");
        var doors = new ZoneDoor[ndoors];
        for (int i = 0; i < ndoors; i++)
            doors[i] = new ZoneDoor(
                r.ReadUInt32(), (ZoneDoorKind)r.ReadByte(),
                r.ReadInt32(), r.ReadInt32(), r.ReadByte(),
                r.ReadInt32(), r.ReadInt32(), r.ReadByte(),
                r.ReadInt32(), r.ReadInt32());

        // The safe area is read before the places, matching Write.
        var zone = new ZoneData(
            originX, originY, spawnX, spawnY, hearthX, hearthY, respawn,
            minX, minY, maxX, maxY, colliders, caves, doors)
        {
            Safe = ReadSafe(ref r, version),
        };
        return ReadPlaces(ref r, version, zone);
    }

    private static ZoneData ReadPlaces(ref SimReader r, int version, ZoneData zone)
    {
        // Each version gate returns early, because older streams end before the sections added
        // later.
        if (version < 7)
            return zone;

        int nNodes = r.ReadInt32();
        if (nNodes < 0 || nNodes > 1024)
            throw new System.FormatException($"zone node count {nNodes}");
        var nodes = new ZoneNode[nNodes];
        for (int i = 0; i < nNodes; i++)
            nodes[i] = new ZoneNode(r.ReadUInt32(), r.ReadInt32(), r.ReadInt32());
        // Through WithNodes so the same bounds a fresh value is held to are held
        // here too &#8212; a persisted stream is not a place to bypass them.
        if (nNodes > 0)
            zone = zone.WithNodes(nodes);

        if (version < 8)
            return zone;

        int nStations = r.ReadInt32();
        if (nStations < 0 || nStations > 256)
            throw new System.FormatException($"zone station count {nStations}");
        var stations = new ZoneStation[nStations];
        for (int i = 0; i < nStations; i++)
            stations[i] = new ZoneStation(r.ReadUInt32(), r.ReadInt32(), r.ReadInt32());
        if (nStations > 0)
            zone = zone.WithStations(stations);

        if (version < 9)
            return zone;

        int nHearths = r.ReadInt32();
        if (nHearths < 0 || nHearths > MaxHearths)
            throw new System.FormatException($"zone hearth count {nHearths}");
        var hearths = new ZoneHearth[nHearths];
        for (int i = 0; i < nHearths; i++)
            hearths[i] = new ZoneHearth(r.ReadInt32(), r.ReadInt32());
        if (nHearths > 0)
            zone = zone.WithHearths(hearths);

        // The dial is the last section, present from SaveVersion (11) on.
        if (version < SaveVersion)
            return zone;

        // v11's aggression dial — WithAggression's bounds are the same
        // values every persisted stream is held to.
        int dial = r.ReadInt32();
        // Checked here so a corrupt dial fails as FormatException before WithAggression could
        // throw ArgumentOutOfRangeException.
        if (dial != AttackTokens.ClampAggression(dial))
            throw new System.FormatException($"zone aggression {dial}");
        // Applied even when the dial is 1000, so the result matches a freshly built value.
        return zone.WithAggression(dial);
    }

    /// <summary>The v6 safe-area polygon &#8212; a point count, then that many
    /// X, Y pairs. Pre-v6 streams decode with no area.</summary>
    private static SafeArea ReadSafe(ref SimReader r, int version)
    {
        if (version < 6)
            return SafeArea.None;

        int n = r.ReadInt32();
        if (n < 0 || n > 256)
            throw new System.FormatException($"zone safe polygon points {n}");
        // Holds n interleaved X, Y pairs, so at most 512 ints.
        var pts = new int[2 * n];
        for (int i = 0; i < pts.Length; i++)
            pts[i] = r.ReadInt32();
        return SafeArea.Of(pts);
    }
}
