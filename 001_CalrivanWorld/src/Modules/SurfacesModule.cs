/*
 * Keeps the world's surface tiles in at most 64 chunks of 4096 tiles each, plus per-entity wet and
 * rot marks. SurfaceTable keeps its chunks in a list sorted by cell and a 1024-entry index from
 * cell to list slot, with -1 meaning no chunk. Ensure and FreeEmpty change the list and rebuild
 * the index, and removed chunks wait on a spare stack for reuse. Tile writes go through Set, which
 * keeps each chunk's Live, Rot and LastBurn and the table's ChangeCount in step. Write and Read
 * serialize the refusal count, the floors flag, non-empty tiles and held marks.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// A fixed-size block of surface tiles in the world grid.
/// </summary>
internal sealed class SurfaceChunk
{
    public int Cell;
    public readonly SurfaceTile[] Tiles = new SurfaceTile[4096];
    /// <summary>Tiles that hold something.</summary>
    public int Live;
    /// <summary>Tiles that are <see cref="SurfaceType.Rot"/>.</summary>
    public int Rot;
    /// <summary>The latest burnt stamp laid here; an empty chunk is kept until
    /// it has expired.</summary>
    public long LastBurn;

    public void Reset(int cell)
    {
        Cell = cell;
        Array.Clear(Tiles);
        Live = 0;
        Rot = 0;
        LastBurn = 0;
    }
}

internal sealed class SurfaceTable : ISurfaceView
{
    public const int SaveVersion = 2;

    /// <summary>Bumps per mutation, so a view can cache.</summary>
    public long ChangeCount;
    /// <summary>Chunk claims refused because the table was full; saved.</summary>
    public int RefusedCount;
    /// <summary>Whether the floors' own tiles have been laid; saved.</summary>
    public bool FloorsLaid;

    /// <summary>
    /// Maps each of the 1024 cells to its slot in Chunks; short is enough because there are at most
    /// 64 slots.
    /// </summary>
    private readonly short[] _index = new short[1024];
    public readonly List<SurfaceChunk> Chunks = new();
    private readonly Stack<SurfaceChunk> _spare = new();
    public long[] WetUntil = Array.Empty<long>();
    public long[] RotUntil = Array.Empty<long>();
    public uint[] MarkGen = Array.Empty<uint>();

    public SurfaceTable() => _index.AsSpan().Fill(-1);

    public int ChunkCount => Chunks.Count;
    public int ChunkCell(int k) => Chunks[k].Cell;
    public ReadOnlySpan<SurfaceTile> ChunkTiles(int k) => Chunks[k].Tiles;
    public long Changes => ChangeCount;
    public int Refused => RefusedCount;

    public SurfaceType TypeAt(int x, int y)
    {
        // The uint casts also reject negative coordinates: x = -1 becomes 4294967295, which is
        // past the bound.
        if (Chunks.Count == 0 || (uint)x >= 2048000u || (uint)y >= 2048000u)
            return SurfaceType.None;
        // Coordinates are divided by 1000 before the chunk and tile lookup, so x values from 1000
        // to 1999 share cx 1.
        int cx = x / 1000, cy = y / 1000;
        var slot = _index[Surfaces.ChunkOf(cx, cy)];
        return slot < 0 ? SurfaceType.None : Chunks[slot].Tiles[Surfaces.IndexOf(cx, cy)].Type;
    }

    /// <summary>
    /// A mark holds only while its stored generation matches the entity's, so a reused index with a
    /// newer generation reads false. The window ends once tick reaches the stored tick.
    /// </summary>
    public bool Wet(EntityId e, long tick) =>
        (uint)e.Index < MarkGen.Length && MarkGen[e.Index] == e.Generation && WetUntil[e.Index] > tick;
    public bool RotWeakened(EntityId e, long tick) =>
        (uint)e.Index < MarkGen.Length && MarkGen[e.Index] == e.Generation && RotUntil[e.Index] > tick;

    public SurfaceChunk? Find(int cell)
    {
        var slot = _index[cell];
        return slot < 0 ? null : Chunks[slot];
    }

    /// <summary>Returns the chunk at this cell, claiming one; refuses a full table.</summary>
    public SurfaceChunk? Ensure(int cell)
    {
        var slot = _index[cell];
        if (slot >= 0) return Chunks[slot];
        // A full table counts the refusal and returns null, so callers must handle getting no
        // chunk.
        if (Chunks.Count >= 64)
        {
            RefusedCount++;
            return null;
        }
        var chunk = _spare.Count > 0 ? _spare.Pop() : new SurfaceChunk();
        chunk.Reset(cell);
        int at = 0;
        while (at < Chunks.Count && Chunks[at].Cell < cell) at++;
        Chunks.Insert(at, chunk);
        Reindex();
        return chunk;
    }

    /// <summary>Writes a tile and keeps the counts. Only changes count, so
    /// re-asserting what holds costs nothing and publishes nothing.</summary>
    public void Set(SurfaceChunk c, int i, in SurfaceTile t)
    {
        var old = c.Tiles[i];
        if (old.Equals(t)) return;
        // Count changes come from the old and new types: replacing a Rot tile with None lowers
        // both Live and Rot by one.
        if (old.Type != SurfaceType.None) c.Live--;
        if (old.Type == SurfaceType.Rot) c.Rot--;
        if (t.Type != SurfaceType.None) c.Live++;
        if (t.Type == SurfaceType.Rot) c.Rot++;
        // LastBurn only ever rises, so clearing a tile never shortens the chunk's burnt window.
        if (t.BurntAt > c.LastBurn) c.LastBurn = t.BurntAt;
        c.Tiles[i] = t;
        ChangeCount++;
    }

    /// <summary>
    /// Frees the empty chunks whose burnt window has passed.
    /// </summary>
    public void FreeEmpty(long tick)
    {
        bool freed = false;
        // Walking backwards lets RemoveAt run without skipping the next chunk.
        for (int k = Chunks.Count - 1; k >= 0; k--)
        {
            var c = Chunks[k];
            // A chunk is kept while any tile is live or within 6000 ticks of its last burn. With
            // LastBurn 1000, tick 6999 keeps it and tick 7000 frees it; a LastBurn of 0 means the
            // chunk was never burnt.
            if (c.Live > 0 || (c.LastBurn != 0 && tick - c.LastBurn < 6000)) continue;
            Chunks.RemoveAt(k);
            _spare.Push(c);
            freed = true;
        }
        if (freed) { Reindex(); ChangeCount++; }
    }

    private void Reindex()
    {
        _index.AsSpan().Fill(-1);
        for (int k = 0; k < Chunks.Count; k++) _index[Chunks[k].Cell] = (short)k;
    }

    /// <summary>Grows the mark arrays to hold at least this many slots.</summary>
    public void GrowMarks(int slots)
    {
        if (MarkGen.Length >= slots) return;
        // Capacity at least doubles: a length of 8 asked for 9 becomes 16, and asked for 40
        // becomes 40.
        int cap = IntMath.Max(slots, MarkGen.Length * 2);
        Array.Resize(ref MarkGen, cap);
        Array.Resize(ref WetUntil, cap);
        Array.Resize(ref RotUntil, cap);
    }

    public void Write(SimWriter w)
    {
        w.WriteInt32(RefusedCount);
        w.WriteBool(FloorsLaid);
        w.WriteInt32(Chunks.Count);
        foreach (var c in Chunks)
        {
            w.WriteInt32(c.Cell);
            // Tiles are counted first so the count can be written ahead of them.
            int n = 0;
            foreach (ref readonly var t in c.Tiles.AsSpan()) if (!t.IsEmpty) n++;
            w.WriteInt32(n);
            for (int i = 0; i < c.Tiles.Length; i++)
            {
                ref readonly var t = ref c.Tiles[i];
                if (t.IsEmpty) continue;
                w.WriteInt32(i);
                w.WriteByte((byte)t.Type);
                w.WriteByte(t.RotUnder ? (byte)1 : (byte)0);
                w.WriteInt64(t.Since);
                w.WriteInt64(t.Expiry);
                w.WriteInt64(t.BurntAt);
            }
        }
        int held = 0;
        // Slots whose generation is 0 count as unheld and are not saved.
        for (int i = 0; i < MarkGen.Length; i++)
            if (MarkGen[i] != 0) held++;
        w.WriteInt32(held);
        for (int i = 0; i < MarkGen.Length; i++)
        {
            if (MarkGen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(MarkGen[i]);
            w.WriteInt64(WetUntil[i]);
            w.WriteInt64(RotUntil[i]);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("surfaces", version, SaveVersion, SaveVersion);
        RefusedCount = r.ReadInt32();
        FloorsLaid = r.ReadBool();
        int n = r.ReadInt32();
        if (n < 0 || n > 64) throw new SimFormatException("surfaces save: bad chunk count");
        // The current chunks go back to the spare stack before loading, so their objects are
        // reused.
        foreach (var c in Chunks) _spare.Push(c);
        Chunks.Clear();
        int prev = -1;
        for (int k = 0; k < n; k++)
        {
            int cell = r.ReadInt32();
            // Cells must strictly increase and stay below 1024, which keeps Chunks sorted the way
            // Ensure does and rules out duplicates.
            if (cell <= prev || cell >= 1024)
                throw new SimFormatException("surfaces save: cells out of order");
            prev = cell;
            var c = _spare.Count > 0 ? _spare.Pop() : new SurfaceChunk();
            c.Reset(cell);
            Chunks.Add(c);
            int held = r.ReadInt32();
            if (held < 0 || held > 4096) throw new SimFormatException("surfaces save: bad tile count");
            int last = -1;
            for (int h = 0; h < held; h++)
            {
                int i = r.ReadInt32();
                if (i <= last || i >= 4096)
                    throw new SimFormatException("surfaces save: tiles out of order");
                last = i;
                var t = new SurfaceTile
                {
                    Type = (SurfaceType)r.ReadByte(),
                    RotUnder = r.ReadByte() != 0,
                    Since = r.ReadInt64(),
                    Expiry = r.ReadInt64(),
                    BurntAt = r.ReadInt64(),
                };
                if ((byte)t.Type > 4) throw new SimFormatException("surfaces save: bad type");
                // Writing through Set onto the reset chunk rebuilds Live, Rot and LastBurn from
                // the loaded tiles.
                Set(c, i, t);
            }
        }
        Reindex();
        // Only generations are cleared; WetUntil and RotUntil keep their older values for slots
        // that are not in the save.
        Array.Clear(MarkGen);
        int m = r.ReadInt32();
        if (m < 0 || m > 1048576) throw new SimFormatException("surfaces save: bad mark count");
        for (int k = 0; k < m; k++)
        {
            int i = r.ReadInt32();
            if (i < 0 || i >= 1048576) throw new SimFormatException("surfaces save: bad mark index");
            // The arrays grow as each index is read, so they end at least one longer than the
            // largest saved index.
            GrowMarks(i + 1);
            MarkGen[i] = r.ReadUInt32();
            WetUntil[i] = r.ReadInt64();
            RotUntil[i] = r.ReadInt64();
        }
        // ChangeCount is not in the save and restarts at 1 after a load.
        ChangeCount = 1;
    }
}
