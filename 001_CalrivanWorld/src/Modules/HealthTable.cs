/*
 * Holds per-entity combat state in parallel arrays indexed by EntityId.Index, with Gen recording
 * which generation owns each slot so that stale ids fail Has. Add grows every column through
 * EnsureCapacity and resets the slot to its defaults, while Remove frees the slot by zeroing its
 * generation and clears only part of the row. Actions and SetActions copy a slot's columns into
 * and out of one ActionState value for player action code. Write and Read stream the whole table,
 * sub-tables and side lists in one fixed order, skipping rows that still hold their defaults, so
 * the two sides must change together. Damage helpers scale hits by weapon family, cast curve, run
 * bonus and crit, and a small list of timed supports grants wards, bulwarks and last-stand saves.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The single owner of HP, attackability and the combat lifecycle (§6, §7).</summary>
internal sealed class HealthTable : ICombatSection, ICharacterSection, IHealthView
{
    /// <summary>
    /// Read passes this as both the oldest and the newest accepted version to SaveVersions.Check,
    /// so only saves written with exactly this number load, and any change to the Write layout
    /// needs it raised.
    /// </summary>
    public const int SaveVersion = 39;
    public readonly LiveStrike OneTick = new();
    /// <summary>Attuned imbues, keyed per EntityId.</summary>
    public readonly AttuneTable Attunes = new();
    public ReactionBook Reactions = ReactionBook.Empty;
    /// <summary>Per-player off-hand rhythm (§7): strike streak, block-on-strike, braced hit.</summary>
    public readonly RhythmTable Rhythms = new();
    /// <summary>Healths restored but not yet positioned.</summary>
    public readonly List<LoadedHealth> Loading = [];
    /// <summary>
    /// One restored row, holding slot index, generation, saved HP and tick. WriteLoading and
    /// ReadLoading move the fields in exactly this order.
    /// </summary>
    public readonly record struct LoadedHealth(int Index, uint Gen, int Saved, long Tick);
    /// <summary>Dodges in flight, one row per body.</summary>
    public readonly DodgeTable Dodges = new();
    /// <summary>A practice-target courtesy (§14 is the sandbox): seat, level, facing. Keyed
    /// per entity.</summary>
    public readonly PracticeTable Practice = new();
    /// <summary>
    /// Rows are keyed by EntityId. Remove drops an entity's row, and the table is saved after the
    /// pending hits and live strikes.
    /// </summary>
    public readonly CounterTable Counters = new();
    /// <summary>
    /// One past the highest index ever added. Every span view is cut to this length, and rows below
    /// it may be free (Gen 0), so readers must check Gen or Has.
    /// </summary>
    public int Slots;
    /// <summary>
    /// DamageMonster raises this when a monster's HP reaches zero, and Write saves it first.
    /// </summary>
    public long KillCount;
    /// <summary>
    /// DownPlayer raises this each time a player goes down.
    /// </summary>
    public long PlayerDeathCount;
    public ViewHandle<ILoadoutView> Loadouts;
    public ViewHandle<IBrainView>? Brain;
    public MonsterAttackTable Attacks;
    public ViewHandle<ITalentView>? Talents;
    public ViewHandle<IRuneView> Focus;
    public ViewHandle<ISurfaceView>? Surfaces;
    /// <summary>
    /// Generation per slot, where 0 means the slot is free. Has, Write, Read and AttunementOf all
    /// test it before trusting a row.
    /// </summary>
    public uint[] Gen = [];
    public int[] HpCol = [];
    public int[] MaxHpCol = [];
    /// <summary>
    /// Add sets this to the -inf sentinel, meaning no cooldown is pending.
    /// </summary>
    public long[] AttackReadyAt = [];
    /// <summary>Optional U60.1 floor retained until <see cref="AttackReadyAt"/> passes.</summary>
    public long[] AttackFloor = [];
    /// <summary>
    /// Kept in the units that Compose divides by 20. The -inf sentinel means no guard and passes
    /// through Compose unchanged.
    /// </summary>
    public long[] GuardStart = [];
    public long[] GuardJudged = [];
    /// <summary>Optional 3c24 floor; -inf means unpadded. Retained so wire v6 never turns
    /// padding into a shortened block.</summary>
    public long[] GuardFloor = [];
    /// <summary>
    /// Zero or below means no cooldown: Compose maps it to -inf, and Add resets it to 0 rather than
    /// to -inf.
    /// </summary>
    public long[] GuardReadyAtMs = [];
    public long[] GuardUntil = [];
    /// <summary>
    /// Add starts every body at 100, and Write treats 100 as a default that needs no saved row.
    /// </summary>
    public int[] StaminaCol = [];
    public long[] RegenAt = [];
    public byte[] ComboStep = [];
    /// <summary>
    /// A nonzero value means down. IsDown, CanRise, Compose, Remove and the Downed count all read a
    /// body as down exactly when this is nonzero. DownPlayer sets it to the tick the body may rise.
    /// </summary>
    public long[] RiseAt = [];
    public long[] AutoRiseAt = [];
    /// <summary>Posture open until this tick; -inf when closed (U3c10).</summary>
    public long[] OpenUntil = [];
    /// <summary>Per-victim damage log (U3c10): up to three hits, newest at the end.</summary>
    public TakenHit[] HitLog = [];
    /// <summary>How many hits each victim's log holds (0–3).</summary>
    public byte[] HitCount = [];
    /// <summary>Bow draws (U3b10), keyed per player: drawing now, and the tick the
    /// current draw began.</summary>
    public bool[] DrawingCol = [];
    /// <summary>
    /// SetActions zeroes this whenever the body is not drawing, so no stale start survives a
    /// finished draw.
    /// </summary>
    public long[] DrawStart = [];
    /// <summary>Drawing tier. -inf is draw-blocked: a fresh body, or after the §6.4 cap fires.</summary>
    public long[] BowReadyAt = [];
    /// <summary>The release event's own cadence floor.</summary>
    public long[] ReleaseFloor = [];
    public readonly ReviveTable Revive = new();
    /// <summary>
    /// Only the first ArrowCount entries are live. AddArrow doubles the array when it is full.
    /// </summary>
    public Arrow[] ArrowsCol = new Arrow[16];
    public int ArrowCount;
    /// <summary>
    /// Saved and restored with the arrows, so ids keep counting across a load.
    /// </summary>
    public ushort NextArrowId;
    /// <summary>Down entities.</summary>
    public readonly List<int> Rising = [];
    /// <summary>How many bodies are down now.</summary>
    public int Downed;
    /// <summary>
    /// Only the first PendingCount entries are live. AddPending doubles the array when it is full.
    /// </summary>
    public PendingHit[] Pending = new PendingHit[64];
    public int PendingCount;
    public readonly List<LiveStrike> Live = [];
    public readonly List<SimEvent> Journal = [];
    public readonly EatTable Eats = new();
    public readonly BurnTable Burns = new();
    /// <summary>Dash lunges (U60.4): a row of velocity + window per body.</summary>
    public readonly DashTable Dashes = new();
    /// <summary>Bracing duels (U60.8): the tick the player last drove forward at a guard.</summary>
    public readonly DuelTable Duels = new();
    /// <summary>Staggered floor-release windows: the guard snaps in the end quarter (§7).</summary>
    public readonly GuardTable Guards = new();
    /// <summary>Blocking imbues, snapshotted per attacker for the brace that resolves later (§5.4).</summary>
    public readonly ImbueTable Imbues = new();
    /// <summary>Run-down wisps (U3d10): a wisp stands at 1 with no auto-rise and dies for real.</summary>
    public readonly RunDownTable RunDown = new();
    /// <summary>Per-run total damage dealt by each body (U3d10).</summary>
    public readonly RunModTable RunMods = new();
    /// <summary>Buff timers — "for a time after".</summary>
    public readonly GaleTable Gales = new();
    /// <summary>Sweep facing at the swing's start (§7).</summary>
    public readonly SwingAimTable SwingAims = new();
    /// <summary>
    /// Maps an item hash to its scaling and is rebuilt by SetWeapons. Unbonused looks up the worn
    /// item's Def here.
    /// </summary>
    public readonly Dictionary<uint, WeaponScaling> Weapons = [];
    /// <summary>Spell hash → the staff tree's focus curve (§2.6.2).</summary>
    public readonly Dictionary<uint, WeaponFamilyDef> CastCurves = [];
    /// <summary>Timed supports per target: ward, bulwark, hold-on, last light, unbroken.</summary>
    public Support[] Supports = new Support[4];
    /// <summary>
    /// Number of live entries at the front of Supports.
    /// </summary>
    public int SupportCount;
    public RuneBook Runes = RuneBook.Empty;
    /// <summary>Rune strikes airborne toward their marked ground (§5.3).</summary>
    public PendingRune[] RuneStrikes = new PendingRune[4];
    /// <summary>
    /// Number of live entries at the front of RuneStrikes.
    /// </summary>
    public int RuneCount;
    /// <summary>Deferred chop hits (§7.3 leash).</summary>
    public PendingChop[] Chops = new PendingChop[8];
    /// <summary>
    /// Number of live entries at the front of Chops.
    /// </summary>
    public int ChopCount;

    // Movesets keyed by **code, not hash**: code is the closed spine value; hash is
    // a content-hash lookup key and would make a dispatch table probe on a
    // different axis than every other code-keyed switch in the game.
    public readonly MovesetDef?[] MovesetsByCode = new MovesetDef?[4];
    /// <summary>Where a family's sword-shield press lands (§5.1) — the one fact rolled back down to the free system.</summary>
    public SwordLanding SwordLanding = SwordLanding.OnPress;
    /// <summary>Combo-form steps, read off the registered defs (§7).</summary>
    public AttackSteps Steps;

    /// <summary>
    /// An index at or past Slots yields a default ActionState. The loadout is fetched with the
    /// slot's current generation so that Compose can read the weapon, moveset and swap time; the
    /// tick argument is not used here.
    /// </summary>
    public ActionState Actions(int index, long tick)
    {
        if (index >= Slots) return default;
        Loadout loadout = Loadouts.Value.At(index, Gen[index]);
        return Compose(index, in loadout);
    }

    /// <summary>
    /// Mixes table columns with loadout fields. A draw counts only when it began at or after the
    /// last swap, so a weapon swap cancels a draw in progress. GuardStart is divided by 20 and
    /// shifted down by one (45 becomes 1). GuardReadyAt is divided rounding up and then shifted, so
    /// 45 becomes (45+19)/20-1 = 2, and a value of 0 or less reads as -inf.
    /// </summary>
    private ActionState Compose(int index, in Loadout loadout) => new()
    {
        Stamina = StaminaCol[index],
        RegenAt = RegenAt[index],
        ComboStep = ComboStep[index],
        AttackReadyAt = AttackReadyAt[index],
        Down = RiseAt[index] != 0,
        Weapon = loadout.Weapon,
        Moveset = loadout.Moveset,
        Steps = Steps,
        SwapReadyAt = loadout.SwapReadyAt,
        Drawing = DrawingCol[index] && DrawStart[index] >= loadout.SwapReadyAt,
        DrawStart = DrawStart[index],
        BowReadyAt = BowReadyAt[index],
        Rhythm = Rhythms.Of(index, loadout.SwapReadyAt),
        GuardStart = GuardStart[index] == -2305843009213693952L
            ? -2305843009213693952L
            : GuardStart[index] / 20 - 1,
        GuardUntil = GuardUntil[index],
        GuardReadyAt = GuardReadyAtMs[index] <= 0
            ? -2305843009213693952L
            : (GuardReadyAtMs[index] + 20 - 1) / 20 - 1,
        EatUntil = Eats.Until[index],
        BashReadyAt = Duels.BashReadyAt[index],
        SwingAim = SwingAims.At[index],
        DashUntil = Dashes.Until[index],
        DashVx = Dashes.Vx[index],
        DashVy = Dashes.Vy[index],
        StaggerUntil = Guards.StaggerUntil[index],
        GaleUntil = Gales.Until[index],
        GalePerMille = Gales.PerMille[index],
    };

    /// <summary>
    /// The write-back half of Actions, copying the fields player code may change into their
    /// columns. GuardStart, GuardReadyAt, Down, weapon, moveset and Steps are not written back, so
    /// they stay under this table's own control.
    /// </summary>
    public void SetActions(int index, in ActionState a)
    {
        StaminaCol[index] = a.Stamina;
        RegenAt[index] = a.RegenAt;
        ComboStep[index] = a.ComboStep;
        AttackReadyAt[index] = a.AttackReadyAt;
        DrawingCol[index] = a.Drawing;
        DrawStart[index] = a.Drawing ? a.DrawStart : 0;
        BowReadyAt[index] = a.BowReadyAt;
        Rhythms.Step[index] = a.Rhythm;
        Eats.Until[index] = a.EatUntil;
        GuardUntil[index] = a.GuardUntil;
        Duels.BashReadyAt[index] = a.BashReadyAt;
        SwingAims.At[index] = a.SwingAim;
        // The dash and gale sub-tables take the whole ActionState and pick out their own fields.
        Dashes.Set(index, in a);
        Guards.StaggerUntil[index] = a.StaggerUntil;
        Gales.Set(index, in a);
    }

    /// <summary>
    /// Each live strike is written as its monster, its strike shape and three timestamps, followed
    /// by the Done and Dodged id lists, each as a count and then the ids. ReadLive reads the same
    /// order.
    /// </summary>
    private void WriteLive(SimWriter w)
    {
        w.WriteInt32(Live.Count);
        foreach (LiveStrike live in Live)
        {
            w.WriteEntity(live.Monster);
            WriteStrike(w, in live.Strike);
            w.WriteInt64(live.LandMs);
            w.WriteInt64(live.LastTick);
            w.WriteInt64(live.EndMs);
            WriteIds(w, live.Done);
            WriteIds(w, live.Dodged);
        }
    }

    private static void WriteIds(SimWriter w, List<EntityId> ids)
    {
        w.WriteInt32(ids.Count);
        foreach (EntityId id in ids) w.WriteEntity(id);
    }

    /// <summary>
    /// Clears the list first so a load replaces the strikes rather than appending to them. C#
    /// evaluates arguments left to right, so the three Int64 values reach Reset in the order
    /// LandMs, LastTick, EndMs were written.
    /// </summary>
    private void ReadLive(ref SimReader r)
    {
        Live.Clear();
        int count = r.ReadInt32();
        for (int n = 0; n < count; n++)
        {
            EntityId monster = r.ReadEntity();
            MonsterStrikeMessage strike = ReadStrike(ref r);
            var live = new LiveStrike();
            live.Reset(monster, in strike, r.ReadInt64(), r.ReadInt64(), r.ReadInt64());
            // ReadIds appends the saved ids to the strike's own lists.
            ReadIds(ref r, live.Done);
            ReadIds(ref r, live.Dodged);
            Live.Add(live);
        }
    }

    private static void ReadIds(ref SimReader r, List<EntityId> ids)
    {
        int count = r.ReadInt32();
        for (int n = 0; n < count; n++) ids.Add(r.ReadEntity());
    }

    /// <summary>
    /// The unsigned compare rejects negative indexes as well as those at or past Slots. A free slot
    /// (Gen 0) or any miss gives Physical, which is also the fallback handed to Attunes.Element.
    /// </summary>
    public DamageType AttunementOf(int index, long tick) =>
        (uint)index < (uint)Slots && Gen[index] != 0
            ? Attunes.Element(new EntityId((uint)index, Gen[index]), tick, DamageType.Physical)
            : DamageType.Physical;

    /// <summary>
    /// Writes the projectile kind, attack, radius and bolt payload. ReadBolt must mirror this byte
    /// for byte.
    /// </summary>
    private static void WriteBolt(SimWriter w, in Arrow arrow)
    {
        w.WriteByte((byte)arrow.Kind);
        w.WriteByte((byte)arrow.Attack);
        w.WriteInt32(arrow.RadiusMm);
        ref readonly BoltLoad bolt = ref arrow.Bolt;
        w.WriteByte(bolt.Code);
        w.WriteByte(bolt.Hit);
        w.WriteUInt32(bolt.Rune);
        w.WriteByte(bolt.Rank);
        w.WriteByte((byte)bolt.Type);
        w.WriteInt32(bolt.Hits);
        w.WriteInt32(bolt.Plain);
        w.WriteBool(bolt.Countered);
        w.WriteUInt64(bolt.PaidReactions);
    }

    /// <summary>
    /// A kind above 2 throws SimFormatException before anything else is read. Arrow is passed and
    /// returned by value, so the caller must store the result.
    /// </summary>
    private static Arrow ReadBolt(ref SimReader r, Arrow arrow)
    {
        arrow.Kind = (ProjectileKind)r.ReadByte();
        if ((byte)arrow.Kind > 2) throw new SimFormatException("combat save: unknown projectile kind");
        arrow.Attack = (AttackId)r.ReadByte();
        arrow.RadiusMm = r.ReadInt32();
        arrow.Bolt = new BoltLoad
        {
            Code = r.ReadByte(),
            Hit = r.ReadByte(),
            Rune = r.ReadUInt32(),
            Rank = r.ReadByte(),
            Type = (DamageType)r.ReadByte(),
            Hits = r.ReadInt32(),
            Plain = r.ReadInt32(),
            Countered = r.ReadBool(),
            PaidReactions = r.ReadUInt64(),
        };
        return arrow;
    }

    /// <summary>
    /// Character section 2 carries only current HP. Version 1 is both the current and the oldest
    /// accepted version.
    /// </summary>
    ushort ICharacterSection.SectionId => 2;

    ushort ICharacterSection.Version => 1;

    ushort ICharacterSection.OldestVersion => 1;

    /// <summary>
    /// Returns false without writing anything for an entity this table doesn't hold.
    /// </summary>
    bool ICharacterSection.Export(EntityId e, SimWriter w)
    {
        if (!Has(e)) return false;
        w.WriteInt32(HpCol[(int)e.Index]);
        return true;
    }

    private void WriteLoading(SimWriter w)
    {
        w.WriteInt32(Loading.Count);
        foreach (LoadedHealth loaded in Loading)
        {
            w.WriteInt32(loaded.Index);
            w.WriteUInt32(loaded.Gen);
            w.WriteInt32(loaded.Saved);
            w.WriteInt64(loaded.Tick);
        }
    }

    /// <summary>
    /// Constructor arguments are evaluated left to right, which matches the Index, Gen, Saved, Tick
    /// order WriteLoading uses.
    /// </summary>
    private void ReadLoading(ref SimReader r)
    {
        Loading.Clear();
        int count = r.ReadInt32();
        for (int n = 0; n < count; n++)
            Loading.Add(new LoadedHealth(r.ReadInt32(), r.ReadUInt32(), r.ReadInt32(), r.ReadInt64()));
    }

    /// <summary>
    /// These views are cut to Slots, so callers also see free slots and must check Gen or Has
    /// themselves.
    /// </summary>
    public ReadOnlySpan<int> Hp => HpCol.AsSpan(0, Slots);

    public ReadOnlySpan<int> MaxHp => MaxHpCol.AsSpan(0, Slots);

    public ReadOnlySpan<long> GuardStartMs => GuardStart.AsSpan(0, Slots);

    public ReadOnlySpan<long> GuardJudgedMs => GuardJudged.AsSpan(0, Slots);

    public int PendingHits => PendingCount;

    public long Kills => KillCount;

    public long PlayerDeaths => PlayerDeathCount;

    public ReadOnlySpan<int> Stamina => StaminaCol.AsSpan(0, Slots);

    public ReadOnlySpan<long> RiseAtTick => RiseAt.AsSpan(0, Slots);

    public ReadOnlySpan<long> AutoRiseAtTick => AutoRiseAt.AsSpan(0, Slots);

    public ReadOnlySpan<long> OpenUntilMs => OpenUntil.AsSpan(0, Slots);

    public ReadOnlySpan<Arrow> Arrows => ArrowsCol.AsSpan(0, ArrowCount);

    /// <summary>
    /// Doubles the array when it is full, so the 17th arrow grows it from 16 to 32.
    /// </summary>
    public void AddArrow(in Arrow a)
    {
        if (ArrowCount == ArrowsCol.Length) Array.Resize(ref ArrowsCol, ArrowsCol.Length * 2);
        ArrowsCol[ArrowCount++] = a;
    }

    /// <summary>
    /// The tick is not consulted here; only a nonzero RiseAt counts.
    /// </summary>
    public bool IsDown(int index, long tick) => index < Slots && RiseAt[index] != 0;

    /// <summary>
    /// Passes from one tick before RiseAt: with RiseAt at 50, tick 49 passes because 49+1 &gt;= 50.
    /// While run-down rules are active, no body may rise this way.
    /// </summary>
    public bool CanRise(int index, long tick) =>
        index < Slots && RiseAt[index] != 0 && tick + 1 >= RiseAt[index] && !RunDown.Rules.Active;

    /// <summary>
    /// Copies up to three log entries, oldest first. An index at or past Slots gives an empty set.
    /// </summary>
    public TakenHits LastHits(int index)
    {
        TakenHits hits = default;
        if (index >= Slots) return hits;
        int count = HitCount[index];
        int at = index * 3;
        if (count > 0) hits.Hit0 = HitLog[at];
        if (count > 1) hits.Hit1 = HitLog[at + 1];
        if (count > 2) hits.Hit2 = HitLog[at + 2];
        hits.Count = count;
        return hits;
    }

    /// <summary>
    /// Each victim owns three consecutive HitLog cells starting at index*3. When the log is full,
    /// the two newer entries slide down and the new hit takes the last cell, so the oldest is
    /// dropped: a log of A,B,C plus D becomes B,C,D.
    /// </summary>
    public void LogHit(int index, in TakenHit hit)
    {
        int at = index * 3;
        int count = HitCount[index];
        if (count == 3)
        {
            HitLog[at] = HitLog[at + 1];
            HitLog[at + 1] = HitLog[at + 2];
            count--;
        }
        HitLog[at + count] = hit;
        HitCount[index] = (byte)(count + 1);
    }

    public void ClearHits(int index)
    {
        int at = index * 3;
        HitLog[at] = default;
        HitLog[at + 1] = default;
        HitLog[at + 2] = default;
        HitCount[index] = 0;
    }

    /// <summary>
    /// Generation 0 never matches, so a default EntityId is never held. A reused slot with a newer
    /// generation rejects ids of the older one.
    /// </summary>
    public bool Has(EntityId e) =>
        e.Generation != 0 && e.Index < (uint)Slots && Gen[(int)e.Index] == e.Generation;

    /// <summary>
    /// Resets every column for the slot, fresh or reused, and starts HP at full. Timing fields get
    /// the -inf sentinel, meaning nothing is pending. Slots grows only when the index lies past it,
    /// so adding into a gap leaves Slots unchanged.
    /// </summary>
    public void Add(EntityId e, int maxHp)
    {
        int index = (int)e.Index;
        EnsureCapacity(index);
        Gen[index] = e.Generation;
        HpCol[index] = maxHp;
        MaxHpCol[index] = maxHp;
        AttackReadyAt[index] = -2305843009213693952L;
        AttackFloor[index] = -2305843009213693952L;
        GuardStart[index] = -2305843009213693952L;
        GuardJudged[index] = -2305843009213693952L;
        GuardFloor[index] = -2305843009213693952L;
        GuardReadyAtMs[index] = 0;
        GuardUntil[index] = -2305843009213693952L;
        StaminaCol[index] = 100;
        RegenAt[index] = 0;
        ComboStep[index] = 0;
        RiseAt[index] = 0;
        AutoRiseAt[index] = 0;
        OpenUntil[index] = -2305843009213693952L;
        DrawingCol[index] = false;
        DrawStart[index] = 0;
        BowReadyAt[index] = -2305843009213693952L;
        ReleaseFloor[index] = -2305843009213693952L;
        Eats.Until[index] = 0;
        Revive.Reset(index);
        Rhythms.Step[index] = 0;
        Duels.Reset(index);
        Dodges.Reset(index);
        SwingAims.Reset(index);
        Dashes.Reset(index);
        Imbues.Reset(index);
        Guards.Reset(index);
        RunDown.Reset(index);
        Gales.Reset(index);
        ClearHits(index);
        // Slots only ever grows here, never shrinks.
        if (index >= Slots) Slots = index + 1;
    }

    /// <summary>
    /// Returns early while the index still fits Gen. Otherwise every column grows to the same
    /// capacity, which keeps them equal in length, and HitLog gets three cells per slot. A new
    /// per-slot column must be grown here and reset in Add.
    /// </summary>
    private void EnsureCapacity(int index)
    {
        if (index < Gen.Length) return;
        int capacity = EntityColumns.GrownCapacity(Gen.Length, index);
        EntityColumns.Grow(ref Gen, capacity);
        EntityColumns.Grow(ref HpCol, capacity);
        EntityColumns.Grow(ref MaxHpCol, capacity);
        EntityColumns.Grow(ref AttackReadyAt, capacity);
        EntityColumns.Grow(ref AttackFloor, capacity);
        EntityColumns.Grow(ref GuardStart, capacity);
        EntityColumns.Grow(ref GuardJudged, capacity);
        EntityColumns.Grow(ref GuardFloor, capacity);
        EntityColumns.Grow(ref GuardReadyAtMs, capacity);
        EntityColumns.Grow(ref GuardUntil, capacity);
        EntityColumns.Grow(ref StaminaCol, capacity);
        EntityColumns.Grow(ref RegenAt, capacity);
        EntityColumns.Grow(ref ComboStep, capacity);
        EntityColumns.Grow(ref RiseAt, capacity);
        EntityColumns.Grow(ref AutoRiseAt, capacity);
        EntityColumns.Grow(ref OpenUntil, capacity);
        EntityColumns.Grow(ref HitCount, capacity);
        EntityColumns.Grow(ref DrawingCol, capacity);
        EntityColumns.Grow(ref DrawStart, capacity);
        EntityColumns.Grow(ref BowReadyAt, capacity);
        EntityColumns.Grow(ref ReleaseFloor, capacity);
        EntityColumns.Grow(ref HitLog, capacity * 3);
        Eats.Grow(capacity);
        Revive.Grow(capacity);
        Rhythms.Grow(capacity);
        Duels.Grow(capacity);
        Dodges.Grow(capacity);
        SwingAims.Grow(capacity);
        Dashes.Grow(capacity);
        Imbues.Grow(capacity);
        Guards.Grow(capacity);
        RunDown.Grow(capacity);
        Gales.Grow(capacity);
    }

    /// <summary>
    /// Downed must be reduced before RiseAt is zeroed, because the test reads RiseAt. Only
    /// generation, HP, down timers, revive, run-down, hit log and the keyed rows are cleared; the
    /// other columns keep their values until the next Add resets them.
    /// </summary>
    public void Remove(EntityId e)
    {
        int index = (int)e.Index;
        if (RiseAt[index] != 0) Downed--;
        Gen[index] = 0;
        HpCol[index] = 0;
        MaxHpCol[index] = 0;
        RiseAt[index] = 0;
        AutoRiseAt[index] = 0;
        Revive.Reset(index);
        RunDown.Reset(index);
        ClearHits(index);
        Counters.Rows.Remove(e);
        Practice.Rows.Remove(e);
        RunMods.Rows.Remove(e);
    }

    /// <summary>
    /// Doubles the array when it is full, as AddArrow does.
    /// </summary>
    public void AddPending(in PendingHit p)
    {
        if (PendingCount == Pending.Length) Array.Resize(ref Pending, Pending.Length * 2);
        Pending[PendingCount++] = p;
    }

    /// <summary>
    /// Writes the counters, the slot count and the live-row count, then each live row's index,
    /// generation, HP and attack time. A row whose guard columns all hold their defaults writes a
    /// false flag and skips the six guard values; GuardUntil is not part of that test but is
    /// written inside the guarded block.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteInt64(KillCount);
        w.WriteInt64(PlayerDeathCount);
        w.WriteInt32(Slots);
        // Read uses this count to know how many indexed rows follow.
        int live = 0;
        for (int i = 0; i < Slots; i++)
            if (Gen[i] != 0) live++;
        w.WriteInt32(live);

        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            w.WriteInt32(HpCol[i]);
            w.WriteInt32(MaxHpCol[i]);
            w.WriteInt64(AttackReadyAt[i]);
            bool guarded = AttackFloor[i] != -2305843009213693952L
                || GuardStart[i] != -2305843009213693952L
                || GuardJudged[i] != -2305843009213693952L
                || GuardFloor[i] != -2305843009213693952L
                || GuardReadyAtMs[i] != 0;
            w.WriteBool(guarded);
            if (!guarded) continue;
            w.WriteInt64(AttackFloor[i]);
            w.WriteInt64(GuardStart[i]);
            w.WriteInt64(GuardJudged[i]);
            w.WriteInt64(GuardFloor[i]);
            w.WriteInt64(GuardReadyAtMs[i]);
            w.WriteInt64(GuardUntil[i]);
        }

        // A second pass in the same slot order writes the stamina, down and hit-log block behind a
        // changed flag. Read walks the slots the same way, so both sides must skip exactly the
        // same free slots.
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            // AutoRiseAt is not tested here, but it is written with the rest of the block.
            bool changed = StaminaCol[i] != 100
                || RegenAt[i] != 0
                || ComboStep[i] != 0
                || RiseAt[i] != 0
                || OpenUntil[i] != -2305843009213693952L
                || HitCount[i] != 0
                || Revive.Reviving[i];
            w.WriteBool(changed);
            if (!changed) continue;
            w.WriteInt32(StaminaCol[i]);
            w.WriteInt64(RegenAt[i]);
            w.WriteByte(ComboStep[i]);
            w.WriteInt64(RiseAt[i]);
            w.WriteInt64(AutoRiseAt[i]);
            w.WriteBool(Revive.Reviving[i]);
            w.WriteInt64(OpenUntil[i]);
            // Each logged hit is written as attacker, attack, damage and outcome, oldest first, so
            // that replaying them through LogHit on load rebuilds the same order.
            int count = HitCount[i];
            int at = i * 3;
            w.WriteByte((byte)count);
            for (int n = 0; n < count; n++)
            {
                ref TakenHit hit = ref HitLog[at + n];
                w.WriteEntity(hit.Attacker);
                w.WriteByte((byte)hit.Attack);
                w.WriteInt32(hit.Damage);
                w.WriteByte((byte)hit.Outcome);
            }
        }

        // The bow rows and every sub-table come before the arrows, and pending hits come last,
        // matching the order Read consumes them.
        WriteBowRows(w);
        w.WriteUInt16(NextArrowId);
        w.WriteInt32(ArrowCount);
        for (int n = 0; n < ArrowCount; n++)
        {
            ref Arrow arrow = ref ArrowsCol[n];
            w.WriteUInt16(arrow.Id);
            w.WriteEntity(arrow.Shooter);
            w.WriteInt32(arrow.X);
            w.WriteInt32(arrow.Y);
            w.WriteInt16(arrow.Vx);
            w.WriteInt16(arrow.Vy);
            w.WriteInt32(arrow.LeftMm);
            w.WriteInt32(arrow.Damage);
            w.WriteInt32(arrow.RewindMs);
            w.WriteInt64(arrow.BornTick);
            w.WriteByte((byte)arrow.Shot);
            w.WriteByte(arrow.Pierce);
            w.WriteInt32(arrow.Pierced);
            w.WriteInt32(arrow.CounterRewindMs);
            w.WriteBool(arrow.Burning);
            arrow.Imbue.Write(w);
            WriteBolt(w, in arrow);
        }
        WritePending(w);
    }

    /// <summary>
    /// Besides the bow columns, this writes every sub-table and side list in a fixed order.
    /// ReadBowRows reads the same order, so any addition must go into both at the same position.
    /// </summary>
    private void WriteBowRows(SimWriter w)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            bool bowed = DrawingCol[i]
                || BowReadyAt[i] != -2305843009213693952L
                || ReleaseFloor[i] != -2305843009213693952L;
            w.WriteBool(bowed);
            if (!bowed) continue;
            w.WriteBool(DrawingCol[i]);
            w.WriteInt64(DrawStart[i]);
            w.WriteInt64(BowReadyAt[i]);
            w.WriteInt64(ReleaseFloor[i]);
        }
        Revive.Write(w, this);
        WriteChops(w);
        WriteLoading(w);
        WriteRunes(w);
        Eats.Write(w, this);
        Burns.Write(w);
        WriteSupports(w);
        Attunes.Write(w);
        Rhythms.Write(w, this);
        Duels.Write(w, this);
        Dodges.Write(w, this);
        SwingAims.Write(w, this);
        Practice.Write(w);
        Dashes.Write(w, this);
        Imbues.Write(w, this);
        Guards.Write(w, this);
        RunDown.Write(w, this);
        RunMods.Write(w);
        Gales.Write(w, this);
    }

    /// <summary>
    /// A slot is read only when it is live and its saved flag is true. Otherwise the values set by
    /// Add are kept.
    /// </summary>
    private void ReadBowRows(ref SimReader r)
    {
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0 || !r.ReadBool()) continue;
            DrawingCol[i] = r.ReadBool();
            DrawStart[i] = r.ReadInt64();
            BowReadyAt[i] = r.ReadInt64();
            ReleaseFloor[i] = r.ReadInt64();
        }
        Revive.Read(ref r, this);
        ReadChops(ref r);
        ReadLoading(ref r);
        ReadRunes(ref r);
        Eats.Read(ref r, this);
        Burns.Read(ref r);
        ReadSupports(ref r);
        Attunes.Read(ref r);
        Rhythms.Read(ref r, this);
        Duels.Read(ref r, this);
        Dodges.Read(ref r, this);
        SwingAims.Read(ref r, this);
        Practice.Read(ref r);
        Dashes.Read(ref r, this);
        Imbues.Read(ref r, this);
        Guards.Read(ref r, this);
        RunDown.Read(ref r, this);
        RunMods.Read(ref r);
        Gales.Read(ref r, this);
    }

    /// <summary>
    /// Clears Gen, HP and max HP, sets Slots to 0 and grows to the saved slot count before
    /// re-adding the rows. Each row goes through Add, which resets all its columns, and then HP is
    /// overwritten with the saved value.
    /// </summary>
    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("combat", version, SaveVersion, SaveVersion);
        KillCount = r.ReadInt64();
        PlayerDeathCount = r.ReadInt64();
        int slots = r.ReadInt32();
        int live = r.ReadInt32();
        Array.Clear(Gen);
        Array.Clear(HpCol);
        Array.Clear(MaxHpCol);
        Slots = 0;
        EnsureCapacity(slots);

        for (int n = 0; n < live; n++)
        {
            int index = r.ReadInt32();
            uint gen = r.ReadUInt32();
            int hp = r.ReadInt32();
            int maxHp = r.ReadInt32();
            Add(new EntityId((uint)index, gen), maxHp);
            HpCol[index] = hp;
            AttackReadyAt[index] = r.ReadInt64();
            // A false flag means the row was saved with default guard values, and Add has already
            // set those.
            if (!r.ReadBool()) continue;
            AttackFloor[index] = r.ReadInt64();
            GuardStart[index] = r.ReadInt64();
            GuardJudged[index] = r.ReadInt64();
            GuardFloor[index] = r.ReadInt64();
            GuardReadyAtMs[index] = r.ReadInt64();
            GuardUntil[index] = r.ReadInt64();
        }
        // Set after the rows because Add only raises Slots to the highest index seen, while the
        // saved count may reach past it.
        Slots = slots;

        // Recounted from the loaded RiseAt values rather than saved.
        Downed = 0;
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0 || !r.ReadBool()) continue;
            StaminaCol[i] = r.ReadInt32();
            RegenAt[i] = r.ReadInt64();
            ComboStep[i] = r.ReadByte();
            RiseAt[i] = r.ReadInt64();
            AutoRiseAt[i] = r.ReadInt64();
            Revive.Reviving[i] = r.ReadBool();
            OpenUntil[i] = r.ReadInt64();
            int count = r.ReadByte();
            // Rejects a log longer than its three cells. Entries are replayed through LogHit,
            // which relies on HitCount starting at 0, and the ClearHits in Add ensures that.
            if (count > 3) throw new InvalidOperationException("combat save: hit log over capacity");
            for (int n = 0; n < count; n++)
            {
                var hit = new TakenHit(r.ReadEntity(), (AttackId)r.ReadByte(), r.ReadInt32(), (StrikeOutcome)r.ReadByte());
                LogHit(i, in hit);
            }
            if (RiseAt[i] != 0) Downed++;
        }

        ReadBowRows(ref r);
        NextArrowId = r.ReadUInt16();
        // Reset before AddArrow appends, so a load replaces the arrows.
        ArrowCount = 0;
        int arrows = r.ReadInt32();
        for (int n = 0; n < arrows; n++)
        {
            Arrow arrow = default;
            arrow.Id = r.ReadUInt16();
            arrow.Shooter = r.ReadEntity();
            arrow.X = r.ReadInt32();
            arrow.Y = r.ReadInt32();
            arrow.Vx = r.ReadInt16();
            arrow.Vy = r.ReadInt16();
            arrow.LeftMm = r.ReadInt32();
            arrow.Damage = r.ReadInt32();
            arrow.RewindMs = r.ReadInt32();
            arrow.BornTick = r.ReadInt64();
            arrow.Shot = (ShotKind)r.ReadByte();
            arrow.Pierce = r.ReadByte();
            arrow.Pierced = r.ReadInt32();
            arrow.CounterRewindMs = r.ReadInt32();
            arrow.Burning = r.ReadBool();
            arrow.Imbue = ImbueCharge.Read(ref r);
            // ReadBolt returns a new value that must be stored before the arrow is added.
            arrow = ReadBolt(ref r, arrow);
            AddArrow(in arrow);
        }
        ReadPending(ref r);
    }

    /// <summary>
    /// A practice post reports the full damage but loses no HP and never dies. A brain may impose a
    /// health floor, capping the damage dealt at HP minus the floor, so HP 30, floor 10 and damage
    /// 50 deal 20. A positive hit that deals nothing because HP already sits at the floor sets the
    /// third flag. A hit that takes HP to zero or below clamps it to 0, counts a kill and sets the
    /// second flag.
    /// </summary>
    public MonsterBlow DamageMonster(int i, int damage, long tick)
    {
        if (IsPracticePost(i)) return new MonsterBlow(damage, false, false);
        int floor = 0;
        if (damage > 0 && Brain?.Value is { } brain)
            floor = brain.HealthFloor(i, HpCol[i], MaxHpCol[i], tick);
        int dealt = floor > 0 ? IntMath.Min(damage, IntMath.Max(0, HpCol[i] - floor)) : damage;
        if (damage > 0 && dealt == 0) return new MonsterBlow(0, false, true);
        HpCol[i] -= dealt;
        if (HpCol[i] > 0) return new MonsterBlow(dealt, false, false);
        HpCol[i] = 0;
        KillCount++;
        return new MonsterBlow(dealt, true, false);
    }

    /// <summary>
    /// Sets HP to 0, cancels any draw, and schedules both rise times one tick past now plus their
    /// durations; while run-down rules are active, both use the bleed-out time. Calling this on a
    /// body already down counts it twice in Downed and in the death count.
    /// </summary>
    public void DownPlayer(int i, long tick, CombatTuning tuning)
    {
        HpCol[i] = 0;
        DrawingCol[i] = false;
        RiseAt[i] = tick + 1 + DownTicks(tuning);
        AutoRiseAt[i] = tick + 1 + AutoRiseTicks(tuning);
        Downed++;
        PlayerDeathCount++;
    }

    /// <summary>
    /// Clamps the result at max HP, while the amount itself is used as given.
    /// </summary>
    public void Heal(int i, int amount)
    {
        HpCol[i] = IntMath.Min(MaxHpCol[i], HpCol[i] + amount);
    }

    /// <summary>
    /// Skips unknown, zero-HP and down bodies, and treats a negative amount as 0.
    /// </summary>
    public void HealStanding(EntityId e, int amount)
    {
        if (!Has(e)) return;
        int index = (int)e.Index;
        if (HpCol[index] <= 0 || RiseAt[index] != 0) return;
        Heal(index, IntMath.Max(0, amount));
    }

    public static int StaminaCap(IStatView stats, HealthTable t, int index) =>
        stats.At(index, t.Gen[index]).StaminaMax;

    /// <summary>
    /// Rebuilds the weapon, moveset and cast-curve lookups from the defs. The sword-shield family's
    /// landing overrides the OnPress default. An item whose family is missing stays out of Weapons
    /// and so deals unscaled damage. Each talent tree's first scaling attribute selects one family
    /// curve, and every cast in that tree maps to it by content hash.
    /// </summary>
    public void SetWeapons(DefDb defs)
    {
        Weapons.Clear();
        Array.Clear(MovesetsByCode);
        SwordLanding = SwordLanding.OnPress;
        foreach (WeaponFamilyDef family in defs.All<WeaponFamilyDef>("stats"))
        {
            MovesetDef? moveset = family.Moveset;
            if (moveset is not null) MovesetsByCode[moveset.Code] = moveset;
            if (family.Id == "base:sword_shield" && family.Landing is { } landing) SwordLanding = landing;
        }
        Steps = AttackSteps.For(defs);
        foreach (ItemDef item in defs.All<ItemDef>("loadout"))
        {
            if (item.Family is { } familyId && defs.TryGet<WeaponFamilyDef>("stats", familyId, out var family))
                Weapons[item.Hash] = new WeaponScaling(family, item.PowerPerMille);
        }
        CastCurves.Clear();
        foreach (TalentTreeDef tree in defs.All<TalentTreeDef>("talents"))
        {
            WeaponFamilyDef? curve = CurveOn(defs, tree.Scaling[0]);
            if (curve is null) continue;
            foreach (TalentNodeDef node in tree.Nodes)
            {
                if (node.Cast is { } cast) CastCurves[ContentId.Hash(cast)] = curve;
            }
        }
    }

    /// <summary>
    /// Among families sharing the attribute, the one with the ordinally smallest Id wins, so the
    /// choice does not depend on def enumeration order. Returns null when no family matches.
    /// </summary>
    private static WeaponFamilyDef? CurveOn(DefDb defs, CoreAttribute attribute)
    {
        WeaponFamilyDef? best = null;
        foreach (WeaponFamilyDef family in defs.All<WeaponFamilyDef>("stats"))
        {
            if (family.Scaling == attribute && (best is null || string.CompareOrdinal(family.Id, best.Id) < 0))
                best = family;
        }
        return best;
    }

    /// <summary>
    /// A cast with no registered curve keeps its base damage. A matching curve scales at a
    /// per-mille of 1000, and rot weakening, when the surface view reports it, applies last.
    /// </summary>
    public int CastScaled(int baseDamage, uint cast, EntityId attacker, IStatView stats, long tick)
    {
        int damage = baseDamage;
        if (CastCurves.TryGetValue(cast, out WeaponFamilyDef? curve))
        {
            StatBlock block = stats.At((int)attacker.Index, attacker.Generation);
            damage = StatMath.WeaponDamage(baseDamage, curve, in block, 1000);
        }
        return Surfaces is not null && Surfaces.Value.RotWeakened(attacker, tick)
            ? Ports.Surfaces.Weakened(damage)
            : damage;
    }

    /// <summary>
    /// Run bonuses are applied after weapon scaling and weakening.
    /// </summary>
    public int Scaled(int baseDamage, EntityId attacker, ItemSlot slot, ILoadoutView loadouts, IStatView stats, long tick) =>
        RunMods.Bonused(attacker, Unbonused(baseDamage, attacker, slot, loadouts, stats, tick));

    /// <summary>
    /// The body's light hit: the first swing of its chain, its moveset's own when it wields one,
    /// scaled by the main hand like any swing.
    /// </summary>
    public int LightHit(EntityId e, CombatTuning tuning, ILoadoutView loadouts, IStatView stats, long tick)
    {
        ActionState a = Actions((int)e.Index, tick);
        // Uses step 0 of the chain: the moveset's first move when one applies, otherwise the
        // tuning's combo damage for step 0.
        int baseDamage = PlayerActions.MoveOf(in a, 0, out MovesetMove move) ? move.Damage : tuning.ComboDamage(0);
        return Scaled(baseDamage, e, ItemSlot.MainHand, loadouts, stats, tick);
    }

    /// <summary>
    /// An empty slot, or an item with no scaling entry, keeps baseDamage before any weakening.
    /// </summary>
    public int Unbonused(int baseDamage, EntityId attacker, ItemSlot slot, ILoadoutView loadouts, IStatView stats, long tick)
    {
        ItemStack worn = loadouts.WornAt(attacker, slot);
        int damage = baseDamage;
        if (!worn.IsEmpty && Weapons.TryGetValue(worn.Def, out WeaponScaling scaling))
        {
            StatBlock block = stats.At((int)attacker.Index, attacker.Generation);
            damage = StatMath.WeaponDamage(baseDamage, scaling.Family, in block, scaling.PowerPerMille);
        }
        return Surfaces is not null && Surfaces.Value.RotWeakened(attacker, tick)
            ? Ports.Surfaces.Weakened(damage)
            : damage;
    }

    /// <summary>
    /// The roll is drawn below 1000 from the rng keyed by attacker and draw. It is made only when
    /// both chance and damage are positive, so a zero-chance or zero-damage hit never crits. The
    /// bonus adds to the attacker's crit per-mille.
    /// </summary>
    public static int Crit(ModuleRng rng, EntityId attacker, uint draw, IStatView stats, int damage, out bool crit, int bonus = 0)
    {
        int chance = stats.At((int)attacker.Index, attacker.Generation).CritPerMille + bonus;
        crit = chance > 0 && damage > 0 && StatMath.IsCrit(rng.Below(attacker, draw, 1000u), chance);
        return crit ? StatMath.CritDamage(damage) : damage;
    }

    /// <summary>
    /// Writes the pending hits, then the live strikes, then the counters. ReadPending reads them in
    /// the same order.
    /// </summary>
    private void WritePending(SimWriter w)
    {
        w.WriteInt32(PendingCount);
        for (int n = 0; n < PendingCount; n++)
        {
            ref PendingHit hit = ref Pending[n];
            w.WriteEntity(hit.Defender);
            w.WriteEntity(hit.Monster);
            w.WriteInt64(hit.HitMs);
            w.WriteInt64(hit.EndMs);
            w.WriteInt64(hit.NextMs);
            w.WriteBool(hit.SeenDodge);
            w.WriteInt64(hit.DueMs);
            w.WriteInt64(hit.LandMs);
            w.WriteInt64(hit.WindowMs);
            WriteStrike(w, in hit.Strike);
        }
        WriteLive(w);
        Counters.Write(w);
    }

    /// <summary>
    /// Resets the count before AddPending appends, so a load replaces the pending hits.
    /// </summary>
    private void ReadPending(ref SimReader r)
    {
        PendingCount = 0;
        int count = r.ReadInt32();
        for (int n = 0; n < count; n++)
        {
            PendingHit hit = default;
            hit.Defender = r.ReadEntity();
            hit.Monster = r.ReadEntity();
            hit.HitMs = r.ReadInt64();
            hit.EndMs = r.ReadInt64();
            hit.NextMs = r.ReadInt64();
            hit.SeenDodge = r.ReadBool();
            hit.DueMs = r.ReadInt64();
            hit.LandMs = r.ReadInt64();
            hit.WindowMs = r.ReadInt64();
            hit.Strike = ReadStrike(ref r);
            AddPending(in hit);
        }
        ReadLive(ref r);
        Counters.Read(ref r);
    }

    /// <summary>
    /// SweepCw is stored as one byte, 0 or 1, and ReadStrike reads any nonzero byte as true.
    /// </summary>
    private static void WriteStrike(SimWriter w, in MonsterStrikeMessage st)
    {
        w.WriteInt32(st.X0);
        w.WriteInt32(st.Y0);
        w.WriteInt32(st.X1);
        w.WriteInt32(st.Y1);
        w.WriteInt32(st.HalfWidthMm);
        w.WriteInt32(st.Damage);
        w.WriteByte((byte)st.Attack);
        w.WriteByte((byte)st.Shape);
        w.WriteInt32(st.ActiveTicks);
        w.WriteByte((byte)st.Motion);
        w.WriteByte(st.Heading);
        w.WriteByte((byte)(st.SweepCw ? 1 : 0));
        w.WriteInt32(st.TravelX);
        w.WriteInt32(st.TravelY);
        w.WriteInt32(st.GrowMinMm);
    }

    /// <summary>
    /// Constructor arguments run first and the initializer runs in source order, so the reads
    /// follow the write order: four coordinates, half width and damage, then the rest.
    /// </summary>
    private static MonsterStrikeMessage ReadStrike(ref SimReader r) =>
        new(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32())
        {
            Attack = (AttackId)r.ReadByte(),
            Shape = (StrikeShape)r.ReadByte(),
            ActiveTicks = r.ReadInt32(),
            Motion = (StrikeMotion)r.ReadByte(),
            Heading = r.ReadByte(),
            SweepCw = r.ReadByte() != 0,
            TravelX = r.ReadInt32(),
            TravelY = r.ReadInt32(),
            GrowMinMm = r.ReadInt32(),
        };

    /// <summary>
    /// A missing talent view contributes 0, and the run-mod passive is always added on top.
    /// </summary>
    public int Passive(EntityId e, TalentEffect effect)
    {
        ITalentView? talents = Talents?.Value;
        return (talents != null ? talents.Passive(e, effect) : 0) + RunMods.Passive(e, effect);
    }

    /// <summary>
    /// False when there is no brain or no species for the slot.
    /// </summary>
    public bool IsPracticePost(int i)
    {
        MonsterSpeciesDef? species = Brain?.Value.SpeciesDefOf(i);
        return species is not null && species.Practice;
    }

    public ReadOnlySpan<bool> Reviving => Revive.Reviving.AsSpan(0, Slots);

    public ReadOnlySpan<bool> ReviveChannel => Revive.Channel.AsSpan(0, Slots);

    /// <summary>
    /// An index at or past Slots gives a default EntityId.
    /// </summary>
    public EntityId ReviveTargetOf(int index) => index >= Slots ? default : Revive.Target[index];

    public ReadOnlySpan<long> GraceUntilTick => Revive.GraceUntil.AsSpan(0, Slots);

    public long LastWipeTick => Revive.WipeTick;

    public long Wipes => Revive.WipeCount;

    public long Revives => Revive.ReviveCount;

    public bool IsWisp(int index) => index < Slots && RunDown.Wisp[index];

    public RunDownRules RunDowns => RunDown.Rules;

    /// <summary>
    /// The message is flagged as a run death whenever run-down rules are active.
    /// </summary>
    public DiedMessage PlayerDied(EntityId killer) =>
        new(killer, BodyKind.Player) { Run = RunDown.Rules.Active };

    /// <summary>
    /// Under run-down rules a loaded down body stands at the rules' HP; otherwise it stands at full
    /// HP.
    /// </summary>
    public int LoadedDownHp(int maxHp) => RunDown.Rules.Active ? RunDown.Rules.StandHp(maxHp) : maxHp;

    public int DownTicks(CombatTuning tuning) =>
        RunDown.Rules.Active ? RunDown.Rules.BleedOutTicks : tuning.DownTicks;

    public int AutoRiseTicks(CombatTuning tuning) =>
        RunDown.Rules.Active ? RunDown.Rules.BleedOutTicks : tuning.AutoRiseTicks;

    /// <summary>
    /// Doubles the array when it is full.
    /// </summary>
    public void AddRune(in PendingRune p)
    {
        if (RuneCount == RuneStrikes.Length) Array.Resize(ref RuneStrikes, RuneStrikes.Length * 2);
        RuneStrikes[RuneCount++] = p;
    }

    /// <summary>
    /// Each rune strike's aim and imbue write themselves. ReadRunes must read the same fields in
    /// the same order.
    /// </summary>
    private void WriteRunes(SimWriter w)
    {
        w.WriteInt32(RuneCount);
        for (int n = 0; n < RuneCount; n++)
        {
            ref PendingRune rune = ref RuneStrikes[n];
            w.WriteEntity(rune.Attacker);
            w.WriteInt32(rune.Player);
            w.WriteUInt32(rune.Rune);
            w.WriteInt64(rune.DueTick);
            w.WriteInt64(rune.PressMs);
            w.WriteInt32(rune.RewindMs);
            w.WriteByte(rune.Rank);
            rune.Aim.Write(w);
            w.WriteInt32(rune.TargetX);
            w.WriteInt32(rune.TargetY);
            w.WriteByte(rune.Landed);
            rune.Imbue.Write(w);
        }
    }

    /// <summary>
    /// A negative count throws SimFormatException. Each strike is appended through AddRune after
    /// the count is reset.
    /// </summary>
    private void ReadRunes(ref SimReader r)
    {
        RuneCount = 0;
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative rune strike count");
        for (int n = 0; n < count; n++)
        {
            PendingRune rune = default;
            rune.Attacker = r.ReadEntity();
            rune.Player = r.ReadInt32();
            rune.Rune = r.ReadUInt32();
            rune.DueTick = r.ReadInt64();
            rune.PressMs = r.ReadInt64();
            rune.RewindMs = r.ReadInt32();
            rune.Rank = r.ReadByte();
            rune.Aim = CastAim.Read(ref r);
            rune.TargetX = r.ReadInt32();
            rune.TargetY = r.ReadInt32();
            rune.Landed = r.ReadByte();
            rune.Imbue = ImbueCharge.Read(ref r);
            AddRune(in rune);
        }
    }

    public RunDamage RunDamageOf(EntityId body) => RunMods.Dealt(body);

    /// <summary>
    /// Compacts the list in place, dropping expired supports and any support of the same kind on
    /// the same target, so a new support replaces an old one rather than stacking; then it appends,
    /// doubling the array if full. With a ward on A and a bulwark on B, adding a new ward on A
    /// keeps B's bulwark and the new ward.
    /// </summary>
    public void AddSupport(in Support s, long tick)
    {
        int kept = 0;
        for (int n = 0; n < SupportCount; n++)
        {
            Support old = Supports[n];
            if (old.Until <= tick || (old.Target == s.Target && old.Kind == s.Kind)) continue;
            Supports[kept++] = old;
        }
        SupportCount = kept;
        if (SupportCount == Supports.Length) Array.Resize(ref Supports, Supports.Length * 2);
        Supports[SupportCount++] = s;
    }

    /// <summary>
    /// Returns the first unexpired support of this kind on this target, or -1 when there is none.
    /// </summary>
    private int FindSupport(EntityId e, SupportKind kind, long tick)
    {
        for (int n = 0; n < SupportCount; n++)
        {
            if (Supports[n].Target == e && Supports[n].Kind == kind && tick < Supports[n].Until) return n;
        }
        return -1;
    }

    /// <summary>
    /// Shifts later entries down so the remaining supports keep their order.
    /// </summary>
    private void RemoveSupport(int n)
    {
        for (int i = n + 1; i < SupportCount; i++) Supports[i - 1] = Supports[i];
        SupportCount--;
    }

    /// <summary>
    /// An unexpired Unbroken support grants 15; otherwise the result is 0.
    /// </summary>
    public int UnbrokenStamina(EntityId e, long tick) =>
        SupportCount > 0 && FindSupport(e, SupportKind.Unbroken, tick) >= 0 ? 15 : 0;

    /// <summary>
    /// For each unexpired bulwark whose holder still occupies its slot and is standing, take the
    /// holder's facing as an octant vector. The source (sx, sy) must lie in front, with a positive
    /// dot product. The holder is then covered, and any other body d is covered when it lies behind
    /// the holder (negative dot product) within ReachMm. With facing (1,0), a source at x+500, d at
    /// x-300 and reach 400, the dot is -300 and 90000 &lt;= 160000, so d is covered.
    /// </summary>
    public bool Bulwarked(IBodyView bodies, int d, int sx, int sy, long tick)
    {
        for (int n = 0; n < SupportCount; n++)
        {
            ref Support support = ref Supports[n];
            if (support.Kind != SupportKind.Bulwark || tick >= support.Until) continue;
            int holder = (int)support.Target.Index;
            if (holder >= bodies.SlotCount || bodies.EntityAt(holder) != support.Target || IsDown(holder, tick)) continue;
            IntGeometry.OctantVector(bodies.Facing[holder], out int fx, out int fy);
            long sourceX = sx - bodies.X[holder];
            long sourceY = sy - bodies.Y[holder];
            if (sourceX * fx + sourceY * fy <= 0) continue;
            if (d == holder) return true;
            long dx = bodies.X[d] - bodies.X[holder];
            long dy = bodies.Y[d] - bodies.Y[holder];
            if (dx * fx + dy * fy < 0 && dx * dx + dy * dy <= (long)support.ReachMm * support.ReachMm) return true;
        }
        return false;
    }

    /// <summary>
    /// The first matching ward is consumed, so each ward absorbs one hit.
    /// </summary>
    public bool TakeWard(EntityId e, long tick)
    {
        if (SupportCount == 0) return false;
        int at = FindSupport(e, SupportKind.Ward, tick);
        if (at < 0) return false;
        RemoveSupport(at);
        return true;
    }

    /// <summary>
    /// An active hold-on saves the body at 1 HP without being used up. Otherwise a last light is
    /// consumed and turned into a hold-on lasting 100 ticks, so further lethal hits in that window
    /// are spared as well. With neither support, the method returns false and leaves HP untouched.
    /// </summary>
    public bool Spared(EntityId e, long tick)
    {
        if (SupportCount == 0) return false;
        int index = (int)e.Index;
        if (FindSupport(e, SupportKind.HoldOn, tick) < 0)
        {
            int lastLight = FindSupport(e, SupportKind.LastLight, tick);
            if (lastLight < 0) return false;
            RemoveSupport(lastLight);
            var holdOn = new Support { Target = e, Kind = SupportKind.HoldOn, Until = tick + 100 };
            AddSupport(in holdOn, tick);
        }
        HpCol[index] = 1;
        return true;
    }

    /// <summary>
    /// Each support is written as target, kind, expiry and reach, in list order.
    /// </summary>
    private void WriteSupports(SimWriter w)
    {
        w.WriteInt32(SupportCount);
        for (int n = 0; n < SupportCount; n++)
        {
            w.WriteEntity(Supports[n].Target);
            w.WriteByte((byte)Supports[n].Kind);
            w.WriteInt64(Supports[n].Until);
            w.WriteInt32(Supports[n].ReachMm);
        }
    }

    /// <summary>
    /// Kinds outside 1–5 and negative reach are rejected. Unlike AddSupport, entries are appended
    /// as saved, with no dropping of expired entries or duplicates.
    /// </summary>
    private void ReadSupports(ref SimReader r)
    {
        SupportCount = 0;
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("combat save: negative support count");
        for (int n = 0; n < count; n++)
        {
            var support = new Support
            {
                Target = r.ReadEntity(),
                Kind = (SupportKind)r.ReadByte(),
                Until = r.ReadInt64(),
                ReachMm = r.ReadInt32(),
            };
            if ((byte)support.Kind is < 1 or > 5 || support.ReachMm < 0)
                throw new SimFormatException("combat save: a bad support kind");
            if (SupportCount == Supports.Length) Array.Resize(ref Supports, Supports.Length * 2);
            Supports[SupportCount++] = support;
        }
    }

    /// <summary>
    /// Doubles the array when it is full.
    /// </summary>
    public void AddChop(in PendingChop c)
    {
        if (ChopCount == Chops.Length) Array.Resize(ref Chops, Chops.Length * 2);
        Chops[ChopCount++] = c;
    }

    /// <summary>
    /// Drops every deferred chop by this attacker and keeps the rest in their order.
    /// </summary>
    public void RemoveChopOf(EntityId attacker)
    {
        int kept = 0;
        for (int n = 0; n < ChopCount; n++)
        {
            if (Chops[n].Attacker != attacker) Chops[kept++] = Chops[n];
        }
        ChopCount = kept;
    }

    /// <summary>
    /// Each chop is written field by field and ends with its imbue. ReadChops must read the same
    /// order.
    /// </summary>
    private void WriteChops(SimWriter w)
    {
        w.WriteInt32(ChopCount);
        for (int n = 0; n < ChopCount; n++)
        {
            ref PendingChop chop = ref Chops[n];
            w.WriteEntity(chop.Attacker);
            w.WriteInt32(chop.Player);
            w.WriteByte(chop.Code);
            w.WriteByte(chop.Hit);
            w.WriteInt64(chop.DueTick);
            w.WriteInt64(chop.PressMs);
            w.WriteInt32(chop.RewindMs);
            w.WriteInt32(chop.CounterRewindMs);
            w.WriteInt32(chop.AimX);
            w.WriteInt32(chop.AimY);
            w.WriteByte(chop.Level);
            chop.Imbue.Write(w);
        }
    }

    /// <summary>
    /// Resets the count before AddChop appends, so a load replaces the chops.
    /// </summary>
    private void ReadChops(ref SimReader r)
    {
        ChopCount = 0;
        int count = r.ReadInt32();
        for (int n = 0; n < count; n++)
        {
            PendingChop chop = default;
            chop.Attacker = r.ReadEntity();
            chop.Player = r.ReadInt32();
            chop.Code = r.ReadByte();
            chop.Hit = r.ReadByte();
            chop.DueTick = r.ReadInt64();
            chop.PressMs = r.ReadInt64();
            chop.RewindMs = r.ReadInt32();
            chop.CounterRewindMs = r.ReadInt32();
            chop.AimX = r.ReadInt32();
            chop.AimY = r.ReadInt32();
            chop.Level = r.ReadByte();
            chop.Imbue = ImbueCharge.Read(ref r);
            AddChop(in chop);
        }
    }
}
