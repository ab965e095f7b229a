using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The npcs cluster: the npc rows, the dialogue trees, the per-character standing ledger and the
/// dialogue cursor.
/// </summary>
/// <remarks>
/// An npc row holds the npc's def and its next bark stamp. The cursor lives on the character, not the npc — many
/// characters can hear one npc — so it is two fields here, <c>OpenNpc</c> and <c>OpenNode</c>, with 0 for closed.
///
/// The rank precondition is the higher of flag 1 and <c>Rank</c>; <see cref="RootFor"/> takes the facts the
/// table cannot check itself.
/// </remarks>
internal sealed class NpcTable : INpcView, IStandingSection, ICharacterSection
{
    public const int SaveVersion = 1;
    public const ushort SectionVersion = 1;
    public const int SectionBytes = 16;

    // ---- The npc rows: one per npc entity ---------------------------------------

    /// <summary>The def table sorted by <see cref="NpcDef.Id"/>; every index below is into it.</summary>
    public NpcDef[] Defs = [];
    public SortedDictionary<string, DialogueDef> Trees = new(StringComparer.Ordinal);

    public uint[] NpcGen = [];
    public int[] NpcDefIndex = [];
    public long[] NextBark = [];
    public int NpcSlots;

    // ---- The character rows: lazy, one per character that has one ---------------------------------------

    public uint[] Gen = [];
    public int[] Player = [];
    /// <summary>The ledger, four faction ints per slot, clamped to ±1000.</summary>
    public int[] StandingCol = [];

    /// <summary>The character's origin, 0 = none.</summary>
    public byte[] Origin = [];
    /// <summary>The written-down rank.</summary>
    public byte[] Rank = [];
    /// <summary>Whether the character carries a folk charm (precondition <c>HasFolkCharm</c>).</summary>
    public bool[] Charm = [];
    /// <summary>The cursor: the npc entity the character is talking to.</summary>
    public EntityId[] OpenNpc = [];
    /// <summary>The cursor's node, 0 = closed.</summary>
    public int[] OpenNode = [];
    /// <summary>The cursor's sequence byte.</summary>
    public byte[] Seq = [];
    public int Slots;

    public readonly List<uint> SpawnedZones = [];

    /// <summary>Never persisted; a load clears it.</summary>
    public readonly List<SimEvent> Journal = [];

    public void SetDefs(DefDb defs)
    {
        var npcs = defs.All<NpcDef>("npcs");
        Defs = new NpcDef[npcs.Count];
        for (var i = 0; i < npcs.Count; i++) Defs[i] = npcs[i];
        // Ordinal sorting gives the same order on every machine, so a def's index depends only on
        // the def set. Saves store the def hash rather than this index.
        Array.Sort(Defs, static (a, b) => string.CompareOrdinal(a.Id, b.Id));
        Trees.Clear();
        foreach (var tree in defs.All<DialogueDef>("npcs")) Trees[tree.Id] = tree;
    }

    /// <summary>
    /// Generation 0 marks an empty slot, so a default EntityId is never an npc. The slot must also
    /// lie below NpcSlots.
    /// </summary>
    public bool IsNpc(EntityId e) => e.Generation != 0 && e.Index < (uint)NpcSlots && NpcGen[(int)e.Index] == e.Generation;

    /// <summary>The def of the npc in this slot, or null when the slot's generation does not match.</summary>
    public NpcDef? NpcAt(int index, uint generation) =>
        generation != 0 && (uint)index < (uint)NpcSlots && NpcGen[index] == generation ? Defs[NpcDefIndex[index]] : null;

