/*
 * Keeps one rune row per entity (focus, three ready ticks, the last fight tick and mend progress)
 * in an EntityTable, plus a growable list of pending talent heals. The queries StateOf, Mending
 * and InFight fall back to defaults when an entity has no live row. Export and Import exchange a
 * 16-byte slice of focus and remaining time per slot, capped at 3000: Export measures the time
 * against Tick and Import against the tick it is given. Write saves every full row and then the
 * heals, and Read reads them back in that same order after emptying the heal list and the journal.
 */
namespace Calrivan.World.Modules;

using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

/// <summary>
/// The three talent focus slots and the attended-health ritual.
/// </summary>
internal struct RuneRow
{
    public int Focus;
    public long Ready0, Ready1, Ready2;
    public long LastFight;

    public int MendLeft,
      MendSteps;
    public long MendNext;
    public uint MendRune;

    /// <summary>
    /// The three ready columns and LastFight start at the same value that ReadyAfter gives for a
    /// slot with no time left. MendRune starts at 0, which Mending reads as not mending.
    /// </summary>
    public static readonly RuneRow Fresh = new()
    {
        Ready0 = -2305843009213693952L,
        Ready1 = -2305843009213693952L,
        Ready2 = -2305843009213693952L,
        LastFight = -2305843009213693952L,
    };
}

