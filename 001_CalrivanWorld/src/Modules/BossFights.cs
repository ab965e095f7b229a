using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>Committed boss fights: per boss its adds, timeline clocks, wave marks, protect meter, damage-taken percent, phase and hold, with their save image.</summary>
sealed class BossFights
{
    public sealed class Row
    {
        public int Monster;             // the boss.
        public readonly List<int> Adds = new();   // summoned bodies.
        /// <summary>
        /// Adds and AddReserve are parallel lists: entry i of one belongs to entry i of the other,
        /// and Write relies on their counts being equal.
        /// </summary>
        public readonly List<byte> AddReserve = new(); // each add's reserve byte.
        public readonly long[] Clock = new long[Clocks]; // the boss's timeline clocks (0 = stopped).
        public long[] WaveNext = Array.Empty<long>(); // per-wave next mark (0 = stopped); grown by EnsureWaves.
        public long MeterFill, MeterNeed;
        public long OpenUntil;           // the protect window's end tick (0 = closed).
        public int Taken = 100;          // the boss's damage-taken percent.
        public byte Phase;               // the displayed phase.
        public int Cycle;                // the repeat count.
        public long HoldUntil;           // the hold's end tick; 0 = none.
        public bool MeterRunning => MeterNeed > 0 && MeterFill < MeterNeed;
        /// <summary>
        /// Need is raised to at least 1, so MeterPercent never divides by zero.
        /// </summary>
        public void StartMeter(long need) { MeterFill = 0; MeterNeed = IntMath.Max(1L, need); }
        public void StopMeter() => MeterFill = MeterNeed = 0;
        /// <summary>
        /// This only grows the array. Resize keeps the existing marks, and new ones start at 0,
        /// stopped.
        /// </summary>
        public void EnsureWaves(int n) { if (WaveNext.Length < n) Array.Resize(ref WaveNext, n); }
        public EntityId LaneMark0, LaneMark1; // the marked lane cells.
    }

    public readonly List<Row> Rows = new();
    /// <summary>Timeline clock slots per boss.</summary>
    public const int Clocks = 6;
    /// <summary>The enrage clock's slot.</summary>
    public const int EnrageClock = 3;
    public Row Of(int monster)
    {
        // A linear scan that returns null when the monster has no row.
        foreach (var r in Rows) if (r.Monster == monster) return r;
        return null;
    }
    public Row Add(int monster)
    {
        var r = Of(monster);
        // An existing row is returned unchanged, so a monster never gets two rows.
        if (r != null) return r;
        r = new Row { Monster = monster };
        // Keep the rows sorted by monster.
        int at = Rows.Count;
        while (at > 0 && Rows[at - 1].Monster > monster) at--;
        Rows.Insert(at, r);
        return r;
    }
    /// <summary>One boss's current damage-taken percent (no row: 100).</summary>
    public int TakenPercent(int monster)
    {
        var r = Of(monster);
        return r == null ? 100 : r.Taken;
    }
    /// <summary>Is this monster a summoned add of any boss row?</summary>
    public bool IsAdd(int monster)
    {
        foreach (var r in Rows)
            if (r.Adds.Contains(monster)) return true;
        return false;
    }
    /// <summary>The protect meter's fill percent (no row or meter: 0).</summary>
    public int MeterPercent(int monster)
    {
        var r = Of(monster);
        if (r == null || !r.MeterRunning)
            return 0;
        // A fill of 30 against a need of 120 gives 25. The clamp keeps the result within 0 to 100.
        return (int)IntMath.Clamp(r.MeterFill * 100 / r.MeterNeed, 0L, 100L);
    }
    public void Clear() => Rows.Clear();
    public void Write(SimWriter w)
    {
        w.WriteInt32(Rows.Count);
        foreach (var r in Rows)
        {
            w.WriteInt32(r.Monster);
            w.WriteByte(r.Phase);
            w.WriteInt32(r.Cycle);
            // The six clocks are written one by one, so this line must track Clocks, which Read
            // loops over.
            w.WriteInt64(r.Clock[0]); w.WriteInt64(r.Clock[1]); w.WriteInt64(r.Clock[2]); w.WriteInt64(r.Clock[3]); w.WriteInt64(r.Clock[4]); w.WriteInt64(r.Clock[5]);
            w.WriteInt32(r.WaveNext.Length);
            foreach (long t in r.WaveNext) w.WriteInt64(t);
            w.WriteInt64(r.MeterFill); w.WriteInt64(r.MeterNeed);
            w.WriteInt64(r.OpenUntil);
            w.WriteInt32(r.Taken);
            w.WriteInt64(r.HoldUntil);
            w.WriteInt32(r.Adds.Count);
            for (int i = 0; i < r.Adds.Count; i++)
            {
                w.WriteInt32(r.Adds[i]);
                w.WriteByte(r.AddReserve[i]);
            }
            w.WriteEntity(r.LaneMark0);
            w.WriteEntity(r.LaneMark1);
        }
    }
    public void Read(ref SimReader r)
    {
        Rows.Clear();
        int n = r.ReadInt32();
        // More than 256 rows is rejected, as is a phase over 5, more than 8 waves, or more than
        // 512 adds.
        if (n < 0 || n > 256) throw new InvalidOperationException("monsters save: bad boss row count");
        for (int i = 0; i < n; i++)
        {
            // Object initializers run in written order, so Monster, Phase and Cycle are read in
            // the same order Write used.
            var row = new Row { Monster = r.ReadInt32(), Phase = r.ReadByte(), Cycle = r.ReadInt32() };
            if (row.Phase > 5) throw new InvalidOperationException("monsters save: bad boss phase");
            for (int ci = 0; ci < Clocks; ci++) row.Clock[ci] = r.ReadInt64();
            int nw = r.ReadInt32();
            if (nw < 0 || nw > 8)
                throw new InvalidOperationException("monsters save: bad boss wave count");
            row.WaveNext = new long[nw];
            for (int w = 0; w < nw; w++) row.WaveNext[w] = r.ReadInt64();
            row.MeterFill = r.ReadInt64(); row.MeterNeed = r.ReadInt64();
            row.OpenUntil = r.ReadInt64();
            row.Taken = r.ReadInt32();
            row.HoldUntil = r.ReadInt64();
            int na = r.ReadInt32();
            if (na < 0 || na > 512)
                throw new InvalidOperationException("monsters save: bad boss add count");
            for (int a = 0; a < na; a++)
            {
                row.Adds.Add(r.ReadInt32());
                row.AddReserve.Add(r.ReadByte());
            }
            row.LaneMark0 = r.ReadEntity();
            row.LaneMark1 = r.ReadEntity();
            // Rows are appended in saved order, which Add kept sorted by monster.
            Rows.Add(row);
        }
    }
}