    public void AddNpc(EntityId e, int def, long nextBark)
    {
        var slot = (int)e.Index;
        if (slot >= NpcGen.Length)
        {
            var cap = EntityColumns.GrownCapacity(NpcGen.Length, slot);
            EntityColumns.Grow(ref NpcGen, cap);
            EntityColumns.Grow(ref NpcDefIndex, cap);
            EntityColumns.Grow(ref NextBark, cap);
        }
        NpcGen[slot] = e.Generation;
        NpcDefIndex[slot] = def;
        NextBark[slot] = nextBark;
        // NpcSlots stays one past the highest live slot, so loops over it never need the array
        // lengths.
        if (slot >= NpcSlots) NpcSlots = slot + 1;
    }

    public void RemoveNpc(int i)
    {
        // Zeroing the generation frees the slot. Trailing free slots are then trimmed so NpcSlots
        // again ends at the last live npc.
        NpcGen[i] = 0;
        NpcDefIndex[i] = 0;
        NextBark[i] = 0;
        while (NpcSlots > 0 && NpcGen[NpcSlots - 1] == 0) NpcSlots--;
    }

    // ---- Dialogue ---------------------------------------

    public DialogueDef? TreeOf(NpcDef npc)
    {
        return Trees.TryGetValue(npc.Dialogue, out DialogueDef? tree) ? tree : null;
    }

    // ---- The character rows: lazy ---------------------------------------

    public bool Has(int index, uint generation) => generation != 0 && (uint)index < (uint)Slots && Gen[index] == generation;

    /// <summary>
    /// On an existing row, player 0 leaves the stored player untouched. A new row takes the given
    /// player, even 0.
    /// </summary>
    public int Ensure(EntityId e, int player)
    {
        var slot = (int)e.Index;
        if (Has(slot, e.Generation))
        {
            if (player != 0) Player[slot] = player;
            return slot;
        }
        if (slot >= Gen.Length)
        {
            var cap = EntityColumns.GrownCapacity(Gen.Length, slot);
            EntityColumns.Grow(ref Gen, cap);
            EntityColumns.Grow(ref Player, cap);
            // The ledger holds four ints per character, so it grows four times as far as the other
            // columns.
            EntityColumns.Grow(ref StandingCol, cap * 4);
            EntityColumns.Grow(ref Origin, cap);
            EntityColumns.Grow(ref Rank, cap);
            EntityColumns.Grow(ref Charm, cap);
            EntityColumns.Grow(ref OpenNpc, cap);
            EntityColumns.Grow(ref OpenNode, cap);
            EntityColumns.Grow(ref Seq, cap);
        }
        // A fresh slot may still hold what the last character left: a corpsed character on a survived body, a save
        // this world is loading into.
        Clear(slot);
        Gen[slot] = e.Generation;
        Player[slot] = player;
        if (slot >= Slots) Slots = slot + 1;
        return slot;
    }

    /// <summary>The slot's content back to the construction default.</summary>
    private void Clear(int i)
    {
        Gen[i] = 0;
        Player[i] = 0;
        Array.Clear(StandingCol, i * 4, 4);
        Origin[i] = 0;
        Rank[i] = 0;
        Charm[i] = false;
        OpenNpc[i] = EntityId.None;
        OpenNode[i] = 0;
        Seq[i] = 0;
    }

