/*
 * Holds per-entity skill XP and gather state in parallel arrays indexed by entity slot, plus
 * per-node arrays for gather nodes (kind hash, charges, respawn tick, body entity) and a map from
 * body slot back to node. SetDefs has to run first: it fixes the skill order and the XP stride S,
 * and it sorts node kinds for KindOf's binary search. Spawn opens the nodes and issues a body
 * command for each one, and TakeCharge and Respawn cycle their charges. Write saves the nodes and
 * then the occupied rows, and Read checks indices, generations, node kinds and gather targets as
 * it loads. Export and Import key skills by hash, so a slice still loads after the skill set
 * changes.
 */
namespace Calrivan.World.Modules;

using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

/// <summary>
/// The character sheet's skill columns, the gather ritual, and the node bodies.
/// </summary>
internal sealed class SkillsTable : ISkillsView, ISkillsSection, ICharacterSection
  {
    /// <summary>
    /// Read passes this value as both bounds to SaveVersions.Check.
    /// </summary>
    public const int SaveVersion = 4;
    public const ushort SectionVersion = 1;
    /// <summary>
    /// Each skill entry in the export slice is a 4-byte hash, 4-byte XP and 1-byte level.
    /// </summary>
    public const int SectionEntryBytes = 9;
    /// <summary>
    /// Slots is one past the highest occupied row. Remove trims it back past empty trailing rows.
    /// </summary>
    public int Slots;
    public bool Spawned;
    public SkillDef[] Defs = [];
    public NodeKindDef[] Kinds = [];

    private int S => Defs.Length;

    /// <summary>
    /// The definitions, sorted — the XP column's stride, and the nodes' hash order.
    /// </summary>
    public void SetDefs(DefDb defs)
    {
        var skills = defs.All<SkillDef>("skills");
        Defs = new SkillDef[skills.Count];
        for (var i = 0; i < skills.Count; i++)
        {
            Defs[i] = skills[i];
        }

        // Sorting by Id with an ordinal compare fixes each skill's XP column by name rather than
        // by load order.
        Array.Sort(Defs, static (a, b) => string.CompareOrdinal(a.Id, b.Id));
        var nodes = defs.All<NodeKindDef>("skills");
        Kinds = new NodeKindDef[nodes.Count];
        for (var i = 0; i < nodes.Count; i++)
        {
            Kinds[i] = nodes[i];
        }

        // KindOf's binary search depends on this ascending hash order.
        Array.Sort(Kinds, static (a, b) => a.Hash.CompareTo(b.Hash));
    }

    /// <summary>
    /// Binary search over Kinds, returning null when the hash is absent. With hashes [5, 9, 20] and
    /// a search for 9, the first midpoint is 1, which matches at once.
    /// </summary>
    public NodeKindDef? KindOf(uint hash)
    {
        var lo = 0;
        var hi = Kinds.Length - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >> 1;
            var at = Kinds[mid].Hash;
            if (at == hash)
            {
                return Kinds[mid];
            }

            if (at < hash)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns -1 for an unknown hash, and Import drops such entries.
    /// </summary>
    public int SkillIndex(uint hash)
    {
        for (var i = 0; i < Defs.Length; i++)
        {
            if (Defs[i].Hash == hash)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Generation per slot, where 0 marks an empty slot. HasRow never matches generation 0.
    /// </summary>
    public uint[] Gen = [];

    /// <summary>Per-row stride is S.</summary>
    public int[] XpCol = [];

    /// <summary>The gather columns, one per potential body slot.</summary>
    public int[] GNode = [];

    public long[] GStartMs = [];
    public int[] GProgress = [];
    public long[] GLastCycle = [];
    public long[] GFloorMs = [];
    public int[] GX = [];
    public int[] GY = [];

    public long[] GUntil = [];

    public bool[] GClean = [];

    /// <summary>Ends slot i's gather.</summary>
    public void StopRow(int i)
    {
        // GNode -1 is what Gathering and Read treat as not gathering.
        GNode[i] = -1;
        GStartMs[i] = GProgress[i] = 0;
        GLastCycle[i] = -1;
        GFloorMs[i] = -2305843009213693952L;
        GClean[i] = false;
        GX[i] = GY[i] = 0;
        GUntil[i] = 0;
    }

    /// <summary>
    /// The unsigned compare rejects both negative i and i &gt;= Slots in one test.
    /// </summary>
    public bool HasRow(int i, uint generation) =>
      generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;

    public int Ensure(EntityId e)
    {
        var i = (int)e.Index;
        if (HasRow(i, e.Generation))
        {
            return i;
        }

        // All the arrays grow together, and XpCol grows to S entries per slot (at least 1), so
        // every row index stays valid in each array.
        if (i >= Gen.Length)
        {
            var cap = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, cap);
            EntityColumns.Grow(ref XpCol, cap * IntMath.Max(1, S));
            EntityColumns.Grow(ref GNode, cap);
            EntityColumns.Grow(ref GStartMs, cap);
            EntityColumns.Grow(ref GProgress, cap);
            EntityColumns.Grow(ref GLastCycle, cap);
            EntityColumns.Grow(ref GFloorMs, cap);
            EntityColumns.Grow(ref GX, cap);
            EntityColumns.Grow(ref GY, cap);
            EntityColumns.Grow(ref GUntil, cap);
            EntityColumns.Grow(ref GClean, cap);
        }

        // A slot that is not live for this generation is taken over and wiped, including any data
        // an older generation left there.
        Gen[i] = e.Generation;
        Clear(i);
        if (i >= Slots)
        {
            Slots = i + 1;
        }

        return i;
    }

    private void Clear(int i)
    {
        if (S > 0)
        {
            Array.Fill(XpCol, 0, i * S, S);
        }

        StopRow(i);
    }

    public void Remove(int i)
    {
        Clear(i);
        Gen[i] = 0;
        // Trims trailing empty slots. With Gen = [3, 0, 5], removing slot 2 leaves Slots at 1.
        while (Slots > 0 && Gen[Slots - 1] == 0)
        {
            Slots--;
        }
    }

    public IReadOnlyList<SkillDef> Skills => Defs;

    /// <summary>
    /// Returns 0 for an out-of-range skill or a missing row.
    /// </summary>
    public int Xp(EntityId entity, int skill) =>
      (uint)skill < (uint)S && HasRow((int)entity.Index, entity.Generation)
        ? XpCol[(int)entity.Index * S + skill]
        : 0;

    /// <summary>
    /// An out-of-range skill reports level 1. Otherwise the level comes from the def's LevelOf on
    /// Xp, which is 0 for a missing row.
    /// </summary>
    public int Level(EntityId entity, int skill) =>
      (uint)skill < (uint)S ? Defs[skill].LevelOf(Xp(entity, skill)) : 1;

    public GatherState Gathering(EntityId entity)
    {
        var i = (int)entity.Index;
        if (!HasRow(i, entity.Generation) || GNode[i] < 0)
        {
            return new GatherState(-1, WorkKind.None, 0, 0);
        }

        // The work kind comes from the node's kind hash, and an unknown kind gives WorkKind.None.
        var kind = KindOf(NodeKind[GNode[i]]);
        return new GatherState(
          GNode[i],
          kind?.Work ?? WorkKind.None,
          GStartMs[i],
          GProgress[i]);
    }

    public readonly List<SimEvent> Journal = [];

    /// <summary>The node columns: themselves, and what the bodies claim.</summary>
    public uint[] NodeKind = [];

    public int[] ChargesCol = [];
    public long[] RespawnAt = [];
    public EntityId[] NodeEntityCol = [];
    /// <summary>
    /// Indexed by the body entity's slot, with -1 wherever no node claims the slot.
    /// </summary>
    public int[] BodyNode = [];

    public ushort SectionId => 9;
    public ushort Version => 1;
    public ushort OldestVersion => 1;

    /// <summary>
    /// A valid slice needs version 1, a leading count of at most 32, and a length of exactly 1 +
    /// count * 9. Three skills make 28 bytes.
    /// </summary>
    public static bool SliceParses(ReadOnlySpan<byte> bytes, ushort version) =>
      version == 1 && bytes.Length >= 1 && bytes[0] <= 32 &&
      bytes.Length == 1 + bytes[0] * SectionEntryBytes;

    /// <summary>'Skill count, then (UInt32 hash, Int32 xp, byte level)'.</summary>
    public bool Export(EntityId e, SimWriter w)
    {
        var i = (int)e.Index;
        if (!HasRow(i, e.Generation))
        {
            return false;
        }

        // The level byte is informational only, because Import skips it and recomputes level from
        // XP.
        w.WriteByte((byte)S);
        for (var s = 0; s < S; s++)
        {
            var xp = XpCol[i * S + s];
            w.WriteUInt32(Defs[s].Hash);
            w.WriteInt32(xp);
            w.WriteByte((byte)Defs[s].LevelOf(xp));
        }

        return true;
    }

    /// <summary>A record-order merge: names unknown by now are dropped, known ones set.</summary>
    public void Import(int i, ushort version, ReadOnlySpan<byte> bytes)
    {
        // Clearing first means an invalid slice leaves the row empty, and skills missing from the
        // slice end at 0 XP.
        Clear(i);
        if (!SliceParses(bytes, version))
        {
            return;
        }

        var r = new SimReader(bytes);
        var n = r.ReadByte();
        for (var j = 0; j < n; j++)
        {
            var hash = r.ReadUInt32();
            var xp = r.ReadInt32();
            r.ReadByte();
            var s = SkillIndex(hash);
            if (s >= 0)
            {
                // Negative XP is stored as 0. If a hash repeats, the later entry wins.
                XpCol[i * S + s] = xp < 0 ? 0 : xp;
            }
        }
    }

    public void Write(SimWriter w)
    {
        // Nodes are written first, then the count of live rows, then each row with its index and
        // generation.
        WriteNodes(w);
        var count = 0;
        for (var i = 0; i < Slots; i++)
        {
            if (Gen[i] != 0)
            {
                count++;
            }
        }

        w.WriteInt32(count);
        for (var i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0)
            {
                continue;
            }

            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            for (var s = 0; s < S; s++)
            {
                w.WriteInt32(XpCol[i * S + s]);
            }

            w.WriteInt32(GNode[i]);
            w.WriteInt64(GStartMs[i]);
            w.WriteInt32(GProgress[i]);
            w.WriteInt64(GLastCycle[i]);
            w.WriteInt64(GFloorMs[i]);
            w.WriteInt32(GX[i]);
            w.WriteInt32(GY[i]);
            w.WriteInt64(GUntil[i]);
            w.WriteBool(GClean[i]);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("skills", version, SaveVersion, SaveVersion);
        // Clearing Gen makes HasRow fail for every slot, so Ensure wipes each row that is loaded
        // and rows absent from the save stay dead. The arrays keep their capacity.
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();
        // Nodes must be read before rows so the GNode bound check uses the loaded node count.
        ReadNodes(ref r);
        var count = r.ReadInt32();
        if (count < 0)
        {
            throw new SimFormatException("skills save: negative row count");
        }

        var prev = -1;
        for (var n = 0; n < count; n++)
        {
            var idx = r.ReadInt32();
            var gen = r.ReadUInt32();
            // Indices must strictly increase from -1, which rules out negative indices and
            // duplicates.
            if (idx <= prev || gen == 0)
            {
                throw new SimFormatException(
                  "skills save: rows out of order or without a generation");
            }

            prev = idx;
            Ensure(new EntityId((uint)idx, gen));
            for (var s = 0; s < S; s++)
            {
                XpCol[idx * S + s] = r.ReadInt32();
            }

            GNode[idx] = r.ReadInt32();
            GStartMs[idx] = r.ReadInt64();
            GProgress[idx] = r.ReadInt32();
            GLastCycle[idx] = r.ReadInt64();
            GFloorMs[idx] = r.ReadInt64();
            GX[idx] = r.ReadInt32();
            GY[idx] = r.ReadInt32();
            GUntil[idx] = r.ReadInt64();
            GClean[idx] = r.ReadBool();
            // A gather target must be -1 or the index of a loaded node.
            if (GNode[idx] < -1 || GNode[idx] >= NodeKind.Length)
            {
                throw new SimFormatException("skills save: a gather on an unknown node");
            }
        }
    }

    public int NodeCount => NodeKind.Length;

    public int Charges(int node) => (uint)node < (uint)ChargesCol.Length ? ChargesCol[node] : 0;

    public int NodeOfBody(int bodyIndex) =>
      (uint)bodyIndex < (uint)BodyNode.Length ? BodyNode[bodyIndex] : -1;

    public EntityId NodeEntity(int node) =>
      (uint)node < (uint)NodeEntityCol.Length ? NodeEntityCol[node] : EntityId.None;

    /// <summary>
    /// Records the link both ways. New BodyNode slots are filled with -1 so unmapped bodies read as
    /// no node. The node index must already be valid for NodeEntityCol.
    /// </summary>
    public void AddNodeBody(int node, EntityId e)
    {
        NodeEntityCol[node] = e;
        var slot = (int)e.Index;
        if (slot >= BodyNode.Length)
        {
            var old = BodyNode.Length;
            EntityColumns.Grow(ref BodyNode, EntityColumns.GrownCapacity(old, slot));
            Array.Fill(BodyNode, -1, old, BodyNode.Length - old);
        }

        BodyNode[slot] = node;
    }

    /// <summary>Open the node columns, one per zone node of the kind
    /// <paramref name="kindOf"/> names, full of charges, each with a body of its own.</summary>
    public void Spawn(CommandContext ctx, Func<int, NodeKindDef> kindOf)
    {
        // Replaces the node arrays with ones sized to the zone's node list. A RespawnAt of 0 means
        // no respawn is pending.
        var nodes = ctx.View<IZoneView>().Zone.Nodes;
        NodeKind = new uint[nodes.Length];
        ChargesCol = new int[nodes.Length];
        RespawnAt = new long[nodes.Length];
        NodeEntityCol = new EntityId[nodes.Length];
        for (var i = 0; i < nodes.Length; i++)
        {
            var kind = kindOf(i);
            NodeKind[i] = kind.Hash;
            ChargesCol[i] = kind.Charges;
            // Each node gets a new entity and an AddBodyCommand at its zone position.
            var e = ctx.Entities.Create();
            ctx.Issue(new AddBodyCommand(e, BodyKind.Node, nodes[i].X, nodes[i].Y));
            AddNodeBody(i, e);
        }
        Spawned = true;
    }

    public void TakeCharge(long tick, int node)
    {
        // The node stays open while charges remain. On reaching zero, a respawn is scheduled
        // RespawnTicks later, or 1 tick later if the kind is unknown. With 1 charge at tick 100
        // and RespawnTicks 30, it empties and respawns at 130.
        if (--ChargesCol[node] > 0)
        {
            return;
        }

        ChargesCol[node] = 0; // never negative
        RespawnAt[node] = tick + (KindOf(NodeKind[node])?.RespawnTicks ?? 1);
    }

    public void Respawn(long tick)
    {
        for (var i = 0; i < ChargesCol.Length; i++)
        {
            // A node refills only when it is empty, has a pending respawn and that tick has
            // arrived. An unknown kind refills to 0, and clearing RespawnAt ends the pending
            // state.
            if (ChargesCol[i] <= 0 && RespawnAt[i] != 0 && tick >= RespawnAt[i])
            {
                ChargesCol[i] = KindOf(NodeKind[i])?.Charges ?? 0;
                RespawnAt[i] = 0;
            }
        }
    }

    private void WriteNodes(SimWriter w)
    {
        w.WriteBool(Spawned);
        w.WriteInt32(NodeKind.Length);
        for (var i = 0; i < NodeKind.Length; i++)
        {
            w.WriteUInt32(NodeKind[i]);
            w.WriteInt32(ChargesCol[i]);
            w.WriteInt64(RespawnAt[i]);
            w.WriteEntity(NodeEntityCol[i]);
        }
    }

    private void ReadNodes(ref SimReader r)
    {
        Spawned = r.ReadBool();
        var n = r.ReadInt32();
        // Node counts outside 0 to 1024 are rejected before any arrays are allocated.
        if (n is < 0 or > 1024)
        {
            throw new SimFormatException("skills save: node count");
        }

        NodeKind = new uint[n];
        ChargesCol = new int[n];
        RespawnAt = new long[n];
        NodeEntityCol = new EntityId[n];
        // BodyNode is rebuilt only from the entities loaded below.
        BodyNode = [];
        for (var i = 0; i < n; i++)
        {
            NodeKind[i] = r.ReadUInt32();
            ChargesCol[i] = r.ReadInt32();
            RespawnAt[i] = r.ReadInt64();
            var entity = r.ReadEntity();
            // Kinds are checked against the current Kinds array, so SetDefs must have run before
            // Read.
            if (KindOf(NodeKind[i]) == null)
            {
                throw new SimFormatException("skills save: a node of an unknown kind");
            }

            // A None entity is stored without claiming any BodyNode slot.
            if (entity.IsNone)
            {
                NodeEntityCol[i] = entity;
            }
            else
            {
                AddNodeBody(i, entity);
            }
        }
    }
  }
