using System;
using System.Collections.Generic;
using System.Linq;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Talents and ability bars — per-character, two build slots.</summary>
internal sealed class TalentTable : ITalentView, ITalentsSection, ICharacterSection
{
    public const int SaveVersion = 2;
    public const ushort SectionVersion = 1;

    public TalentRulesDef RulesDef = TalentRulesDef.None;
    public TalentNode[] NodeList = [];
    public uint[] Trees = [];
    private int[] _effectNode = [];

    private int N => NodeList.Length;

    public void SetDefs(DefDb defs)
    {
        if (defs.TryGet<TalentRulesDef>("talents", "base:talents", out var rules))
            RulesDef = rules;
        else if (defs.Count > 0)
            throw new InvalidOperationException("talents: the packs define no base:talents");

        List<TalentTreeDef> trees = new(defs.All<TalentTreeDef>("talents"));
        // Trees are ordered by ordinal id, so tree indices do not depend on the order the packs
        // list them.
        trees.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        Trees = new uint[trees.Count];
        List<TalentNode> all = [];
        for (int ti = 0; ti < trees.Count; ti++)
        {
            Trees[ti] = trees[ti].Hash;
            foreach (TalentNodeDef def in trees[ti].Nodes)
                all.Add(new TalentNode(def, trees[ti].Hash, ti));
        }
        // With no defs at all, RulesDef stays None and empty tables load without error.
        foreach (TalentTreeDef tree in trees)
            if (tree.Tiers > RulesDef.TierLevels.Count && defs.Count > 0)
                throw new InvalidOperationException(
                    $"talents: tree {tree.Id} has {tree.Tiers} tiers, the rules gate {RulesDef.TierLevels.Count}");
        // The 512 cap is also the largest per-slot entry count that SliceParses accepts.
        if (all.Count > 512)
            throw new InvalidOperationException($"talents: {all.Count} nodes, at most {512}");
        // Nodes are kept sorted by hash so NodeIndex can binary-search them. A repeated hash would
        // make that lookup ambiguous, so it is rejected here.
        all.Sort((a, b) => a.Def.Hash.CompareTo(b.Def.Hash));
        for (int i = 1; i < all.Count; i++)
            if (all[i].Def.Hash == all[i - 1].Def.Hash)
                throw new InvalidOperationException($"talents: nodes {all[i].Def.Id} and {all[i - 1].Def.Id} share a hash");
        NodeList = all.ToArray();
        int maxEffect = 0;
        foreach (TalentNode n in NodeList) maxEffect = IntMath.Max(maxEffect, (byte)n.Def.Effect + 1);
        // This maps an effect's byte value to the single node that owns it, or -1 when no node
        // does. Each effect may have at most one owner.
        _effectNode = new int[maxEffect];
        Array.Fill(_effectNode, -1);
        for (int i = 0; i < NodeList.Length; i++)
        {
            var eff = NodeList[i].Def.Effect;
            if (eff == TalentEffect.None) continue;
            if (_effectNode[(byte)eff] >= 0)
                throw new InvalidOperationException($"talents: nodes {NodeList[i].Def.Id} and {NodeList[_effectNode[(byte)eff]].Def.Id} share effect {eff}");
            _effectNode[(byte)eff] = i;
        }
    }