    public void Remove(int i)
    {
        Clear(i);
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    // ---- Dialogue cursor ---------------------------------------

    /// <summary>The character's open conversation, or false when it is closed or there is no such character.</summary>
    public bool OpenDialogue(EntityId character, out EntityId npc, out int node, out byte seq)
    {
        var slot = (int)character.Index;
        // OpenNode 0 means closed, so any OpenNpc stored beside a 0 node is ignored.
        if (Has(slot, character.Generation) && OpenNode[slot] != 0)
        {
            npc = OpenNpc[slot];
            node = OpenNode[slot];
            seq = Seq[slot];
            return true;
        }
        npc = EntityId.None;
        node = 0;
        seq = 0;
        return false;
    }

    // ---- Standing ---------------------------------------

    /// <summary>0 for a character with no row, and for a faction outside the ledger.</summary>
    public int Standing(EntityId character, Faction faction)
    {
        var slot = (int)character.Index;
        // Factions 1 to 4 map to ledger positions 0 to 3. For example, slot 5 and faction 3 read
        // StandingCol[5 * 4 + 2] = StandingCol[22].
        if (!Has(slot, character.Generation) || (byte)faction < 1 || (byte)faction > 4) return 0;
        return StandingCol[slot * 4 + (byte)faction - 1];
    }

    /// <remarks>Clamped to ±1000, also on a load.</remarks>
    public void SetStanding(int i, Faction faction, int value)
        => StandingCol[i * 4 + (byte)faction - 1] = IntMath.Clamp(value, -1000, 1000);

    // ---- Conditions ---------------------------------------

    public bool Holds(EntityId character, DialogueCondition when, in DialogueFacts facts = default)
    {
        var slot = (int)character.Index;
        var present = Has(slot, character.Generation);
        // A character with no row reads standing 0, so StandingAtLeast with B ≤ 0 holds even then.
        // Origin and HasFolkCharm need a row.
        return when.Kind switch
        {
            DialogueConditionKind.Always => true,
            DialogueConditionKind.StandingAtLeast => Standing(character, (Faction)(byte)when.A) >= when.B,
            DialogueConditionKind.Origin => present && Origin[slot] == when.A,
            // Flag 1 counts as rank 1: the written-down Rank or that, whichever is higher.
            DialogueConditionKind.StokerRankAtLeast => IntMath.Max(
                present ? Rank[slot] : 0,
                facts.Holds(character, new DialogueCondition(DialogueConditionKind.Flag, 1, 0)) ? 1 : 0) >= when.A,
            DialogueConditionKind.HasFolkCharm => present && Charm[slot],
            _ => facts.Holds(character, when)
        };
    }

    /// <summary>The first root whose precondition holds, or 0.</summary>
    public int RootFor(EntityId character, DialogueDef tree, in DialogueFacts facts)
    {
        // Roots are tried in tree order and the first match wins. A root with no node is skipped.
        foreach (var root in tree.Roots)
        {
            var node = tree.Node(root);
            if (node is not null && Holds(character, node.When, facts)) return root;
        }
        return 0;
    }

    // ---- Persistence ----

    public ushort SectionId => 11;
    public ushort Version => SaveVersion;
    public ushort OldestVersion => 1;

    public bool Export(EntityId e, SimWriter w)
    {
        var slot = (int)e.Index;
        // Nothing is written for a character without a row, and false reports that.
        if (!Has(slot, e.Generation)) return false;
        for (var f = 0; f < 4; f++) w.WriteInt32(StandingCol[slot * 4 + f]);
        return true;
    }

    /// <remarks>
    /// Four ints, in faction order. A section this build cannot read leaves the ledger zeroed.
    /// </remarks>
    public void Import(int i, ushort version, ReadOnlySpan<byte> bytes)
    {
        // The ledger is cleared before the check, so a rejected section still leaves zeros rather
        // than the slot's old values.
        Array.Clear(StandingCol, i * 4, 4);
        // SectionBytes is exactly four Int32 values, 4 × 4 = 16 bytes. Any other length or version
        // is dropped whole.
        if (version != SectionVersion || bytes.Length != SectionBytes) return;
        var r = new SimReader(bytes);
        // Going through SetStanding clamps imported values to ±1000.
        for (var f = 1; f <= 4; f++) SetStanding(i, (Faction)f, r.ReadInt32());
    }

    public void Write(SimWriter w)
    {
        w.WriteInt32(SpawnedZones.Count);
        foreach (var ix in SpawnedZones) w.WriteUInt32(ix);
        // Row: i32 slot, u32 gen, u32 def data hash, i64 next bark, in slot order. The hash catches a removed def
        // before it becomes another def's index.
        var npcRows = 0;
        // The row count is written before the rows because Read needs it first.
        for (var i = 0; i < NpcSlots; i++) if (NpcGen[i] != 0) npcRows++;
        w.WriteInt32(npcRows);
        for (var i = 0; i < NpcSlots; i++)
        {
            if (NpcGen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(NpcGen[i]);
            // The index shifts whenever the sorted def set changes. The hash lets Read find the
            // def again or fail.
            w.WriteUInt32(Defs[NpcDefIndex[i]].Hash);
            w.WriteInt64(NextBark[i]);
        }
        // Row: i32 slot, u32 gen, i32 player, 4 × i32 standing, u8 Origin, u8 Rank, u8 Charm, entity open, i32 node,
        // u8 seq, in slot order.
        var rows = 0;
        for (var i = 0; i < Slots; i++) if (Gen[i] != 0) rows++;
        w.WriteInt32(rows);
        for (var i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            w.WriteInt32(Player[i]);
            for (var f = 0; f < 4; f++) w.WriteInt32(StandingCol[i * 4 + f]);
            w.WriteByte(Origin[i]);
            w.WriteByte(Rank[i]);
            w.WriteBool(Charm[i]);
            w.WriteEntity(OpenNpc[i]);
            w.WriteInt32(OpenNode[i]);
            w.WriteByte(Seq[i]);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        // SaveVersion is passed as both bounds.
        SaveVersions.Check("npcs", version, SaveVersion, SaveVersion);
        SpawnedZones.Clear();
        // Only the generations are cleared. AddNpc overwrites the other npc columns for every
        // loaded row, and slots left at generation 0 are never read.
        Array.Clear(NpcGen);
        NpcSlots = 0;
        // With every generation at 0, Ensure takes the fresh-row path for each loaded character
        // and clears the slot's stale columns.
        Array.Clear(Gen);
        Slots = 0;
        // A load starts the stream over; a predecessor's events do not arrive in this world's batch.
        Journal.Clear();
        var zoneCount = r.ReadInt32();
        // A negative count would silently read nothing, so it is rejected as a corrupt stream.
        if (zoneCount < 0) throw new SimFormatException("npcs save: negative zone count");
        for (var z = 0; z < zoneCount; z++) SpawnedZones.Add(r.ReadUInt32());
        var npcCount = r.ReadInt32();
        if (npcCount < 0) throw new SimFormatException("npcs save: negative npc count");
        var prevIndex = -1;
        for (var n = 0; n < npcCount; n++)
        {
            var index = r.ReadInt32();
            var gen = r.ReadUInt32();
            var hash = r.ReadUInt32();
            var next = r.ReadInt64();
            // Indices must strictly rise, which also rejects a duplicate slot. Generation 0 would
            // load as an empty slot.
            if (index <= prevIndex || gen == 0) throw new SimFormatException("npcs save: npc rows out of order or without a generation");
            prevIndex = index;
            // The first def with a matching hash is used. This is a linear scan per row.
            var def = Array.FindIndex(Defs, d => d.Hash == hash);
            if (def < 0) throw new SimFormatException("npcs save: an npc whose def is gone");
            AddNpc(new EntityId((uint)index, gen), def, next);
        }
        var count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("npcs save: negative character count");
        prevIndex = -1;
        for (var n = 0; n < count; n++)
        {
            var index = r.ReadInt32();
            var gen = r.ReadUInt32();
            if (index <= prevIndex || gen == 0) throw new SimFormatException("npcs save: character rows out of order or without a generation");
            prevIndex = index;
            // Ensure takes the saved player and returns the slot the remaining fields are read
            // into.
            var i = Ensure(new EntityId((uint)index, gen), r.ReadInt32());
            for (var f = 1; f <= 4; f++) SetStanding(i, (Faction)f, r.ReadInt32());
            Origin[i] = r.ReadByte();
            Rank[i] = r.ReadByte();
            Charm[i] = r.ReadBool();
            OpenNpc[i] = r.ReadEntity();
            OpenNode[i] = r.ReadInt32();
            Seq[i] = r.ReadByte();
        }
    }
}
