using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The save section and rows of the stats module.</summary>
internal sealed class StatTable : IStatView, IStatsSection, ICharacterSection, ILevelSyncView
{
    public const int SaveVersion = 6;
    public const ushort SectionVersion = 2;
    /// <summary>
    /// With 180000 ticks to the hour, a rate of 600 per hour returns 1 per 300 ticks.
    /// </summary>
    public const long HourTicks = 180000L;

    public static bool SliceFits(int length, ushort version) => version == SectionVersion && length == SectionBytes;
    /// <summary>
    /// Level, progress and wild allowance used, four bytes each.
    /// </summary>
    public const int SectionBytes = 3 * 4;

    public readonly EntityTable<StatRow> Rows = new("stats");
    /// <summary>The roster's shared level, 0 while off.</summary>
    public int SyncLevel { get; private set; }
    /// <summary>The rules every row derives from.</summary>
    public StatRulesDef Rules = StatRulesDef.Flat;
    /// <summary>
    /// Level 1, no progress, no gear. It stays default until SetRules runs, and it stands in for
    /// absent rows.
    /// </summary>
    private StatBlock _bare;

    public void SetRules(StatRulesDef rules)
    {
        Rules = rules;
        _bare = StatMath.Derive(rules, 1, 0, GearStats.None);
    }
    /// <summary>
    /// A stale generation also gets the bare block.
    /// </summary>
    public StatBlock At(int index, uint generation) => Has(index, generation) ? Row(index).Block : _bare;
    public ref StatRow Row(int i) => ref Rows.RowAt(i);
    public StatBlock Bare => _bare;
    public int XpToNext(int level) => Rules.XpToNextAt(level);
    public bool Has(int index, uint generation) => Rows.Has(new EntityId((uint)index, generation));

    /// <summary>The synced level this row was last blended at, 0 unsynced or bare.</summary>
    public int PartySyncOf(int index, uint generation) => Has(index, generation) ? Row(index).PartySync : 0;

    /// <summary>The level everyone blends at, the roster's shared one, else this row's own.</summary>
    private int SyncOf(int i) => SyncLevel != 0 ? SyncLevel : Row(i).PartySync;

    /// <summary>The level this row counts at: the sync when it is lower, else its own.</summary>
    public int GapLevel(int i)
    {
        var sync = SyncOf(i);
        var level = Row(i).Block.Level;
        // Sync only ever lowers the level. Own 30 with sync 20 counts as 20, and own 10 with sync
        // 20 stays 10.
        return sync != 0 && sync < level ? sync : level;
    }

    public ushort SectionId => 3;
    public ushort Version => SectionVersion;
    public ushort OldestVersion => SectionVersion;

    public bool Export(EntityId e, SimWriter w)
    {
        if (!Has((int)e.Index, e.Generation)) return false;
        // Level, progress, wild used: the order Import reads them in.
        w.WriteInt32(Row((int)e.Index).Block.Level);
        w.WriteInt32(Row((int)e.Index).Block.Xp);
        w.WriteInt32(Row((int)e.Index).WildUsed);
        return true;
    }

    public int Ensure(EntityId e)
    {
        if (!Rows.Has(e)) Rows.Set(e, new StatRow { Gear = GearStats.None, Buff = GearStats.None, Points = AttributeSpread.None, Block = _bare });
        return (int)e.Index;
    }

    /// <summary>Place this character at a level and a progress into it, re-deriving from what they wear.</summary>
    public void Set(int i, int level, int xp)
    {
        var l = IntMath.Clamp(level, 1, Rules.LevelCap);
        var next = Rules.XpToNextAt(l);
        // At the cap, where the next threshold is 0, progress is held at 0. Below the cap it stops
        // one short of levelling: need 100, xp 150 gives 99.
        var x = next == 0 ? 0 : IntMath.Clamp(xp, 0, next - 1);
        ref var row = ref Row(i);
        row.Block = LevelSync.Derive(Rules, l, x, in row.Gear, in row.Buff, in row.Points, SyncOf(i));
    }

    /// <summary>Hold the entire roster at this level.</summary>
    public void Sync(int level)
    {
        SyncLevel = level;
        // Each row keeps its own level and progress; only the blend level changes.
        foreach (var e in Rows) Set((int)e.Index, Row((int)e.Index).Block.Level, Row((int)e.Index).Block.Xp);
    }

    /// <summary>Hold one member at this level, alone of the roster, and 0 lets its own go.</summary>
    public void SetPartySync(int i, int level)
    {
        Row(i).PartySync = level;
        Set(i, Row(i).Block.Level, Row(i).Block.Xp);
    }

    /// <summary>Grant progress, working up through every threshold in the rules.</summary>
    public void AddXp(int i, int amount)
    {
        if (amount <= 0) return;
        var level = Row(i).Block.Level;
        // Summed in long so a large grant cannot wrap the int.
        var xp = Row(i).Block.Xp + (long)amount;
        // A 0 threshold marks the cap and ends the loop. Example: level 3 with 90, plus 50, need
        // 100, gives level 4 with 40.
        for (var need = Rules.XpToNextAt(level); need > 0 && xp >= need; need = Rules.XpToNextAt(level))
        {
            xp -= need;
            level++;
        }
        // Set clamps what is left over, so progress beyond the cap is dropped.
        Set(i, level, (int)IntMath.Min(xp, int.MaxValue));
    }