internal sealed class RuneTable : IRuneView, IFocusSection, ICharacterSection
  {
    public const int SaveVersion = 4;

    public const int MendStepTicks = 25;

    /// <summary>
    /// Left measures remaining ready time from this value, so Export is only as accurate as the
    /// Tick set before it runs.
    /// </summary>
    public long Tick;
    public readonly EntityTable<RuneRow> Rows = new("runes");
    /// <summary>
    /// Receives the events from SetFocus and is emptied by Read.
    /// </summary>
    public readonly List<SimEvent> Journal = [];

    /// <summary>
    /// The talent heals the tick has not brought to zero yet.
    /// </summary>
    public TalentHeal[] Heals = new TalentHeal[4];

    /// <summary>
    /// Only the first HealCount entries of Heals are live. Slots past it are spare capacity left by
    /// AddHeal's doubling.
    /// </summary>
    public int HealCount;

    /// <summary>
    /// Matching on generation as well as index means a slot reused by a newer entity never answers
    /// for the old id.
    /// </summary>
    public bool Has(int i, uint generation) => Rows.Has(new EntityId((uint)i, generation));

    public ref RuneRow Row(int i) => ref Rows.RowAt(i);

    /// <summary>
    /// An entity with no row reads as RuneState.Ready rather than failing.
    /// </summary>
    public RuneState StateOf(EntityId e) =>
      Has((int)e.Index, e.Generation)
        ? new RuneState
        {
            Focus = Row((int)e.Index).Focus,
            ReadyAt0 = Row((int)e.Index).Ready0,
            ReadyAt1 = Row((int)e.Index).Ready1,
            ReadyAt2 = Row((int)e.Index).Ready2,
        }
        : RuneState.Ready;

    public bool Mending(EntityId e) =>
      Has((int)e.Index, e.Generation) && Row((int)e.Index).MendRune != 0;

    /// <summary>
    /// The window is 500 ticks after LastFight. With LastFight at 1000, ticks 1000 to 1499 are in a
    /// fight and tick 1500 is not.
    /// </summary>
    public bool InFight(EntityId e, long tick) =>
      Has((int)e.Index, e.Generation) && tick < Row((int)e.Index).LastFight + 500;

    /// <summary>The talent.focus handler's row, created on demand.</summary>
    public int Ensure(EntityId e)
    {
        // An existing row is left as it is. Only a missing row is seeded with Fresh.
        if (!Rows.Has(e))
        {
            Rows.Set(e, RuneRow.Fresh);
        }

        return (int)e.Index;
    }

    public void StopMend(int i)
    {
        ref var r = ref Row(i);
        // Zeroing MendRune is what makes Mending return false from here on.
        r.MendLeft = r.MendSteps = 0;
        r.MendNext = 0;
        r.MendRune = 0;
    }

    /// <summary>Sets the focus and journals the change.</summary>
    public void SetFocus(int i, int focus)
    {
        // amount is the signed change, so moving focus from 3 to 5 journals +2. Setting the focus
        // it already has returns early and journals nothing.
        var amount = focus - Row(i).Focus;
        if (amount == 0)
        {
            return;
        }

        Row(i).Focus = focus;
        Journal.Add(new FocusChangedEvent(Rows.IdAt(i), focus, amount));
    }

    public ushort SectionId => 12;
    public ushort Version => 2;
    public ushort OldestVersion => 2;

    /// <summary>Focus then the three ready-milliseconds-left columns.</summary>
    public bool Export(EntityId e, SimWriter w)
    {
        var i = (int)e.Index;
        if (!Has(i, e.Generation))
        {
            return false;
        }

        // Writes exactly 16 bytes, which is the only length Import accepts.
        w.WriteInt32(Row(i).Focus);
        w.WriteInt32(Left(Row(i).Ready0));
        w.WriteInt32(Left(Row(i).Ready1));
        w.WriteInt32(Left(Row(i).Ready2));
        return true;
    }

    /// <summary>
    /// Gives the remaining time clamped to 0 to 3000. With Tick at 100, an until of 150 gives 50,
    /// 4000 gives 3000 and 90 gives 0.
    /// </summary>
    private int Left(long until) => until <= Tick ? 0 : (int)IntMath.Min(3000, until - Tick);

    public void Import(int i, ushort version, ReadOnlySpan<byte> bytes, long tick, int cap)
    {
        // Resetting first means a wrong version or length leaves a fresh row instead of the
        // previous occupant's data.
        Row(i) = RuneRow.Fresh;
        if (version != 2 || bytes.Length != 16)
        {
            return;
        }

        var r = new SimReader(bytes);
        var focus = r.ReadInt32();
        var l0 = r.ReadInt32();
        var l1 = r.ReadInt32();
        var l2 = r.ReadInt32();
        // Focus is clamped into 0 to cap. With cap 10, a saved 14 becomes 10 and a saved -2
        // becomes 0.
        Row(i).Focus = focus < 0 ? 0 : focus > cap ? cap : focus;
        Row(i).Ready0 = ReadyAfter(l0, tick);
        Row(i).Ready1 = ReadyAfter(l1, tick);
        Row(i).Ready2 = ReadyAfter(l2, tick);
    }

    /// <summary>
    /// Reverses Left against the import tick. At tick 1000, left 50 gives 1050, left 9000 is capped
    /// to 4000, and left 0 gives the Fresh value.
    /// </summary>
    private static long ReadyAfter(int left, long tick) =>
      left <= 0 ? -2305843009213693952L : tick + IntMath.Min(left, 3000);

    public void Write(SimWriter w)
    {
        // The field order here must match the row lambda in Read exactly.
        Rows.Write(w,
          static (ww, in r) =>
          {
              ww.WriteInt32(r.Focus);
              ww.WriteInt64(r.Ready0);
              ww.WriteInt64(r.Ready1);
              ww.WriteInt64(r.Ready2);
              ww.WriteInt64(r.LastFight);
              ww.WriteInt32(r.MendLeft);
              ww.WriteInt32(r.MendSteps);
              ww.WriteInt64(r.MendNext);
              ww.WriteUInt32(r.MendRune);
          });
        WriteHeals(w);
    }

    public void Read(ref SimReader r, int version)
    {
        // Clearing first makes the loaded heals and rows replace the current state rather than add
        // to it.
        HealCount = 0;
        Journal.Clear();
        Rows.Read(ref r,
          version,
          4,
          4,
          static (ref SimReader rr, int v) =>
          {
              var row = new RuneRow
              {
                  Focus = rr.ReadInt32(),
                  Ready0 = rr.ReadInt64(),
                  Ready1 = rr.ReadInt64(),
                  Ready2 = rr.ReadInt64(),
                  LastFight = rr.ReadInt64(),
                  MendLeft = rr.ReadInt32(),
                  MendSteps = rr.ReadInt32(),
                  MendNext = rr.ReadInt64(),
                  MendRune = rr.ReadUInt32(),
              };
              // A row with negative focus or mend counters fails the whole load.
              if (row.Focus < 0 || row.MendLeft < 0 || row.MendSteps < 0)
              {
                  throw new SimFormatException("runes save: negative focus or mend");
              }

              return row;
          });
        ReadHeals(ref r);
    }

    public void AddHeal(in TalentHeal h)
    {
        // Capacity doubles whenever the array is full, so the fifth heal grows the initial 4 slots
        // to 8.
        if (HealCount == Heals.Length)
        {
            Array.Resize(ref Heals, Heals.Length * 2);
        }

        Heals[HealCount++] = h;
    }

    private void WriteHeals(SimWriter w)
    {
        // The count comes first, then each heal's fields in the order ReadHeals reads them.
        w.WriteInt32(HealCount);
        for (var i = 0; i < HealCount; i++)
        {
            ref var h = ref Heals[i];
            w.WriteUInt32(h.Rune);
            w.WriteEntity(h.Target);
            w.WriteInt32(h.X);
            w.WriteInt32(h.Y);
            w.WriteInt32(h.ReachMm);
            w.WriteInt32(h.Left);
            w.WriteInt32(h.PerMille);
            w.WriteInt32(h.Steps);
            w.WriteInt64(h.Next);
            w.WriteInt32(h.Tend);
        }
    }

    private void ReadHeals(ref SimReader r)
    {
        var n = r.ReadInt32();
        if (n < 0)
        {
            throw new SimFormatException("runes save: negative heal count");
        }

        for (var i = 0; i < n; i++)
        {
            var h = new TalentHeal
            {
                Rune = r.ReadUInt32(),
                Target = r.ReadEntity(),
                X = r.ReadInt32(),
                Y = r.ReadInt32(),
                ReachMm = r.ReadInt32(),
                Left = r.ReadInt32(),
                PerMille = r.ReadInt32(),
                Steps = r.ReadInt32(),
                Next = r.ReadInt64(),
                Tend = r.ReadInt32(),
            };
            // Each heal must have at least one step and no negative amounts before it is appended
            // through AddHeal.
            if (h.Left < 0 || h.PerMille < 0 || h.Steps < 1 || h.ReachMm < 0 || h.Tend < 0)
            {
                throw new SimFormatException("runes save: a bad talent heal");
            }

            AddHeal(h);
        }
    }
  }
