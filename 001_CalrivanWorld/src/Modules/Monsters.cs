/*
 * Defines small value types used inside the monsters module, plus a per-monster row table kept as
 * parallel lists that share one row index. Row finds or appends a monster and grows all three row
 * lists together, so their indexes stay aligned. Write and Read carry the rows and summons, while
 * WriteCalled and ReadCalled carry SummonedThrough and Called as a separate pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using static System.Runtime.CompilerServices.MethodImplOptions;

namespace Calrivan.World.Modules;

internal sealed partial class MonstersModule : IModule
{
    private readonly partial record struct PoiseBlow
    {
        public long Take { get; init; }
        public bool Flinches { get; init; }
        public bool Heavy { get; init; }
        public bool Counter { get; init; }
        public EntityId Attacker { get; init; }
    }

    private readonly ref struct RoomMove
    {
        public readonly ReadOnlySpan<int> Players;
        public readonly int Target;

        public RoomMove(ReadOnlySpan<int> players, int target)
        {
            Players = players;
            Target = target;
        }
    }

    private readonly record struct RoomLanding(MonsterAttack Attack, BossFights.Row Row, int Damage);
}

internal sealed class SowRows
{
    public int Count => Monster.Count;
    /// <summary>
    /// This is a linear scan. An unknown entity gets a new row with RunPillar -1 and no rams.
    /// </summary>
    public int Row(EntityId e) { for (int i = 0; i < Monster.Count; i++) if (Monster[i] == e) return i; Monster.Add(e); RunPillar.Add(-1); RamBits.Add(0); return Monster.Count - 1; }
    /// <summary>
    /// Each pillar owns one 4-bit nibble. For example, pillar 2 reads bits 8–11, so RamBits 0x0300
    /// gives 3.
    /// </summary>
    public int Rams(int row, int pillar) => (RamBits[row] >> (4 * pillar)) & 0xF;
    /// <summary>
    /// Adds 1 into the pillar's nibble by shifting it into place.
    /// </summary>
    public void Ram(int row, int pillar) => RamBits[row] = (ushort)(RamBits[row] + (1 << (4 * pillar)));
    /// <summary>
    /// A pillar counts as broken at two or more rams. For example, rams 2,0,1,3 give mask 0b1001,
    /// which is 9.
    /// </summary>
    public byte BrokenMask(int row) { int m = 0; for (int i = 0; i < 4; i++) if (Rams(row, i) >= 2) m |= 1 << i; return (byte)m; }
    /// <summary>
    /// Drops summons more than 50 ticks older than the new one. A summon at tick 120 removes those
    /// before tick 70.
    /// </summary>
    public void Summon(MonsterSummon s) { Summons.RemoveAll(o => o.Tick < s.Tick - 50); Summons.Add(s); }
    public void Write(SimWriter w)
    {
        w.WriteInt32(Monster.Count);
        // RunPillar is written as a byte, so -1 goes out as 255 and is read back as sbyte -1.
        for (int i = 0; i < Monster.Count; i++) { w.WriteEntity(Monster[i]); w.WriteByte((byte)RunPillar[i]); w.WriteUInt16(RamBits[i]); }
        w.WriteInt32(Summons.Count);
        foreach (var s in Summons) { w.WriteInt64(s.Tick); w.WriteUInt32(s.Slot); w.WriteUInt32(s.Species); w.WriteInt32(s.Count); w.WriteEntity(s.Target); }
    }
    public void Read(ref SimReader r)
    {
        // Clear also resets SummonedThrough and Called, so ReadCalled has to run after Read.
        Clear();
        // Counts outside 0 to 4096 are rejected before any rows are added.
        int m = r.ReadInt32(); if (m < 0 || m > 4096) throw new InvalidOperationException("monsters save: bad sow row count");
        for (int i = 0; i < m; i++) { Monster.Add(r.ReadEntity()); RunPillar.Add((sbyte)r.ReadByte()); RamBits.Add(r.ReadUInt16()); }
        int n = r.ReadInt32(); if (n < 0 || n > 4096) throw new InvalidOperationException("monsters save: bad summon count");
        // The constructor arguments follow the same field order that Write uses.
        for (int i = 0; i < n; i++) Summons.Add(new MonsterSummon(r.ReadInt64(), r.ReadUInt32(), r.ReadUInt32(), r.ReadInt32(), r.ReadEntity()));
    }
    public void Clear() { Monster.Clear(); RunPillar.Clear(); RamBits.Clear(); Summons.Clear(); SummonedThrough = -1; Called.Clear(); }
    public void WriteCalled(SimWriter w) { w.WriteInt64(SummonedThrough); w.WriteInt32(Called.Count); for (int i = 0; i < Called.Count; i++) w.WriteEntity(Called[i]); }
    public void ReadCalled(ref SimReader r)
    {
        SummonedThrough = r.ReadInt64();
        int n = r.ReadInt32(); if (n < 0 || n > 4096) throw new InvalidOperationException("monsters save: bad called-monster count");
        Called.Clear(); for (int i = 0; i < n; i++) Called.Add(r.ReadEntity());
    }
    public readonly List<EntityId> Monster = new();  // one per allocated row, by index
    public readonly List<sbyte> RunPillar = new();  // -1 = no run yet
    public readonly List<ushort> RamBits = new();   // 4 bits per pillar: rams so far
    public readonly List<MonsterSummon> Summons = new();
    public long SummonedThrough = -1;
    public readonly List<EntityId> Called = new();
}