    /// <summary>
    /// The drain gate: the message's value scaled to this character's gap level,
    /// then, for wild kills, withheld past what they have left this hour.
    /// </summary>
    public void Earn(int i, in XpEarnedMessage m, long tick)
    {
        var amount = Rules.EarnedXp(GapLevel(i), in m);
        if (m.Source == XpSource.WildKill)
        {
            // Refill first, so the time since the last kill is credited before room is measured.
            Refill(i, tick);
            // The hourly cap goes by the real level, not the gap level, and room is never
            // negative.
            var room = IntMath.Max(0, (int)Rules.WildXpPerHour(Row(i).Block.Level) - Row(i).WildUsed);
            amount = IntMath.Min(amount, room);
            Row(i).WildUsed += amount;
        }
        AddXp(i, amount);
    }

    /// <summary>Give back the wild allowance regained since it was last measured.</summary>
    public void Refill(int i, long tick)
    {
        // With nothing used there is nothing to regain, so the clock just moves to now. Idle time
        // does not bank credit.
        if (Row(i).WildUsed == 0) { Row(i).WildAt = tick; return; }
        var rate = Rules.WildXpPerHour(Row(i).Block.Level);
        var idle = IntMath.Max(0L, tick - Row(i).WildAt);
        // A rate of 0 or less returns all of it at once.
        var back = rate <= 0 ? Row(i).WildUsed : idle * rate / HourTicks;
        // The clock is left alone so fractions keep building.
        if (back == 0) return;
        Row(i).WildUsed = (int)IntMath.Max(0L, Row(i).WildUsed - back);
        // The clock moves only by the time the regained amount paid for. Example: rate 600 and
        // idle 100000 give back 333, the clock moves 99900, and 100 ticks carry over.
        Row(i).WildAt = Row(i).WildUsed != 0 && rate > 0 ? Row(i).WildAt + back * HourTicks / rate : tick;
    }

    public void SetGear(int i, in GearStats gear)
    {
        Row(i).Gear = gear;
        Set(i, Row(i).Block.Level, Row(i).Block.Xp);
    }

    public void SetPoints(int i, in AttributeSpread points)
    {
        Row(i).Points = points;
        Set(i, Row(i).Block.Level, Row(i).Block.Xp);
    }

    public void SetBuff(int i, in GearStats bonus)
    {
        Row(i).Buff = bonus;
        Set(i, Row(i).Block.Level, Row(i).Block.Xp);
    }

    public void Import(int i, ushort version, System.ReadOnlySpan<byte> bytes, long tick)
    {
        // The wild allowance restarts at the import tick, whatever the slice holds.
        Row(i).WildAt = tick;
        Row(i).WildUsed = 0;
        if (!SliceFits(bytes.Length, version))
        {
            // A character with no slice is a fresh one, level 1.
            Set(i, 1, 0);
            return;
        }
        var r = new SimReader(bytes);
        // Set clamps both values to the rules, so a slice cannot place a character past the cap.
        Set(i, r.ReadInt32(), r.ReadInt32());
        Row(i).WildUsed = IntMath.Max(0, r.ReadInt32());
    }

    /// <summary>
    /// SyncLevel precedes the rows, and Read takes it first.
    /// </summary>
    public void Write(SimWriter w) { w.WriteInt32(SyncLevel); WriteRows(w); }

    private void WriteRows(SimWriter w) => Rows.Write(w, static (w, in row) =>
    {
        w.WriteInt32(row.Block.Level);
        w.WriteInt32(row.Block.Xp);
        w.WriteInt32(row.Gear.Might);
        w.WriteInt32(row.Gear.Finesse);
        w.WriteInt32(row.Gear.Lore);
        w.WriteInt32(row.Gear.Vigour);
        w.WriteInt32(row.Gear.Health);
        w.WriteInt32(row.Gear.Stamina);
        w.WriteInt32(row.Gear.ArmourPerMille);
        w.WriteInt32(row.Gear.Poise);
        w.WriteInt32(row.Gear.RotResistance);
        w.WriteInt32(row.Gear.CritPerMille);
        w.WriteInt32(row.Gear.Weight);
        // Only these three buff fields are saved; Read rebuilds the rest as 0.
        w.WriteInt32(row.Buff.Health);
        w.WriteInt32(row.Buff.Stamina);
        w.WriteInt32(row.Buff.RotResistance);
        w.WriteInt32(row.Points.Might);
        w.WriteInt32(row.Points.Finesse);
        w.WriteInt32(row.Points.Lore);
        w.WriteInt32(row.Points.Vigour);
        w.WriteInt32(row.WildUsed);
        w.WriteInt64(row.WildAt);
        w.WriteInt32(row.PartySync);
    });

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("stats", version, SaveVersion, SaveVersion);
        SyncLevel = r.ReadInt32();
        // The same 0–50 range that each row's party sync is held to.
        if (SyncLevel is < 0 or > 50) throw new SimFormatException("stats save: sync level out of range");
        Rows.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader r, int _) =>
        {
            var level = r.ReadInt32();
            var xp = r.ReadInt32();
            var gear = new GearStats(
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            // Only level and progress are kept in the Block; the rest is derived again after load.
            var row = new StatRow { Gear = gear, Buff = new GearStats(0, 0, 0, 0, r.ReadInt32(), r.ReadInt32(), 0, 0, r.ReadInt32(), 0, 0), Points = new AttributeSpread(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()), Block = new StatBlock { Level = level, Xp = xp } };
            row.WildUsed = r.ReadInt32();
            row.WildAt = r.ReadInt64();
            var sync = r.ReadInt32();
            if (sync is < 0 or > 50) throw new SimFormatException("stats save: party sync out of range");
            row.PartySync = sync;
            return row;
        });
        // Re-derive every row from the rules now in force.
        foreach (var e in Rows)
        {
            var stats = Row((int)e.Index).Block;
            // Set also clamps saved level and progress to the current rules' cap and thresholds.
            Set((int)e.Index, stats.Level, stats.Xp);
        }
    }
}
