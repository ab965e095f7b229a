/*
 * Holds one CombatTuning record as the tuning view and saves it as a flat run of its fields:
 * integers as Int32, the Judge and CounterCap enums as single bytes, and TestHooks as a 0/1 byte.
 * Read must consume exactly the order Write produces. It builds and validates a whole new record
 * before replacing Value, so the current record stays in place when a load fails.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The loaded combat tuning, saved field by field and validated on restore.</summary>
internal sealed class TuningTable : ITuningView
{
    /// <summary>
    /// Replaced as a whole, both by Read and by TuningModule's day-time command, which swaps in a
    /// copy with a new DayOffsetMs.
    /// </summary>
    public CombatTuning Value;

    public TuningTable(CombatTuning value) => Value = value;

    public CombatTuning Tuning => Value;

    /// <summary>
    /// The write order is the save format: adding, moving or removing a field changes what Read
    /// must expect.
    /// </summary>
    public void Write(SimWriter w)
    {
        CombatTuning t = Value;
        w.WriteInt32(t.TelegraphTicks);
        w.WriteInt32(t.IFrameMs);
        w.WriteInt32(t.PerfectGuardMs);
        w.WriteInt32(t.GuardCooldownMs);
        w.WriteInt32(t.GuardChipPercent);
        w.WriteInt32(t.GuardChipLightPercent);
        w.WriteInt32(t.GuardChipHeavyPercent);
        w.WriteInt32(t.GuardMissPunishMs);
        w.WriteInt32(t.GuardMissChipPercent);
        w.WriteInt32(t.GuardBreakStaggerMs);
        w.WriteInt32(t.RewindCapMs);
        // The enum is narrowed to one byte, so only values 0 to 255 survive a save.
        w.WriteByte((byte)t.Judge);
        w.WriteInt32(t.PlayerMaxHp);
        w.WriteInt32(t.MonsterMaxHp);
        w.WriteInt32(t.ComboDamage1);
        w.WriteInt32(t.ComboDamage2);
        w.WriteInt32(t.ComboDamage3);
        w.WriteInt32(t.BlockStaminaPercent);
        w.WriteInt32(t.PerfectGuardStaminaRefund);
        w.WriteInt32(t.OpenedMs);
        w.WriteInt32(t.OpenedDamagePercent);
        w.WriteInt32(t.DownMs);
        w.WriteInt32(t.AutoRiseMs);
        w.WriteInt32(t.ArrowDamageMin);
        w.WriteInt32(t.ArrowDamageMax);
        w.WriteInt32(t.ArrowSpeedMin);
        w.WriteInt32(t.ArrowSpeedMax);
        w.WriteInt32(t.ArrowRangeMinMm);
        w.WriteInt32(t.ArrowRangeMaxMm);
        w.WriteInt32(t.ArrowRewindCapMs);
        w.WriteByte(t.TestHooks ? (byte)1 : (byte)0);
        w.WriteInt32(t.HoldBlockedPerMille);
        w.WriteInt32(t.HoldPerfectPerMille);
        w.WriteInt32(t.HoldPerfectFlat);
        w.WriteInt32(t.HoldGearPerMille);
        w.WriteInt32(t.HoldFirstSight);
        w.WriteInt32(t.HoldSwitchPercent);
        w.WriteInt32(t.HoldDecayTicks);
        w.WriteInt32(t.HoldDecayPercent);
        w.WriteInt32(t.DayCycleMs);
        w.WriteInt32(t.DayOffsetMs);
        w.WriteInt32(t.CommitWindowMs);
        w.WriteByte((byte)t.CounterCap);
    }

    public void Read(ref SimReader r, int version)
    {
        // The call passes 14 as the oldest version and TuningModule.SaveVersion, also 14, as the
        // current one.
        SaveVersions.Check("tuning", version, 14, TuningModule.SaveVersion);
        // Object-initializer assignments run in textual order, so each reader call takes the next
        // field as Write laid it down.
        var loaded = new CombatTuning
        {
            TelegraphTicks = r.ReadInt32(),
            IFrameMs = r.ReadInt32(),
            PerfectGuardMs = r.ReadInt32(),
            GuardCooldownMs = r.ReadInt32(),
            GuardChipPercent = r.ReadInt32(),
            GuardChipLightPercent = r.ReadInt32(),
            GuardChipHeavyPercent = r.ReadInt32(),
            GuardMissPunishMs = r.ReadInt32(),
            GuardMissChipPercent = r.ReadInt32(),
            GuardBreakStaggerMs = r.ReadInt32(),
            RewindCapMs = r.ReadInt32(),
            Judge = (JudgeMode)r.ReadByte(),
            PlayerMaxHp = r.ReadInt32(),
            MonsterMaxHp = r.ReadInt32(),
            ComboDamage1 = r.ReadInt32(),
            ComboDamage2 = r.ReadInt32(),
            ComboDamage3 = r.ReadInt32(),
            BlockStaminaPercent = r.ReadInt32(),
            PerfectGuardStaminaRefund = r.ReadInt32(),
            OpenedMs = r.ReadInt32(),
            OpenedDamagePercent = r.ReadInt32(),
            DownMs = r.ReadInt32(),
            AutoRiseMs = r.ReadInt32(),
            ArrowDamageMin = r.ReadInt32(),
            ArrowDamageMax = r.ReadInt32(),
            ArrowSpeedMin = r.ReadInt32(),
            ArrowSpeedMax = r.ReadInt32(),
            ArrowRangeMinMm = r.ReadInt32(),
            ArrowRangeMaxMm = r.ReadInt32(),
            ArrowRewindCapMs = r.ReadInt32(),
            TestHooks = r.ReadByte() != 0,
            HoldBlockedPerMille = r.ReadInt32(),
            HoldPerfectPerMille = r.ReadInt32(),
            HoldPerfectFlat = r.ReadInt32(),
            HoldGearPerMille = r.ReadInt32(),
            HoldFirstSight = r.ReadInt32(),
            HoldSwitchPercent = r.ReadInt32(),
            HoldDecayTicks = r.ReadInt32(),
            HoldDecayPercent = r.ReadInt32(),
            DayCycleMs = r.ReadInt32(),
            DayOffsetMs = r.ReadInt32(),
            CommitWindowMs = r.ReadInt32(),
            CounterCap = (CounterCap)r.ReadByte(),
        };
        // Validate runs before the assignment, so a saved value the load gate would refuse throws
        // here and the old Value stays.
        loaded.Validate();
        Value = loaded;
    }
}
