using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>A body's hands — the guard's five columns, one row live per character-body.</summary>
/// <remarks>
/// <para>
/// Sim state like every gameplay fact (Sim 5): a restore resumes mid-guard — a
/// perfect-guard window half inside the save comes back exactly.
/// </para>
/// <para>
/// Sparse rows (Sim 8/8b): every body carries the column and, for every body that has
/// never raised guard — every monster, every NPC, and a witch who never guards —
/// the value is the one <see cref="Reset"/> writes (<see cref="GuardRaise.Held"/>,
/// zero clocks, the primed press stamp): <see cref="Read"/> rebuilds every slot
/// through <see cref="Reset"/>, so no-DLC saves are byte-identical to Sim 7.
/// </para>
/// </remarks>
internal sealed unsafe class GuardTable
{
    /// <summary>
    /// The fresh value of PrevPress. It is a sentinel rather than zero, so a press stamped at zero
    /// still differs from fresh and is saved.
    /// </summary>
    const long PressPrimed = -2305843009213693952L;

    public GuardRaise[] Raise = Array.Empty<GuardRaise>();
    public long[] UpSince = Array.Empty<long>();
    public long[] UpSinceJudged = Array.Empty<long>();
    public long[] PrevPress = Array.Empty<long>();
    public long[] StaggerUntil = Array.Empty<long>();

    public void Grow(int cap)
    {
        EntityColumns.Grow(ref Raise, cap);
        EntityColumns.Grow(ref UpSince, cap);
        EntityColumns.Grow(ref UpSinceJudged, cap);
        EntityColumns.Grow(ref PrevPress, cap);
        EntityColumns.Grow(ref StaggerUntil, cap);
    }

    public void Reset(int index)
    {
        // These five values define a fresh row. Fresh must test exactly them, or untouched bodies
        // would be written and change no-DLC saves.
        Raise[index] = GuardRaise.Held;
        UpSince[index] = 0;
        UpSinceJudged[index] = 0;
        PrevPress[index] = PressPrimed;
        StaggerUntil[index] = 0;
    }

    /// <summary>The guard has been up — the clock starts once, through an interruption.</summary>
    public void Raised(int index, bool wasUp, long startMs, long judgedMs)
    {
        // While the guard stays up, later calls keep the first start and judged clocks.
        if (wasUp) return;
        UpSince[index] = startMs;
        UpSinceJudged[index] = judgedMs;
    }

    /// <summary>
    /// Any column off its Reset value causes the whole row to be saved.
    /// </summary>
    bool Fresh(int index) =>
        Raise[index] == GuardRaise.Held && UpSince[index] == 0 && UpSinceJudged[index] == 0
        && PrevPress[index] == PressPrimed && StaggerUntil[index] == 0;

    /// <summary>Save format 8: only bodies whose guard has ever drawn a row — every
    /// body ever saved passes through <see cref="Reset"/> at its birth.</summary>
    public void Write(SimWriter w, HealthTable health)
    {
        int count = 0;
        for (int i = 0; i < health.Slots; i++)
            if (health.Gen[i] != 0 && !Fresh(i)) count++;
        w.WriteInt32(count);
        for (int i = 0; i < health.Slots; i++)
        {
            if (health.Gen[i] == 0 || Fresh(i)) continue;
            w.WriteInt32(i);
            // The field order here must match Read: the raise byte, then four Int64 clocks.
            w.WriteByte((byte)Raise[i]);
            w.WriteInt64(UpSince[i]);
            w.WriteInt64(UpSinceJudged[i]);
            w.WriteInt64(PrevPress[i]);
            w.WriteInt64(StaggerUntil[i]);
        }
    }

    public void Read(ref SimReader r, HealthTable health)
    {
        // Every slot is reset first, so a slot with no row comes back exactly as Reset left it.
        for (int i = 0; i < health.Slots; i++) Reset(i);
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative guard row count");
        int last = -1;
        for (int k = 0; k < count; k++)
        {
            int index = r.ReadInt32();
            if (index <= last || index >= health.Slots || health.Gen[index] == 0)
                throw new SimFormatException("combat save: guard rows out of order or without a row");
            last = index;
            byte raise = r.ReadByte();
            // Any raise byte above Late is rejected rather than cast to an unknown enum value.
            if (raise > (byte)GuardRaise.Late) throw new SimFormatException("combat save: unknown guard raise");
            Raise[index] = (GuardRaise)raise;
            UpSince[index] = r.ReadInt64();
            UpSinceJudged[index] = r.ReadInt64();
            PrevPress[index] = r.ReadInt64();
            StaggerUntil[index] = r.ReadInt64();
        }
    }
}
