using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>A body's charge — the imbued rune all its attacks carry off-list, plus the judgement's buffer.</summary>
/// <remarks>
/// <para>
/// Sim state and sparse save rows like every combat column (the Sim-5/8 rule): every
/// body ever saved since format 8 carries the columns and, for every one that was
/// never given a charge — every monster, NPC and legacy save — the value is the
/// column's default, "no charge", so no-DLC saves stay byte-identical.
/// <see cref="Hits"/>, the tick's own judgements, is TRANSIENT: it is emptied on load
/// and never written.
/// </para>
/// </remarks>
internal sealed unsafe class ImbueTable
{
    public uint[] Rune = Array.Empty<uint>();
    public byte[] Rank = Array.Empty<byte>();
    public long[] Until = Array.Empty<long>();
    /// <summary>
    /// Starts at eight hits and doubles when full: 8, 16, 32. It is never saved.
    /// </summary>
    public ImbueHit[] Hits = new ImbueHit[8];
    public int HitCount;

    public void Grow(int cap)
    {
        EntityColumns.Grow(ref Rune, cap);
        EntityColumns.Grow(ref Rank, cap);
        EntityColumns.Grow(ref Until, cap);
    }

    public void Reset(int index) { Rune[index] = 0; Rank[index] = 0; Until[index] = 0; }

    /// <summary>A fresh charge at <paramref name="index"/>.</summary>
    public void Charge(int index, uint rune, byte rank, long untilTick)
    {
        Rune[index] = rune;
        Rank[index] = rank;
        Until[index] = untilTick;
    }

    /// <summary>The charge a body carries at <paramref name="tick"/>, or none.</summary>
    public ImbueCharge At(EntityId e, long tick)
    {
        // An index past the columns gives no charge rather than throwing. The charge holds only
        // while Until is strictly after tick: with Until 100, tick 99 is charged and tick 100 is
        // not.
        int index = (int)e.Index;
        return index < Until.Length && Until[index] > tick ? new ImbueCharge(Rune[index], Rank[index]) : ImbueCharge.None;
    }

    /// <summary>One judged hit — appended to <see cref="Hits"/>.</summary>
    public void Hit(in ImbueCharge charge, EntityId attacker, int player, EntityId monster, int dealt, bool killed, bool ownBurn, long judgedMs)
    {
        // A hit without a charge is not recorded.
        if (!charge.IsSet) return;
        if (HitCount == Hits.Length) Array.Resize(ref Hits, Hits.Length * 2);
        Hits[HitCount++] = new ImbueHit
        {
            Charge = charge, Attacker = attacker, Player = player, Monster = monster,
            Dealt = dealt, Killed = killed, OwnBurn = ownBurn, JudgedMs = judgedMs,
        };
    }

    public void Write(SimWriter w, HealthTable health)
    {
        int count = 0;
        for (int i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && Rune[i] != 0) count++;
        w.WriteInt32(count);
        for (int i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Rune[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Rune[i]);
            w.WriteByte(Rank[i]);
            w.WriteInt64(Until[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        for (int i = 0; i < health.Slots; i++) Reset(i);
        // Judgements from before the load are discarded.
        HitCount = 0;
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative imbue row count");
        int last = -1;
        for (int k = 0; k < count; k++)
        {
            int index = r.ReadInt32();
            if (index <= last || index >= health.Slots || health.Gen[index] == 0)
                throw new SimFormatException("combat save: imbue rows out of order or without a row");
            last = index;
            // C# evaluates arguments left to right, so the reads run rune, rank, until, matching
            // Write.
            Charge(index, r.ReadUInt32(), r.ReadByte(), r.ReadInt64());
        }
    }
}