    /// <summary>The index of the node with <paramref name="hash"/>, or -1.</summary>
    public int NodeIndex(uint hash)
    {
        int lo = 0, hi = NodeList.Length - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            uint h = NodeList[mid].Def.Hash;
            if (h == hash) return mid;
            if (h < hash) lo = mid + 1; else hi = mid - 1;
        }
        return -1;
    }

    #region Per-Thing columns

    private const int Attrs = 4;
    private const int BarN = 4;
    private const int K = 2;

    public uint[] Gen = [];
    public byte[] ActiveCol = [];       // which build slot is equipped
    public long[] SwitchedAt = [];      // tick of the last switch, or a far-past sentinel when it has never switched

    public int[] AttrCol = [];                                        // [(2i + k)*4 + attr]
    public byte[] RankCol = [];                                       // [(2i + k)*N + node]
    public long[] ReadyCol = [];                                      // [i*N + node] → event time
    public byte[] BarKind = [];                                       // [(2i + k)*4 + slot]
    public uint[] BarValue = [];

    public int Slots; // one past the last live row

    /// <summary>The kernel's clock for presentation queries.</summary>
    public long Now;

    public readonly List<SimEvent> Journal = [];

    /// <summary>The staged cast's rune and the weapon it reads, by activator index.</summary>
    public RuneDef[] CastOf = [];
    public string[] CastWeapon = [];

    /// <summary>
    /// Generation 0 marks a dead row and never matches. The uint compare also rejects a negative
    /// index.
    /// </summary>
    public bool Has(int i, uint generation) => generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;

    /// <summary>
    /// An existing row with the same generation is returned untouched. Any other row is cleared and
    /// takes the new generation.
    /// </summary>
    public int Ensure(EntityId e)
    {
        int i = (int)e.Index;
        if (Has(i, e.Generation)) return i;
        if (i >= Gen.Length)
        {
            // The rank and cooldown columns use N as their stride, so SetDefs must run before any
            // row exists.
            int cap = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, cap);
            EntityColumns.Grow(ref ActiveCol, cap);
            EntityColumns.Grow(ref SwitchedAt, cap);
            EntityColumns.Grow(ref AttrCol, cap * K * Attrs);
            EntityColumns.Grow(ref RankCol, cap * K * IntMath.Max(1, N));
            EntityColumns.Grow(ref BarKind, cap * K * BarN);
            EntityColumns.Grow(ref BarValue, cap * K * BarN);
            EntityColumns.Grow(ref ReadyCol, cap * IntMath.Max(1, N));
        }
        Gen[i] = e.Generation;
        Clear(i);
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    private void Clear(int i)
    {
        // The sentinel is a quarter of long.MinValue, which leaves room to add BuildSwitchTicks
        // without overflowing.
        ActiveCol[i] = 0; SwitchedAt[i] = long.MinValue / 4;
        for (int k = 0; k < K; k++) ClearSlot(i, k);
        if (N > 0) ReadyCol.AsSpan(i * N, N).Clear();
    }

    public void ClearSlot(int i, int s)
    {
        AttrCol.AsSpan(AttrAt(i, s, 0), Attrs).Clear();
        if (N > 0) RankCol.AsSpan(RankAt(i, s, 0), N).Clear();
        BarKind.AsSpan(BarAt(i, s, 0), BarN).Clear();
        BarValue.AsSpan(BarAt(i, s, 0), BarN).Clear();
    }

    public void Remove(int i)
    {
        Clear(i);
        Gen[i] = 0;
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    #endregion
    #region Index arithmetic

    /// <summary>
    /// Two slots per row and four attributes per slot. For example, i=3, s=1, a=2 gives (6+1)*4+2 =
    /// 30.
    /// </summary>
    public static int AttrAt(int i, int s, int a) => (i * 2 + s) * 4 + a;

    /// <summary>
    /// With N=10, i=3, s=1, n=4 gives 7*10+4 = 74.
    /// </summary>
    public int RankAt(int i, int s, int n) => (i * 2 + s) * N + n;

    public static int BarAt(int i, int s, int b) => (i * 2 + s) * 4 + b;

    #endregion
    #region Reads

    // ITalentView

    public AttributeSpread SpreadOf(int i, int s)
    {
        int at = AttrAt(i, s, 0);
        return new AttributeSpread(AttrCol[at], AttrCol[at + 1], AttrCol[at + 2], AttrCol[at + 3]);
    }

    /// <summary>The points a slot has placed — recomputed from the ranks, nothing cached.</summary>
    public int Spent(int i, int s)
    {
        int n = 0;
        for (int k = 0; k < N; k++) n += RankCol[RankAt(i, s, k)];
        return n;
    }

    /// <summary>The points a slot has placed in a tree's tiers lower than <paramref name="tier"/>,
    /// as if the node at <paramref name="less"/> had one rank fewer.</summary>
    public int SpentBelow(int i, int s, int tree, int tier, int less = -1)
    {
        int n = 0;
        for (int k = 0; k < N; k++)
            if (NodeList[k].TreeIndex == tree && NodeList[k].Def.Tier < tier)
                n += RankCol[RankAt(i, s, k)] - (k == less ? 1 : 0);
        return n;
    }

    /// <summary>True when every occupied tier's prerequisite is met, as if the node at
    /// <paramref name="less"/> had one rank fewer (<c>-1</c>: no adjustment).</summary>
    public bool GatesHold(int i, int s, int less = -1)
    {
        var gates = RulesDef.TierPoints;
        for (int k = 0; k < N; k++)
        {
            int r = RankCol[RankAt(i, s, k)] - (k == less ? 1 : 0);
            if (r <= 0) continue;
            int tier = NodeList[k].Def.Tier;
            // Tiers are 1-based against TierPoints, and a tier beyond the gate list always fails.
            if (tier > gates.Count || SpentBelow(i, s, NodeList[k].TreeIndex, tier, less) < gates[tier - 1]) return false;
        }
        return true;
    }

    public TalentRulesDef Rules => RulesDef;
    public IReadOnlyList<TalentNode> Nodes => NodeList;

    // ITalentView — the per-slot read side. An entity with no row reads none of it.

    public int ActiveSlot(EntityId e) => Has((int)e.Index, e.Generation) ? ActiveCol[(int)e.Index] : 0;

    public AttributeSpread Spread(EntityId e, int slot) =>
        (uint)slot < (uint)K && Has((int)e.Index, e.Generation) ? SpreadOf((int)e.Index, slot) : AttributeSpread.None;

    public int Rank(EntityId e, int slot, uint node)
    {
        int n = NodeIndex(node);
        return n < 0 || (uint)slot >= (uint)K || !Has((int)e.Index, e.Generation)
            ? 0 : RankCol[RankAt((int)e.Index, slot, n)];
    }

    /// <summary>The equipped slot's compiled ranking for <paramref name="effect"/> (a passive's value
    /// or an active's cost, by the effect's own kind) — 0 unranked or when nobody owns the effect.</summary>
    public int Passive(EntityId e, TalentEffect effect)
    {
        // An effect whose byte is past the table has no owner. Only the equipped slot is read.
        int s = (int)e.Index, n = (byte)effect < _effectNode.Length ? _effectNode[(byte)effect] : -1;
        return n < 0 || !Has(s, e.Generation) ? 0 : NodeList[n].Def.ValueAt(RankCol[RankAt(s, ActiveCol[s], n)]);
    }

    public int TalentPointsSpent(EntityId e, int slot) =>
        (uint)slot < (uint)K && Has((int)e.Index, e.Generation) ? Spent((int)e.Index, slot) : 0;

    public AbilityBinding Bar(EntityId e, int slot, int barSlot)
    {
        if ((uint)slot >= (uint)K
            || (uint)barSlot >= (uint)BarN || !Has((int)e.Index, e.Generation)) return AbilityBinding.Empty;
        int at = BarAt((int)e.Index, slot, barSlot);
        return new AbilityBinding((AbilityKind)BarKind[at], BarValue[at]);
    }

    public long SwitchReadyTick(EntityId e) =>
        !Has((int)e.Index, e.Generation) || SwitchedAt[(int)e.Index] == long.MinValue / 4
            ? long.MinValue / 4
            : SwitchedAt[(int)e.Index] + RulesDef.BuildSwitchTicks;

    // ICharacterSection — the talent state blob

    /// <summary>This section's wire id.</summary>
    public ushort SectionId => 16;

    /// <summary>This build's section version.</summary>
    public ushort Version => SectionVersion;

    /// <summary>Oldest version of this section the importer understands; no migration yet.</summary>
    public ushort OldestVersion => SectionVersion;

    /// <summary>What is left of a switch's standing-down window, in ticks.</summary>
    public int TicksLeft(int i, long tick)
    {
        if (SwitchedAt[i] == long.MinValue / 4) return 0;
        long left = SwitchedAt[i] + RulesDef.BuildSwitchTicks - tick;
        // The clamp keeps the result within one window, so the int cast cannot overflow. For
        // example, switched at 100 with a 50-tick window, at tick 120 this gives 30.
        return left <= 0 ? 0 : (int)IntMath.Min(left, RulesDef.BuildSwitchTicks);
    }

    /// <summary>Serializes one character's talent state: the equipped slot, what is left of the
    /// switch window, then each build slot in slot order.</summary>
    public bool Export(EntityId e, SimWriter w)
    {
        int i = (int)e.Index;
        if (!Has(i, e.Generation)) return false;
        // The header is 1 byte for the slot plus 4 bytes for the ticks left, which is the 5 that
        // SliceParses skips.
        w.WriteByte(ActiveCol[i]);
        w.WriteInt32(TicksLeft(i, Now));
        for (int s = 0; s < K; s++)
        {
            // Attributes are clamped to the u16 range the export format stores.
            for (int a = 0; a < Attrs; a++) w.WriteUInt16((ushort)IntMath.Clamp(AttrCol[AttrAt(i, s, a)], 0, ushort.MaxValue));
            int placed = 0;
            for (int n = 0; n < N; n++) if (RankCol[RankAt(i, s, n)] != 0) placed++;
            // Each slot is 8 bytes of attributes, a 2-byte count, 5 bytes per placed node, then 4
            // bar entries of 5 bytes. Three placed nodes make 8+2+15+20 = 45 bytes.
            w.WriteUInt16((ushort)placed);
            for (int n = 0; n < N; n++)
            {
                byte r = RankCol[RankAt(i, s, n)];
                if (r == 0) continue;
                w.WriteUInt32(NodeList[n].Def.Hash);
                w.WriteByte(r);
            }
            for (int b = 0; b < BarN; b++)
            {
                w.WriteByte(BarKind[BarAt(i, s, b)]);
                w.WriteUInt32(BarValue[BarAt(i, s, b)]);
            }
        }
        return true;
    }

    /// <summary>True when the slice's length and its counts are self-consistent under
    /// <paramref name="version"/> — the shape of <see cref="Import"/>'s reads.
    /// <see cref="Import"/> runs it before reading any slot.</summary>
    public static bool SliceParses(ReadOnlySpan<byte> bytes, ushort version)
    {
        if (version != SectionVersion) return false;
        int at = 5;
        for (int s = 0; s < K; s++)
        {
            if (bytes.Length < at + Attrs * 2 + 2) return false;
            at += Attrs * 2;
            // The count is read low byte first.
            int entries = bytes[at] | (bytes[at + 1] << 8);
            if (entries > 512) return false;
            at += 2 + entries * 5 + BarN * 5;
        }
        return bytes.Length == at;
    }

    /// <summary>Loads a slice into a freshly created row. Stored data is <i>advice</i>:
    /// placements re-validate against the current hash lists, ranks re-clamp, and a slot over
    /// its budgets opens empty.</summary>
    public void Import(int i, ushort version, ReadOnlySpan<byte> bytes, long tick, int level)
    {
        // Clearing comes first, so a slice that fails to parse leaves an empty row.
        Clear(i);
        if (!SliceParses(bytes, version)) return; // decoding, not admission: a malformed slice opens empty
        SimReader r = new(bytes);
        // Any byte other than 1 selects slot 0.
        ActiveCol[i] = (byte)(r.ReadByte() == 1 ? 1 : 0);
        int remaining = IntMath.Clamp(r.ReadInt32(), 0, RulesDef.BuildSwitchTicks);
        // This rebuilds SwitchedAt so that TicksLeft at this tick returns the remaining ticks
        // again. For example, tick 500 with 30 left and a 50-tick window gives 480.
        if (remaining > 0) SwitchedAt[i] = tick + remaining - RulesDef.BuildSwitchTicks;
        for (int s = 0; s < K; s++)
        {
            for (int a = 0; a < Attrs; a++) AttrCol[AttrAt(i, s, a)] = r.ReadUInt16();
            int entries = r.ReadUInt16();
            for (int e = 0; e < entries; e++)
            {
                uint hash = r.ReadUInt32();
                int rank = r.ReadByte();
                // Hashes the current node set no longer has are dropped. For a repeated hash, the
                // last entry wins.
                int node = NodeIndex(hash);
                if (node >= 0) RankCol[RankAt(i, s, node)] = (byte)IntMath.Min(rank, NodeList[node].Def.Ranks);
            }
            // Bars are read after the slot's ranks, because SetBar checks the ranks of this same
            // slot.
            for (int b = 0; b < BarN; b++)
            {
                byte kind = r.ReadByte();
                uint value = r.ReadUInt32();
                SetBar(i, s, b, kind, value);
            }
            // A slot over its budgets, or one whose gates the held points no longer earn,
            // opens empty.
            if (SpreadOf(i, s).Total > RulesDef.AttributePointsAt(level)
                || Spent(i, s) > RulesDef.TalentPointsAt(level) || !GatesHold(i, s))
                ClearSlot(i, s);
        }
    }

    /// <summary>One bar slot from saved advice: what it no longer points at — a node not held,
    /// a socket out of range, an unknown kind — opens empty.</summary>
    private void SetBar(int i, int s, int b, byte kind, uint value)
    {
        // A talent binding must name an Active node that holds a rank in this slot. A rune socket
        // must be 0 to 2.
        bool valid = (AbilityKind)kind switch
        {
            AbilityKind.Talent => NodeIndex(value) is int node and >= 0
                && NodeList[node].Def.Kind == TalentNodeKind.Active
                && RankCol[RankAt(i, s, node)] > 0,
            AbilityKind.RuneSocket => value <= 2u,
            _ => false,
        };
        BarKind[BarAt(i, s, b)] = valid ? kind : (byte)0;
        BarValue[BarAt(i, s, b)] = (uint)(valid ? value : 0);
    }

    /// <summary>
    /// Unlike Export, this is the full snapshot: it writes raw ints, all N ranks and the absolute
    /// SwitchedAt. The node hash list lets Read reject a save from a different node set.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteInt64(Now);
        w.WriteInt32(N);
        for (int n = 0; n < N; n++) w.WriteUInt32(NodeList[n].Def.Hash);
        int count = 0;
        for (int i = 0; i < Slots; i++) if (Gen[i] != 0) count++;
        w.WriteInt32(count);
        // Rows are written in ascending index order, which Read requires.
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            w.WriteByte(ActiveCol[i]);
            w.WriteInt64(SwitchedAt[i]);
            for (int s = 0; s < K; s++)
            {
                for (int a = 0; a < Attrs; a++) w.WriteInt32(AttrCol[AttrAt(i, s, a)]);
                for (int n = 0; n < N; n++) w.WriteByte(RankCol[RankAt(i, s, n)]);
                for (int b = 0; b < BarN; b++)
                {
                    w.WriteByte(BarKind[BarAt(i, s, b)]);
                    w.WriteUInt32(BarValue[BarAt(i, s, b)]);
                }
            }
            WriteReady(w, i);
        }
    }

    private void WriteReady(SimWriter w, int i)
    {
        int filled = 0;
        // A ready time of 0 means no pending cooldown. Only nonzero entries are stored.
        for (int n = 0; n < N; n++) if (ReadyCol[i * N + n] != 0) filled++;
        w.WriteInt32(filled);
        for (int n = 0; n < N; n++)
        {
            if (ReadyCol[i * N + n] == 0) continue;
            w.WriteInt32(n);
            w.WriteInt64(ReadyCol[i * N + n]);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        // Only the current save version is accepted.
        SaveVersions.Check("talents", version, SaveVersion, SaveVersion);
        // Zeroing every generation makes Ensure treat each saved row as new and clear it. Rows
        // missing from the save stay dead.
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();
        Now = r.ReadInt64();
        int n = r.ReadInt32();
        if (n != N) throw new SimFormatException("talents save: a different node set");
        for (int i = 0; i < N; i++)
            if (r.ReadUInt32() != NodeList[i].Def.Hash) throw new SimFormatException("talents save: a different node set");
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("talents save: negative row count");
        int prev = -1;
        for (int x = 0; x < count; x++)
        {
            int i = r.ReadInt32();
            uint gen = r.ReadUInt32();
            if (i <= prev || gen == 0) throw new SimFormatException("talents save: rows out of order or without a generation");
            prev = i;
            Ensure(new EntityId((uint)i, gen));
            ActiveCol[i] = r.ReadByte();
            if (ActiveCol[i] >= K) throw new SimFormatException("talents save: a slot out of range");
            SwitchedAt[i] = r.ReadInt64();
            for (int s = 0; s < K; s++)
            {
                for (int a = 0; a < Attrs; a++) AttrCol[AttrAt(i, s, a)] = r.ReadInt32();
                for (int k = 0; k < N; k++) RankCol[RankAt(i, s, k)] = r.ReadByte();
                for (int b = 0; b < BarN; b++)
                {
                    BarKind[BarAt(i, s, b)] = r.ReadByte();
                    BarValue[BarAt(i, s, b)] = r.ReadUInt32();
                }
            }
            ReadReady(ref r, i);
        }
    }

    private void ReadReady(ref SimReader r, int i)
    {
        int n = r.ReadInt32();
        if (n < 0 || n > N) throw new SimFormatException("talents save: a bad cooldown count");
        for (int k = 0; k < n; k++)
        {
            int node = r.ReadInt32();
            if ((uint)node >= (uint)N) throw new SimFormatException("talents save: a cooldown for no node");
            // Nodes not listed keep the zero that Ensure's clear left.
            ReadyCol[i * N + node] = r.ReadInt64();
        }
    }

    #endregion
}
