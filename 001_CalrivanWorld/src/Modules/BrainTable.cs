/*
 * Keeps each monster's brain state in parallel column arrays indexed by entity slot, with
 * `Monsters` listing the occupied slots in ascending order. `Add` grows every column through
 * `EnsureCapacity` and its `Grow*` helpers, resets one row, and inserts the slot into the sorted
 * list. The read-only spans handed out through `IBrainView` are cut to `Slots`, so spare capacity
 * is hidden from readers. `Write` walks the rows in slot order and then writes camps, cleared
 * slots, sows, bosses, the tail, lands, parries, paths, travels and tokens. `Read` must consume
 * that same sequence: it clears the table, replays `Add` with the default species and then swaps
 * in the saved one. Camp membership is a lazily rebuilt index that `Add`, `SetCamp` and `NewCamp`
 * mark stale.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// The brain's tables: one row per monster, in columns and not in storage.
/// `Monsters` keeps the ascending index of each occupied slot.
internal sealed partial class BrainTable : IBrainView
{
    // ---- the table ------------------------------------------------------------------------

    public int[] Monsters = new int[256];
    /// <summary>
    /// Count of valid entries at the front of `Monsters`; entries past it are leftovers.
    /// </summary>
    public int MonsterTotal;
    /// <summary>
    /// Number of camps; `CampDue`, `CampDeadline` and `CampNightMade` are meaningful only below
    /// this index.
    /// </summary>
    public int CampTotal;
    /// <summary>
    /// Reported to readers as `ThinkingLastTick`.
    /// </summary>
    public int Thinking;
    /// <summary>
    /// One past the highest slot added, or the saved capacity after `Read`; every exposed span and
    /// every bounds check here cuts at this value.
    /// </summary>
    public int Slots;

    // ---- the table: columns ---------------------------------------------------------------

    public uint[] Gen = [];
    public int[] HomeX = [], HomeY = [];
    public MonsterState[] StateCol = [];
    public long[] StateUntil = [];                // tick when the current state ends
    public EntityId[] Target = [];
    public int[] Leash = [], Camp = [];
    public byte[] Heading = [];
    public int[] FromX = [], FromY = [];
    /// <summary>
    /// These start at 8 entries; `NewCamp` doubles them together with `CampNightMade` when
    /// `CampTotal` reaches their length.
    /// </summary>
    public long[] CampDue = new long[8], CampDeadline = new long[8];
    /// <summary>
    /// Prefix offsets with CampTotal + 1 entries: camp c's members sit at positions `_campStart[c]`
    /// up to but not including `_campStart[c+1]` of `_campMembers`.
    /// </summary>
    int[] _campStart = new int[9];
    /// <summary>
    /// Flat member list filled by `IndexCamps`, grouped by camp and in slot order within each camp.
    /// </summary>
    int[] _campMembers = new int[256];
    /// <summary>
    /// Set by `Add`, `SetCamp` and `NewCamp`, and cleared only at the end of `IndexCamps`;
    /// `CampMembers` rebuilds the index whenever it is set.
    /// </summary>
    bool _campsDirty = true;
    public byte[] CampNightMade = new byte[8];
    public int[] GoalX = [], GoalY = [];
    public long[] TargetHitAt = [];                         // 0 = unhit
    public short[] WantVx = [], WantVy = [];                 // per-tick intent
    public int[] LeapLen = [];
    public long[] GiveUpAt = [];
    public short[] Speed = [];                     // one per monster
    public uint[] SpeciesCol = [];
    public MonsterSpeciesDef[] Sp = [];
    /// <summary>
    /// -1 means the slot has no hold row. Newly grown capacity is filled with -1 in
    /// `EnsureCapacity`, and `Read` refills every entry with -1.
    /// </summary>
    public int[] HoldRowOf = [];
    public readonly HoldRows Hold = new();
    public byte[] ActionCol = [], LobCol = [];
    public uint[] SlotCol = [];
    public long[] NextBloom = [];
    public byte[] Beat = [];
    public long[] ChillUntil = [];
    public short[] ChillRime = [];
    public long[] FrozenTill = [];
    public readonly List<uint> ClearedSlots = new();
    public readonly List<EntityId> ClearedBy = new();
    public readonly List<int> ClearedLevel = new();
    public readonly SowRows Sows = new();
    public readonly MonsterPaths Paths = new();
    public readonly BossFights Bosses = new();
    public EntityId[] GroupCol = [];
    public byte[] GroupSize = [];
    public bool[] GroupMaxHpDue = [];
    public int[] LevelCol = [], ScaleCol = [], PartyHpCol = [], PartyDmgCol = [];
    public byte[] ExtraCol = [];
    /// <summary>
    /// -1 means no pick; a loaded value must lie between -1 and 7.
    /// </summary>
    public sbyte[] Picked = [];
    public long[] PickedUntil = [];
    public ulong[] History = [];
    public int[] PoiseCol = [];
    public long[] PoiseBlowTick = [], PoiseCalmUntil = [];
    public byte[] FlinchRun = [];
    public int[] OrbitX = [], OrbitY = [];
    public long[] OrbitTick = [];
    public byte[] OrbitBits = [];
    public long[] BackUntil = [];
    public byte[] NightBits = [];
    public readonly List<int> NightWanted = new();
    public NightMode Force;
    public int TelegraphOverride;
    public TokenStats TokenStats;
    public readonly Obririx.Sim.Kernel.EntityTable<byte> Parried = new("monsters"); // players who perfect-guarded a ranked monster
    public readonly Dictionary<int, MotherRow> Mothers = new(); // the monsters that lay eggs, by slot
    // ---- settled land -------------------------------------------------------------------

    public readonly Obririx.Sim.Kernel.EntityTable<LandRow> Lands = new("monsters");

    /// <summary>
    /// Span over the list's backing array; it is only good until `Sows.Summons` is next changed in
    /// size.
    /// </summary>
    public System.ReadOnlySpan<MonsterSummon> Summons => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(Sows.Summons);
    public long SummonedThrough => Sows.SummonedThrough;
    public int MonsterCount => MonsterTotal;
    public int ThinkingLastTick => Thinking;
    /// <summary>
    /// Every span below is cut at `Slots`, so readers never see capacity past the last slot.
    /// </summary>
    public System.ReadOnlySpan<MonsterState> State => StateCol.AsSpan(0, Slots);
    public System.ReadOnlySpan<short> DesiredVx => WantVx.AsSpan(0, Slots);
    public System.ReadOnlySpan<short> DesiredVy => WantVy.AsSpan(0, Slots);

    /// Bosses on the board right now.
    public int TaprootBossCount
    {
        // Counts boss rows whose monster uses a script with `Room` set, walking `Bosses.Rows` on
        // each call.
        get
        {
            int count = 0;
            var rows = Bosses.Rows;
            for (int r = 0; r < rows.Count; r++) if (IsTaproot(rows[r].Monster)) count++;
            return count;
        }
    }

    /// <summary>
    /// Returns the k-th such boss, counting from 0 in `Bosses.Rows` order; k = 1 gives the second
    /// match. It throws if there are k or fewer matches.
    /// </summary>
    public int TaprootBossAt(int k)
    {
        var rows = Bosses.Rows;
        for (int r = 0; r < rows.Count; r++) if (IsTaproot(rows[r].Monster) && k-- == 0) return rows[r].Monster;
        throw new System.ArgumentOutOfRangeException(nameof(k));
    }

    /// Percent of max hp, or 0 for a body that is not one of ours.
    public int HeartrotMeter(int monster) => IsTaproot(monster) ? Bosses.MeterPercent(monster) : 0;

    /// <summary>
    /// Bounded only from above. A null species or script yields false.
    /// </summary>
    bool IsTaproot(int i) => i < Slots && Sp[i]?.Script is { Room: true };
    public System.ReadOnlySpan<long> StateUntilTick => StateUntil.AsSpan(0, Slots);
    public System.ReadOnlySpan<byte> LungeHeading => Heading.AsSpan(0, Slots);
    public System.ReadOnlySpan<int> LungeFromX => FromX.AsSpan(0, Slots);
    public System.ReadOnlySpan<int> LungeFromY => FromY.AsSpan(0, Slots);
    System.ReadOnlySpan<int> IBrainView.HomeX => HomeX.AsSpan(0, Slots);
    System.ReadOnlySpan<int> IBrainView.HomeY => HomeY.AsSpan(0, Slots);
    public System.ReadOnlySpan<int> LeashMm => Leash.AsSpan(0, Slots);
    public System.ReadOnlySpan<uint> Species => SpeciesCol.AsSpan(0, Slots);
    System.ReadOnlySpan<EntityId> IBrainView.Target => Target.AsSpan(0, Slots);
    public System.ReadOnlySpan<byte> Action => ActionCol.AsSpan(0, Slots);
    public System.ReadOnlySpan<byte> LobSteps => LobCol.AsSpan(0, Slots);

    // ---- parries --------------------------------------------------------------------------

    public bool HasParried(EntityId player) => Parried.TryGet(player, out _);

    /// <summary>
    /// Only species with a nonzero rank record a parry, and a player already present keeps the
    /// existing entry.
    /// </summary>
    public void PerfectGuarded(int i, EntityId player)
    {
        if (Sp[i].Rank != 0 && !HasParried(player)) Parried.Set(player, 1);
    }

    /// <summary>
    /// Each entry is a single byte. Its presence carries the meaning; `PerfectGuarded` writes 1
    /// every time.
    /// </summary>
    void WriteParried(SimWriter w) => Parried.Write(w, static (w, in b) => w.WriteByte(b));
    /// <summary>
    /// The same constant is passed as both version bounds, so only the current format is read.
    /// </summary>
    void ReadParried(ref SimReader r, int version) =>
        Parried.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader r, int v) => r.ReadByte());

    // ---- beats ----------------------------------------------------------------------------

    public const byte NoBeat = 0, SecondBeat = 1, SlowBeat = 2;

    /// <summary>
    /// Beats use the three constants above; `ReadBeat` rejects anything above `SlowBeat`.
    /// </summary>
    void GrowBeats(int cap) => EntityColumns.Grow(ref Beat, cap);
    void ResetBeat(int i) => Beat[i] = NoBeat;
    void WriteBeat(SimWriter w, int i) => w.WriteByte(Beat[i]);
    void ReadBeat(ref SimReader r, int i)
    {
        Beat[i] = r.ReadByte();
        // A byte cannot be negative, so this one test keeps a loaded beat within 0 to 2.
        if (Beat[i] > SlowBeat) throw new SimFormatException("monster beat: out of range");
    }

    // ---- mothers --------------------------------------------------------------------------

    /// A mother is a monster whose script has a "volley" move.
    public bool IsMother(int i) => Sp[i].Script is { } s && s.BlockMove("volley") >= 0;
    /// Never returns null: a missing row is created on first read.
    public MotherRow Mother(int i)
    {
        // A slot without a row gets a fresh `MotherRow`, stored before it is returned, so later
        // calls see the same object.
        if (!Mothers.TryGetValue(i, out MotherRow row)) { row = new MotherRow(); Mothers[i] = row; }
        return row;
    }
    /// The telegraph code of the volley shot being wound up, or 0.
    public int PriorCircle(int i)
    {
        // Walks from the action byte to the volley shot being wound up, and reads that shot's
        // heading and steps.
        MotherRow m = default;
        BossScript s = null;
        // Returns 0 unless the monster is in `WindUp`, has a mother row and has a script. The
        // assignments happen only once the earlier tests pass.
        if (StateCol[i] != MonsterState.WindUp || !Mothers.TryGetValue(i, out m) || (s = Sp[i].Script) is null) return 0;
        int slot = s.BlockMove("volley");
        if (slot < 0) return 0;
        // `ActionCol` holds the volley move's id plus an offset. For example, with a volley id of
        // 10 and an action of 12, k = 2 and shot index 1 is used. Only k of 1 or 2 yields a code,
        // so the third stored shot is never read here.
        int k = ActionCol[i] - (byte)Sp[i].Move(s.Moves[slot].RoleIndex).Id;
        return k < 1 || k >= 3 ? 0 : MonsterAttacks.PriorCode(m.Heading[k - 1], m.Steps[k - 1]);
    }

    void WriteMother(SimWriter w, int i)
    {
        // A slot with no row writes a fresh default row, so the record has the same length either
        // way. `ReadMother` then creates a row through `Mother`.
        MotherRow m = Mothers.TryGetValue(i, out MotherRow row) ? row : new MotherRow();
        w.WriteInt64(m.VolleyStart); w.WriteInt32(m.VolleyNext);
        w.WriteInt32(m.Telegraph);
        // Always three shots of target, heading and steps, matching the three-entry arrays read
        // back in `ReadMother`.
        for (int k = 0; k < 3; k++)
        {
            w.WriteEntity(m.Target[k]);
            w.WriteByte(m.Heading[k]);
            w.WriteByte(m.Steps[k]);
        }
    }
    void ReadMother(ref SimReader r, int i)
    {
        // Reading goes through `Mother`, so the row exists after load even if it was default when
        // written.
        MotherRow m = Mother(i);
        m.VolleyStart = r.ReadInt64(); m.VolleyNext = r.ReadInt32();
        m.Telegraph = r.ReadInt32();
        for (int k = 0; k < 3; k++)
        {
            m.Target[k] = r.ReadEntity();
            m.Heading[k] = r.ReadByte();
            m.Steps[k] = r.ReadByte();
        }
    }

    // ---- chill ----------------------------------------------------------------------------

    public bool Chilled(int monster, long tick) => (uint)monster < (uint)Slots && Gen[monster] != 0 && ChillUntil[monster] > tick;
    /// <summary>
    /// Returns 0 for an out-of-range or empty slot. Unlike `Chilled`, it does not compare against a
    /// tick.
    /// </summary>
    public long FrozenUntil(int monster) => (uint)monster < (uint)Slots && Gen[monster] != 0 ? FrozenTill[monster] : 0;

    void GrowChill(int cap)
    {
        // Chill columns grow together, so a slot valid for one is valid for all three.
        EntityColumns.Grow(ref ChillUntil, cap); EntityColumns.Grow(ref ChillRime, cap); EntityColumns.Grow(ref FrozenTill, cap);
    }
    void ResetChill(int i) { ChillUntil[i] = 0; ChillRime[i] = 0; FrozenTill[i] = 0; }

    public void Chill(int i, long until, int rime)
    {
        // A new chill can only extend the end tick. The rime is replaced outright, clamped to
        // 0–1000. For example, with 800 stored, `Chill(i, 500, 2000)` keeps 800 and sets the rime
        // to 1000.
        if (ChillUntil[i] < until) ChillUntil[i] = until;
        ChillRime[i] = (short)IntMath.Clamp(rime, 0, 1000);
    }

    /// A telegraph's length, stretched while the monster is chilled.
    public int Telegraph(int i, int ticks, long tick)
    {
        // A positive override replaces the base length before any chill stretch is applied.
        if (TelegraphOverride > 0) ticks = TelegraphOverride;
        // Unchilled monsters get the length unchanged. Chilled ones have it lengthened by
        // `TalentPassives.More` using the slot's rime.
        return Chilled(i, tick) ? (int)TalentPassives.More(ticks, ChillRime[i]) : ticks;
    }

    /// Slows a chilled monster's movement intent.
    public void ChillStep(int i, long tick)
    {
        // Only chilled monsters that are chasing or returning are slowed. Wind-ups and other
        // states keep their intent.
        if (!Chilled(i, tick)) return;
        if (StateCol[i] is not (MonsterState.Chase or MonsterState.Return)) return;
        // Hold-using monsters get the smaller reduction value (150 against 300).
        int slow = UsesHold(i) ? 150 : 300;
        WantVx[i] = (short)TalentPassives.Less(WantVx[i], slow);
        WantVy[i] = (short)TalentPassives.Less(WantVy[i], slow);
    }

    void WriteChill(SimWriter w, int i)
    {
        w.WriteInt64(ChillUntil[i]);
        w.WriteInt16(ChillRime[i]);
        w.WriteInt64(FrozenTill[i]);
    }
    void ReadChill(ref SimReader r, int i)
    {
        ChillUntil[i] = r.ReadInt64();
        ChillRime[i] = r.ReadInt16();
        FrozenTill[i] = r.ReadInt64();
    }

    /// <summary>
    /// Zeroes the per-tick intent and also clears the path aim held by `Paths` for this slot.
    /// </summary>
    public void ClearWish(int i)
    {
        WantVx[i] = 0; WantVy[i] = 0;
        Paths.ClearAim(i);
    }

    // ---- defense math ---------------------------------------------------------------------

    /// Percent of damage a hit from (dx, dy) deals to the monster.
    public int FrontDamagePercent(int monster, int dx, int dy)
    {
        // The checks run in priority order and the first match wins. An invalid slot takes full
        // damage, and a `Room` boss defers to its fight row.
        if (monster < 0 || monster >= Slots || Gen[monster] == 0) return 100;
        if (Sp[monster].Script is { Room: true }) return Bosses.TakenPercent(monster);
        // Action 7 in `Recover` takes 150% from any direction, and this is checked before poise.
        if (ActionCol[monster] == 7 && StateCol[monster] == MonsterState.Recover) return 150;
        // A broken-poise monster takes 200% from behind and 150% otherwise.
        if (PoiseBroken(monster)) return MonsterAttacks.FromBehind(dx, dy, Heading[monster]) ? 200 : 150;
        int front = Sp[monster].FrontDamagePercent;
        // The frontal reduction is skipped if the species has none (100 or more), the monster is
        // dead, or its action is a break.
        if (front >= 100 || StateCol[monster] == MonsterState.Dead || MonsterAttacks.IsBreak(ActionCol[monster])) return 100;
        byte from = Lunge.HeadingOf(dx, dy);
        // The reduced percent applies only when the hit's heading lies within 43 heading units of
        // the monster's facing. Otherwise damage is full.
        return MonsterAttacks.HeadingGap(from, Heading[monster]) <= 43 ? front : 100;
    }

    // ---- hold -----------------------------------------------------------------------------

    public int HoldOf(int monster, EntityId player)
    {
        // Returns 0 for an invalid slot, a slot without a hold row, or a player not found in that
        // row.
        if (monster < 0 || monster >= Slots || Gen[monster] == 0 || HoldRowOf[monster] < 0) return 0;
        int at = Hold.Find(HoldRowOf[monster], player);
        return at < 0 ? 0 : Hold.Value[at];
    }
    /// <summary>
    /// Tests only for a row, unlike `UsesHold`, which also checks the species flag.
    /// </summary>
    public bool KeepsHold(int monster) => monster >= 0 && monster < Slots && Gen[monster] != 0 && HoldRowOf[monster] >= 0;

    // ---- rows -----------------------------------------------------------------------------

    public bool Has(EntityId e) => e.Generation != 0 && e.Index < (uint)Slots && Gen[(int)e.Index] == e.Generation;

    /// <summary>
    /// `Gen.Length` stands for the capacity of every column. Any column added to the table must be
    /// grown here or in one of the `Grow*` helpers, or indexing a new slot will fail.
    /// </summary>
    void EnsureCapacity(int index)
    {
        if (index < Gen.Length) return;
        // The new capacity comes from `EntityColumns.GrownCapacity`, and every column below grows
        // to that one size.
        int cap = EntityColumns.GrownCapacity(Gen.Length, index);
        EntityColumns.Grow(ref Gen, cap);
        EntityColumns.Grow(ref HomeX, cap); EntityColumns.Grow(ref HomeY, cap);
        EntityColumns.Grow(ref StateCol, cap); EntityColumns.Grow(ref StateUntil, cap);
        EntityColumns.Grow(ref Target, cap);
        EntityColumns.Grow(ref Leash, cap); EntityColumns.Grow(ref Camp, cap);
        EntityColumns.Grow(ref Heading, cap); EntityColumns.Grow(ref FromX, cap); EntityColumns.Grow(ref FromY, cap);
        EntityColumns.Grow(ref LeapLen, cap); EntityColumns.Grow(ref GiveUpAt, cap);
        EntityColumns.Grow(ref GoalX, cap); EntityColumns.Grow(ref GoalY, cap);
        EntityColumns.Grow(ref WantVx, cap); EntityColumns.Grow(ref WantVy, cap);
        EntityColumns.Grow(ref Speed, cap);
        GrowSpacing(cap);
        GrowWild(cap);
        EntityColumns.Grow(ref SpeciesCol, cap); EntityColumns.Grow(ref Sp, cap);
        EntityColumns.Grow(ref ActionCol, cap); EntityColumns.Grow(ref LobCol, cap);
        EntityColumns.Grow(ref SlotCol, cap); EntityColumns.Grow(ref NextBloom, cap);
        GrowLevels(cap);
        int old = HoldRowOf.Length;
        EntityColumns.Grow(ref HoldRowOf, cap);
        // Only the newly added tail is set to -1, so existing hold rows stay as they are.
        HoldRowOf.AsSpan(old).Fill(-1);
    }

    /// <summary>
    /// Overwrites every column for slot `e.Index` with fresh values, so a reused slot inherits
    /// nothing from its previous occupant. It does not search `Monsters` for the slot first, so
    /// callers pass a slot that is not already listed.
    /// </summary>
    public void Add(EntityId e, int homeX, int homeY, int leash, MonsterSpeciesDef species)
    {
        int i = (int)e.Index;
        EnsureCapacity(i);
        Gen[i] = e.Generation;
        SpeciesCol[i] = species.Hash; Sp[i] = species;
        HomeX[i] = homeX; HomeY[i] = homeY; Leash[i] = leash;
        // -1 means no camp. Any camp change makes the camp index stale.
        Camp[i] = -1; _campsDirty = true;
        Heading[i] = 0; FromX[i] = homeX; FromY[i] = homeY;
        LeapLen[i] = 0; GiveUpAt[i] = 0;
        StateCol[i] = MonsterState.Idle; StateUntil[i] = 0; Target[i] = EntityId.None;
        GoalX[i] = homeX; GoalY[i] = homeY;
        WantVx[i] = 0; WantVy[i] = 0; Speed[i] = 0;
        ClearSpacing(i);
        ActionCol[i] = 0; LobCol[i] = 0; SlotCol[i] = 0; NextBloom[i] = 0;
        // Scales are per mille, so 1000 means unscaled. They are set before `ResetWild` because
        // `ResetPoise` reads them.
        LevelCol[i] = species.Level; ScaleCol[i] = 1000; PartyHpCol[i] = 1000; PartyDmgCol[i] = 1000; ExtraCol[i] = 0;
        ClearGroup(i);
        // `false` also clears the night bits; `Recall` passes true to keep them.
        ResetWild(i, false);
        SetHoldRow(i, species);
        // Drops any volley state left from the slot's previous occupant.
        Mothers.Remove(i);
        if (i >= Slots) Slots = i + 1;
        // `Monsters` doubles when full, so it always has room for the shift below.
        if (MonsterTotal == Monsters.Length) Array.Resize(ref Monsters, Monsters.Length * 2);
        // keep `Monsters` ascending
        int k = MonsterTotal;
        // Insertion step of an insertion sort. For example, with [2, 5, 9] and i = 6, the 9 moves
        // right and the result is [2, 5, 6, 9].
        while (k > 0 && Monsters[k - 1] > i) { Monsters[k] = Monsters[k - 1]; k--; }
        Monsters[k] = i;
        MonsterTotal++;
    }

    /// <summary>
    /// Species without hold leave `HoldRowOf` as it is. A slot that already has a row gets it
    /// cleared instead of a second row.
    /// </summary>
    void SetHoldRow(int i, MonsterSpeciesDef species)
    {
        if (!species.UsesHold) return;
        if (HoldRowOf[i] < 0) HoldRowOf[i] = Hold.NewRow(i);
        else Hold.Clear(HoldRowOf[i]);
    }

    /// Sends a monster home to (x, y) and resets its fight state; night bits are kept.
    public void Recall(int i, int x, int y)
    {
        // Home, lunge start and goal all move to the new point, so nothing pulls the monster back
        // to its old home.
        HomeX[i] = x; HomeY[i] = y; FromX[i] = x; FromY[i] = y; GoalX[i] = x; GoalY[i] = y;
        Heading[i] = 0; LeapLen[i] = 0; GiveUpAt[i] = 0;
        StateCol[i] = MonsterState.Idle; StateUntil[i] = 0; Target[i] = EntityId.None;
        WantVx[i] = 0; WantVy[i] = 0; Speed[i] = 0;
        ClearSpacing(i);
        ActionCol[i] = 0; LobCol[i] = 0; NextBloom[i] = 0;
        // Poise, chill, beat, picks and hit tick are reset. Night bits survive because `keepNight`
        // is true.
        ResetWild(i, true);
        SetHoldRow(i, Sp[i]);
    }

    /// <summary>
    /// Needs both a row and the species flag, so a reused row under a non-hold species does not
    /// count.
    /// </summary>
    public bool UsesHold(int i) => HoldRowOf[i] >= 0 && Sp[i].UsesHold;

    // ---- save -----------------------------------------------------------------------------

    public const int SaveVersion = 30;
    public const long NotHit = 0;
    /// <summary>
    /// At most four players per fight group; `GroupCol` holds four entries per slot.
    /// </summary>
    const int GroupStride = 4;

    /// <summary>
    /// The field order here is the file format. `Read` must mirror it step for step, including the
    /// conditional hold and mother blocks.
    /// </summary>
    public void Write(SimWriter w)
    {
        w.WriteInt32(Slots); w.WriteInt32(MonsterTotal);
        for (int k = 0; k < MonsterTotal; k++)
        {
            int i = Monsters[k];
            w.WriteInt32(i); w.WriteUInt32(Gen[i]);
            w.WriteInt32(HomeX[i]); w.WriteInt32(HomeY[i]); w.WriteInt32(Leash[i]); w.WriteInt32(Camp[i]);
            w.WriteByte((byte)StateCol[i]); w.WriteInt64(StateUntil[i]); w.WriteEntity(Target[i]);
            w.WriteInt32(GoalX[i]); w.WriteInt32(GoalY[i]);
            w.WriteByte(Heading[i]); w.WriteInt32(FromX[i]); w.WriteInt32(FromY[i]);
            w.WriteInt32(LeapLen[i]); w.WriteInt64(GiveUpAt[i]);
            w.WriteInt16(WantVx[i]); w.WriteInt16(WantVy[i]);
            // The species is saved by hash; its definition comes from the packs on load.
            w.WriteUInt32(SpeciesCol[i]);
            // Hold data is written only when `UsesHold` is true. `Read` decides the same thing
            // from the species it resolves from the hash just before.
            if (UsesHold(i)) Hold.Write(w, HoldRowOf[i]);
            w.WriteByte(ActionCol[i]); w.WriteByte(LobCol[i]);
            w.WriteUInt32(SlotCol[i]);
            w.WriteInt64(NextBloom[i]);
            // Mother rows depend on the species script having a volley move, which `Read` also
            // knows by this point.
            if (IsMother(i)) WriteMother(w, i);
            w.WriteInt16(Speed[i]);
            WriteRowTail(w, i);
            WriteLevel(w, i);
        }
        // The camp count comes after all rows, so reading rows never depends on camps.
        w.WriteInt32(CampTotal);
        for (int i = 0; i < CampTotal; i++) { w.WriteInt64(CampDue[i]); w.WriteInt64(CampDeadline[i]); }
        WriteCleared(w);
        Sows.Write(w);
        Bosses.Write(w);
        WriteTail(w);
        WriteLands(w);
        WriteParried(w);
        Paths.Write(w);
        WriteTravels(w);
        WriteTokens(w);
    }

    /// <summary>
    /// Marks the camp index stale, so the next `CampMembers` call rebuilds it.
    /// </summary>
    public void SetCamp(int i, int camp) { Camp[i] = camp; _campsDirty = true; }

    /// <summary>
    /// The span reads the shared `_campMembers` buffer, so a later rebuild can change or replace
    /// what it covers. `camp` must be below `CampTotal`.
    /// </summary>
    public System.ReadOnlySpan<int> CampMembers(int camp)
    {
        if (_campsDirty) IndexCamps();
        return _campMembers.AsSpan(_campStart[camp], _campStart[camp + 1] - _campStart[camp]);
    }

    /// <summary>Rebuilds the camp index: each camp's members in slot order, counted then filled
    /// over the monster list. Monsters of no camp (a negative camp) are left out.</summary>
    void IndexCamps()
    {
        // The offset array is reused when it is large enough and only the needed part is zeroed.
        if (_campStart.Length < CampTotal + 1) _campStart = new int[CampTotal + 1];
        System.Array.Clear(_campStart, 0, CampTotal + 1);
        for (int k = 0; k < MonsterTotal; k++)
        {
            int c = Camp[Monsters[k]];
            // Counts go one place to the right, so the prefix sum below turns them into start
            // offsets. For example, slots 3 (camp 1), 5 (camp 0) and 8 (camp 1) give counts [0, 1,
            // 2].
            if ((uint)c < (uint)CampTotal) _campStart[c + 1]++;
        }
        // The prefix sum turns [0, 1, 2] into [0, 1, 3], so camp 0 owns position 0 and camp 1 owns
        // positions 1 and 2.
        for (int c = 0; c < CampTotal; c++) _campStart[c + 1] += _campStart[c];
        // Grows to twice the needed size to leave headroom for later rebuilds.
        if (_campMembers.Length < _campStart[CampTotal]) _campMembers = new int[_campStart[CampTotal] * 2];
        // Each camp's next free place starts at its own start, so the fill keeps slot order.
        int[] next = new int[CampTotal];
        System.Array.Copy(_campStart, next, CampTotal);
        for (int k = 0; k < MonsterTotal; k++)
        {
            int i = Monsters[k];
            int c = Camp[i];
            // Continuing the example, the fill gives [5, 3, 8]. Negative or too-large camps, such
            // as the -2, -3 and -4 markers, are skipped.
            if ((uint)c < (uint)CampTotal) _campMembers[next[c]++] = i;
        }
        _campsDirty = false;
    }

    /// <summary>
    /// Appends a camp with zeroed timers and night flag, and returns its index.
    /// </summary>
    public int NewCamp()
    {
        _campsDirty = true;
        if (CampTotal == CampDue.Length)
        {
            System.Array.Resize(ref CampDue, CampTotal * 2);
            System.Array.Resize(ref CampDeadline, CampTotal * 2);
            System.Array.Resize(ref CampNightMade, CampTotal * 2);
        }
        CampDue[CampTotal] = 0; CampDeadline[CampTotal] = 0; CampNightMade[CampTotal] = 0;
        return CampTotal++;
    }


    /// <summary>
    /// Rebuilds the table from scratch in the order `Write` used. Any slot not in the save ends up
    /// empty.
    /// </summary>
    public void Read(ref SimReader r, int version, MonsterSpecies species)
    {
        SaveVersions.Check("monsters", version, SaveVersion, SaveVersion);
        int cap = r.ReadInt32();
        int n = r.ReadInt32();
        if (cap < 0 || n < 0 || n > cap) throw new SimFormatException("monsters save: bad slot or monster count");
        // Only generations are zeroed. `Add` resets the other columns for each slot that is read
        // back.
        for (int k = 0; k < Gen.Length; k++) Gen[k] = 0;
        Mothers.Clear(); Bosses.Clear();
        HoldRowOf.AsSpan().Fill(-1);
        Hold.Reset();
        MonsterTotal = 0;
        Slots = 0;
        // Makes room for every slot below `cap` before any row is added.
        EnsureCapacity(cap);
        int prev = -1;
        for (int k = 0; k < n; k++)
        {
            int i = r.ReadInt32(); uint gen = r.ReadUInt32();
            // Slots must be strictly ascending and below `cap`. This also keeps the insertion in
            // `Add` at the end of `Monsters`.
            if (i <= prev || i >= cap) throw new SimFormatException("monsters save: a monster slot out of range");
            prev = i;
            int homeX = r.ReadInt32(), homeY = r.ReadInt32(), leash = r.ReadInt32();
            int camp = r.ReadInt32();
            // `Add` resets the row and lists the slot using the default species. The saved species
            // is applied after the fixed fields are read.
            Add(new EntityId((uint)i, gen), homeX, homeY, leash, species.Default);
            SetCamp(i, camp);
            StateCol[i] = (MonsterState)r.ReadByte();
            StateUntil[i] = r.ReadInt64(); Target[i] = r.ReadEntity();
            GoalX[i] = r.ReadInt32(); GoalY[i] = r.ReadInt32();
            Heading[i] = r.ReadByte(); FromX[i] = r.ReadInt32(); FromY[i] = r.ReadInt32();
            LeapLen[i] = r.ReadInt32(); GiveUpAt[i] = r.ReadInt64();
            WantVx[i] = r.ReadInt16(); WantVy[i] = r.ReadInt16();
            // The hash is looked up in the loaded packs, and loading stops if no species matches.
            MonsterSpeciesDef def = species.Find(r.ReadUInt32())
                ?? throw new InvalidOperationException("monsters save: a species this world's packs do not define");
            SpeciesCol[i] = def.Hash; Sp[i] = def;        // `Add` gave it the default; this is the real one
            // The hold row is set up for the real species before `Hold.Read` fills it.
            SetHoldRow(i, def);
            if (def.UsesHold) Hold.Read(ref r, HoldRowOf[i]);
            ActionCol[i] = r.ReadByte(); LobCol[i] = r.ReadByte();
            SlotCol[i] = r.ReadUInt32();
            NextBloom[i] = r.ReadInt64();
            if (IsMother(i)) ReadMother(ref r, i);
            Speed[i] = r.ReadInt16();
            ReadRowTail(ref r, i);
            ReadLevel(ref r, i);
        }
        // `Slots` becomes the saved capacity, even if the highest saved slot is lower.
        Slots = cap;
        CampTotal = 0;                                    // `NewCamp` appends, so a stale count would double
        int camps = r.ReadInt32();
        if (camps < 0) throw new SimFormatException("monsters save: bad camp count");
        // Camps are rebuilt through `NewCamp`, so the arrays grow as needed, and then their timers
        // are filled.
        for (int k = 0; k < camps; k++) { int id = NewCamp(); CampDue[id] = r.ReadInt64(); CampDeadline[id] = r.ReadInt64(); }
        ReadCleared(ref r);
        Sows.Read(ref r);
        Bosses.Read(ref r);
        ReadTail(ref r);
        ReadLands(ref r, version);
        ReadParried(ref r, version);
        Paths.Read(ref r, version);
        ReadTravels(ref r, version);
        ReadTokens(ref r, version);
    }

    // ---- engagement -----------------------------------------------------------------------

    void GrowEngage(int cap) => EntityColumns.Grow(ref TargetHitAt, cap);

    /// <summary>
    /// A new target starts unhit, so `HitByTarget` is false until a new hit tick is recorded.
    /// </summary>
    public void Retarget(int i, EntityId target)
    {
        Target[i] = target;
        TargetHitAt[i] = 0;
    }
    /// <summary>
    /// Drops the target and restores full poise and no chill in one call.
    /// </summary>
    public void CalmForReset(int i)
    {
        Retarget(i, EntityId.None);
        ResetPoise(i);
        ResetChill(i);
    }
    /// <summary>
    /// True while the last hit from the target is recent. For example, a hit at tick 100 with
    /// `GiveUpTicks` 60 counts through tick 159.
    /// </summary>
    public bool HitByTarget(int i, long tick) => TargetHitAt[i] != 0 && tick - TargetHitAt[i] < Sp[i].GiveUpTicks;


    // ---- people: who a fight touched ------------------------------------------------------

    /// The players in a monster's fight group.
    public System.ReadOnlySpan<EntityId> GroupOf(int i) => GroupCol.AsSpan(i * GroupStride, GroupSize[i]);

    /// <summary>
    /// The group column holds four entries per slot, so its length is `cap` times `GroupStride`.
    /// </summary>
    void GrowGroup(int cap)
    {
        EntityColumns.Grow(ref GroupCol, cap * GroupStride);
        EntityColumns.Grow(ref GroupSize, cap);
        EntityColumns.Grow(ref GroupMaxHpDue, cap);
    }
    /// True when `player` was just added.
    public bool JoinGroup(int i, EntityId player)
    {
        int n = GroupSize[i];
        // Returns false when the group is full at four or the player is already in it.
        if (n == GroupStride || GroupOf(i).Contains(player)) return false;
        GroupCol[i * GroupStride + n] = player;
        GroupSize[i] = (byte)(n + 1);
        return true;
    }

    /// <summary>
    /// Empties the group without clearing the stored ids, since `GroupSize` alone bounds what
    /// `GroupOf` returns.
    /// </summary>
    public void ClearGroup(int i) { GroupSize[i] = 0; GroupMaxHpDue[i] = false; }

    /// <summary>
    /// Writes only as many ids as the group size, so records vary in length.
    /// </summary>
    void WriteGroup(SimWriter w, int i)
    {
        w.WriteByte(GroupSize[i]); w.WriteBool(GroupMaxHpDue[i]);
        foreach (var e in GroupOf(i)) w.WriteEntity(e);
    }
    void ReadGroup(ref SimReader r, int i)
    {
        int n = r.ReadByte();
        // The size is checked before any id is read, so no write can pass the slot's four entries.
        if (n > GroupStride) throw new InvalidOperationException("monsters save: a fight group above the party cap");
        GroupMaxHpDue[i] = r.ReadBool();
        for (int k = 0; k < n; k++) GroupCol[i * GroupStride + k] = r.ReadEntity();
        GroupSize[i] = (byte)n;
    }


    // ---- land tracking --------------------------------------------------------------------

    public LandTicks LandTicksOf(int monster)
    {
        // The lookup uses the slot's current generation, so a row left by an earlier occupant of
        // the slot is not found.
        if (monster < 0 || monster >= Slots || Gen[monster] == 0) return LandTicks.None;
        return Lands.TryGet(new EntityId((uint)monster, Gen[monster]), out var rec) ? new(rec.Tick, rec.PrevTick) : LandTicks.None;
    }

    /// Drops rows of dead entities and records the landing tick of every monster winding up.
    public void KeepLands(IEntityView entities, long tick)
    {
        // Dead entities' rows are pruned from the three entity tables before the landing ticks are
        // updated.
        Lands.PruneDead(entities); Parried.PruneDead(entities); Travels.PruneDead(entities);
        for (int k = 0; k < MonsterTotal; k++)
        {
            int i = Monsters[k];
            // Only monsters winding up have a landing tick, and it is taken from `StateUntil`.
            if (StateCol[i] != MonsterState.WindUp) continue;
            long landed = StateUntil[i];
            EntityId id = new((uint)i, Gen[i]);
            if (!Lands.TryGet(id, out var rec))
                Lands.Set(id, new() { Tick = landed, PrevTick = -1 });
            else if (rec.Tick != landed)
            {
                ref var found = ref Lands.Get(id);
                // Tick moves into PrevTick only once it has passed. For example, with Tick 100 at
                // tick 120 and a new landing at 150, PrevTick becomes 100. If Tick were 150 and
                // still ahead, PrevTick would stay as it was.
                if (found.Tick <= tick) found.PrevTick = found.Tick;   // never overwrite an in-window PrevTick
                found.Tick = landed;
            }
        }
    }
    /// Rolls the landing tick back to the previous one if it still lies in the future.
    public void ForgetLand(int i, long tick)
    {
        // A row still in the future is rolled back to PrevTick, which may be -1. A row already
        // passed is left alone.
        var id = new EntityId((uint)i, Gen[i]);
        if (!Lands.Has(id)) return;
        ref var rec = ref Lands.Get(id);
        if (rec.Tick > tick) rec.Tick = rec.PrevTick;
    }

    /// <summary>
    /// Each row is two 64-bit ticks: the current landing tick, then the previous one.
    /// </summary>
    void WriteLands(SimWriter w) => Lands.Write(w, static (w, in row) =>
    {
        w.WriteInt64(row.Tick);
        w.WriteInt64(row.PrevTick);
    });
    void ReadLands(ref SimReader r, int version) => Lands.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader r, int v) =>
        new LandRow { Tick = r.ReadInt64(), PrevTick = r.ReadInt64() });

    // ---- level ----------------------------------------------------------------------------

    /// Level alone; the party scale below is the one damage takes.
    public System.ReadOnlySpan<int> Level => LevelCol.AsSpan(0, Slots);

    /// The species of a live slot, or null.
    public MonsterSpeciesDef SpeciesDefOf(int monster) => (uint)monster < Slots && Gen[monster] != 0 ? Sp[monster] : null;

    /// <summary>
    /// Level growth also grows the fight-group columns.
    /// </summary>
    void GrowLevels(int cap)
    {
        EntityColumns.Grow(ref LevelCol, cap); EntityColumns.Grow(ref ScaleCol, cap);
        EntityColumns.Grow(ref PartyHpCol, cap); EntityColumns.Grow(ref PartyDmgCol, cap);
        EntityColumns.Grow(ref ExtraCol, cap);
        GrowGroup(cap);
    }
    /// <summary>
    /// A level of 0 or below means the species' own level. The scale is computed from the base
    /// level and the chosen level, then poise is reset because `PoiseMax` depends on that scale.
    /// </summary>
    public void SetLevel(int i, int level, StatRulesDef rules)
    {
        int baked = Sp[i].Level;
        LevelCol[i] = level <= 0 ? baked : level;
        ScaleCol[i] = rules.MonsterScaleAt(baked, LevelCol[i]);
        ResetPoise(i);
    }

    /// <summary>
    /// For example, base 5 with offset +3 gives level 8. An offset of 0, or one that brings the
    /// level to 0 or below such as -5, falls back to level 5.
    /// </summary>
    public void SetLevelOffset(int i, int offset, StatRulesDef rules) => SetLevel(i, offset == 0 ? 0 : Sp[i].Level + offset, rules);

    public int LevelOffsetOf(int i) => LevelCol[i] - Sp[i].Level;

    /// The party scale: health and damage per mille.
    public void SetParty(int i, int healthPerMille, int damagePerMille)
    {
        PartyHpCol[i] = healthPerMille;
        PartyDmgCol[i] = damagePerMille;
    }
    public void CopyParty(int i, int from) => SetParty(i, PartyHpCol[from], PartyDmgCol[from]);

    /// <summary>
    /// Linear scan over every slot; the lowest live slot with a matching value wins, and -1 means
    /// none.
    /// </summary>
    public int SlotMonster(uint slot)
    {
        for (int i = 0; i < Slots; i++) if (Gen[i] != 0 && SlotCol[i] == slot) return i;
        return -1;
    }
    public int SlotLevelOffset(uint slot)
    {
        int monster = SlotMonster(slot);
        return monster >= 0 ? LevelOffsetOf(monster) : 0;
    }
    /// <summary>
    /// For example, strike 40 with scale 1500 and party 1200 gives 40 × 1500 / 1000 = 60, then 60 ×
    /// 1200 / 1000 = 72. A scaled result never drops below 1 unless both scales are 1000.
    /// </summary>
    public int Strike(int i) => Scaled(Sp[i].StrikeDamage, ScaleCol[i], PartyDmgCol[i]);

    public int MaxHpOf(int i, CombatTuning tuning) => Scaled(Sp[i].MaxHp(tuning), ScaleCol[i], PartyHpCol[i]);
    // Level first, then party: `MaxHpOf` and `Strike` share this order.
    static int Scaled(int value, int level, int party) => level == 1000 && party == 1000 ? value
        : (int)IntMath.Max(1, (long)value * level / 1000 * party / 1000);

    /// <summary>
    /// Level, scales and extra byte, followed by the fight group, so level records vary in length
    /// with the group size.
    /// </summary>
    void WriteLevel(SimWriter w, int i)
    {
        w.WriteInt32(LevelCol[i]);
        w.WriteInt32(ScaleCol[i]);
        w.WriteInt32(PartyHpCol[i]);
        w.WriteInt32(PartyDmgCol[i]);
        w.WriteByte(ExtraCol[i]);
        WriteGroup(w, i);
    }
    void ReadLevel(ref SimReader r, int i)
    {
        LevelCol[i] = r.ReadInt32();
        ScaleCol[i] = r.ReadInt32();
        PartyHpCol[i] = r.ReadInt32();
        PartyDmgCol[i] = r.ReadInt32();
        ExtraCol[i] = r.ReadByte();
        ReadGroup(ref r, i);
    }

    // ---- cleared slots --------------------------------------------------------------------

    void WriteCleared(SimWriter w)
    {
        // Three parallel lists written as triples. Their counts are assumed equal, and
        // `ReadCleared` rebuilds them together.
        w.WriteInt32(ClearedSlots.Count);
        for (int k = 0; k < ClearedSlots.Count; k++)
        {
            w.WriteUInt32(ClearedSlots[k]);
            w.WriteEntity(ClearedBy[k]);
            w.WriteInt32(ClearedLevel[k]);
        }
    }
    void ReadCleared(ref SimReader r)
    {
        ClearedSlots.Clear(); ClearedBy.Clear(); ClearedLevel.Clear();
        int n = r.ReadInt32();
        // At most 4096 entries are accepted on load.
        if (n < 0 || n > 4096) throw new InvalidOperationException("monsters save: bad cleared-slot count");
        for (int k = 0; k < n; k++)
        {
            ClearedSlots.Add(r.ReadUInt32());
            ClearedBy.Add(r.ReadEntity());
            ClearedLevel.Add(r.ReadInt32());
        }
    }

    /// <summary>
    /// Full damage for an invalid, empty or dead slot; otherwise the species' fire percent.
    /// </summary>
    public int FireDamagePercent(int monster) => monster < 0 || monster >= Slots || Gen[monster] == 0 || StateCol[monster] == MonsterState.Dead ? 100
        : Sp[monster].FireDamagePercent;

    /// <summary>
    /// Returns `Normal` for an invalid, empty or dead slot, or one with no species.
    /// </summary>
    public DamageAffinity AffinityOf(int monster, DamageType type) => monster < 0 || monster >= Slots || Gen[monster] == 0
           || StateCol[monster] == MonsterState.Dead || Sp[monster] is null
        ? DamageAffinity.Normal : Sp[monster].DamageTypes.Of(type);

    // ---- what carries, and the slot an id reached -------------------------------------------

    public bool RotGrown(int monster) => Live(monster) && Sp[monster].RotGrown;
    /// <summary>
    /// These use `Live`, which also requires a species entry.
    /// </summary>
    public bool FireImmune(int monster) => Live(monster) && Sp[monster].FireImmune;
    /// <summary>
    /// A camp of -2 marks a test monster.
    /// </summary>
    public bool IsTestMonster(int monster) => monster >= 0 && monster < Slots && Gen[monster] != 0 && Camp[monster] == -2;

    /// The loot group a body belongs to: its camp, its hold site or its slot. 0 is "no group".
    public long ClearGroupOf(int monster)
    {
        // Keeps the three kinds of group id apart. A camp c gives c + 1 (1 or more). A camp of -3
        // with a slot value s gives -s. A camp of -4 gives -s - 2^32. For example, camp 2 gives 3,
        // -3 with s = 7 gives -7, and -4 with s = 7 gives -4294967303.
        if (monster < 0 || monster >= Slots || Gen[monster] == 0) return 0;
        int camp = Camp[monster];
        if (camp >= 0) return camp + 1L;
        if (camp == -4) return -(long)SlotCol[monster] - 4294967296L;
        return camp == -3 && SlotCol[monster] != 0 ? -(long)SlotCol[monster] : 0;
    }
    /// The hold site a body was settled in, or 0.
    public uint HoldSiteOf(int monster) => (uint)(monster >= 0 && monster < Slots && Gen[monster] != 0 && Camp[monster] == -4
        ? SlotCol[monster] : 0);

    /// The first body settled under a site, and how many bodies there are still alive.
    public EntityId HoldPool(uint site, out int alive)
    {
        // Walks monsters in slot order, so the pool is the lowest-slot body under the site. Dead
        // bodies still count toward the pool but not toward `alive`.
        alive = 0;
        EntityId pool = EntityId.None;
        for (int k = 0; k < MonsterTotal; k++)
        {
            int i = Monsters[k];
            if (Camp[i] != -4 || SlotCol[i] != site) continue;
            if (pool.IsNone) pool = new((uint)i, Gen[i]);
            if (StateCol[i] != MonsterState.Dead) alive++;
        }
        return pool;
    }

    /// <summary>
    /// Unlike most checks here, this one also requires a species entry.
    /// </summary>
    bool Live(int monster) => monster >= 0 && monster < Slots && Gen[monster] != 0 && Sp[monster] is not null;

    // ---- boss phase floors --------------------------------------------------------------------

    /// The lowest health a boss may drop to this tick, or 0 for no floor.
    public int HealthFloor(int monster, int hp, int maxHp, long tick)
    {
        // A floor equal to current hp stops any loss this tick.
        if (monster < 0 || monster >= Slots || Gen[monster] == 0) return 0;
        // A returning monster keeps its health, whether or not it is a boss.
        if (StateCol[monster] == MonsterState.Return) return hp;
        BossBlocks boss = Sp[monster].Boss;
        if (boss is not { Phases.Length: > 0 }) return 0;
        BossFights.Row row = Bosses.Of(monster);
        if (row is not null && HoldsPhase(row, monster, tick)) return hp;
        // A missing row or phase 0 counts as phase 1. Past the last phase there is no floor.
        int phase = row is not null && row.Phase != 0 ? row.Phase : 1;
        return phase > boss.Phases.Length ? 0 : BelowLine(maxHp, boss.Phases[phase - 1]);
    }

    /// The phase's health line as hit points.
    public static int BelowLine(int maxHp, int linePercent) => (int)IntMath.Max(0,
        ((long)maxHp * linePercent - 1) / 100);

    /// Whether a body holds the armed phase this tick.
    public bool HoldsPhase(BossFights.Row row, int i, long tick)
    {
        // The phase holds while the row's hold window lasts, or while the monster winds up the
        // script's phase move.
        if (tick < row.HoldUntil) return true;
        var s = Sp[i].Script;
        return s is not null
               && s.PhaseMoveIndex >= 0
               && StateCol[i] == MonsterState.WindUp
               && ActionCol[i] == (byte)Sp[i].Move(s.PhaseMoveIndex).Id;
    }
    /// <summary>
    /// Checks the species has phases and the boss has a fight row before asking about the hold.
    /// </summary>
    public bool HoldsPhase(int i, long tick)
        => Sp[i].Boss is { Phases.Length: > 0 } && Bosses.Of(i) is { } row && HoldsPhase(row, i, tick);

    /// <summary>
    /// New pick entries start at -1, meaning no pick, like `ResetPicks`.
    /// </summary>
    void GrowPicks(int cap)
    {
        int old = Picked.Length;
        EntityColumns.Grow(ref Picked, cap);
        Picked.AsSpan(old).Fill(-1);
        EntityColumns.Grow(ref PickedUntil, cap);
        EntityColumns.Grow(ref History, cap);
    }
    void ResetPicks(int i)
    {
        Picked[i] = -1; PickedUntil[i] = 0; History[i] = 0;
    }
    void WritePicks(SimWriter w, int i)
    {
        // -1 is written as the byte 255 and read back as -1 through the sbyte cast.
        w.WriteByte((byte)Picked[i]);
        w.WriteInt64(PickedUntil[i]);
        w.WriteUInt64(History[i]);
    }
    void ReadPicks(ref SimReader r, int i)
    {
        Picked[i] = (sbyte)r.ReadByte();
        PickedUntil[i] = r.ReadInt64();
        History[i] = r.ReadUInt64();
        // The range is checked after the fields are stored, so a bad value ends the load.
        if (Picked[i] < -1 || Picked[i] >= 8) throw new SimFormatException("monster pick: a move out of range");
    }

    /// 0 for a body with no column.
    public int PoiseOf(int monster) => monster >= 0 && monster < Slots && Gen[monster] != 0 ? PoiseCol[monster] : 0;

    // Level first, then party, the same order as `MaxHpOf`/`Strike` above.
    public int PoiseMax(int i) => MonsterAttacks.PoiseAt(MonsterAttacks.PoiseAt(Sp[i].Poise, ScaleCol[i]), PartyHpCol[i]);
    void GrowPoise(int cap)
    {
        EntityColumns.Grow(ref PoiseCol, cap); EntityColumns.Grow(ref PoiseBlowTick, cap);
        EntityColumns.Grow(ref PoiseCalmUntil, cap); EntityColumns.Grow(ref FlinchRun, cap);
    }
    /// <summary>
    /// Poise refills to the level- and party-scaled maximum, so the scales must already be set.
    /// </summary>
    void ResetPoise(int i) { PoiseCol[i] = PoiseMax(i); PoiseBlowTick[i] = 0; PoiseCalmUntil[i] = 0; FlinchRun[i] = 0; }

    /// <summary>
    /// Broken means recovering from a break action with no poise left, and only for species that
    /// have poise.
    /// </summary>
    bool PoiseBroken(int i) => StateCol[i] == MonsterState.Recover && MonsterAttacks.IsBreak(ActionCol[i])
        && PoiseCol[i] == 0 && Sp[i].Poise > 0;

    void GrowSpacing(int cap)
    {
        // Orbit and back-off columns grow together and are reset together by `ClearSpacing`.
        EntityColumns.Grow(ref OrbitX, cap); EntityColumns.Grow(ref OrbitY, cap); EntityColumns.Grow(ref OrbitTick, cap);
        EntityColumns.Grow(ref OrbitBits, cap); EntityColumns.Grow(ref BackUntil, cap);
    }
    /// A new body's spacing stance: nothing claimed, nothing held, nothing owed.
    public void ClearSpacing(int i) { OrbitX[i] = OrbitY[i] = 0; OrbitTick[i] = 0; OrbitBits[i] = 0; BackUntil[i] = 0; }

    void WriteSpacing(SimWriter w, int i)
    {
        w.WriteInt32(OrbitX[i]);
        w.WriteInt32(OrbitY[i]);
        w.WriteInt64(OrbitTick[i]);
        w.WriteByte(OrbitBits[i]);
        w.WriteInt64(BackUntil[i]);
    }
    void ReadSpacing(ref SimReader r, int i)
    {
        OrbitX[i] = r.ReadInt32();
        OrbitY[i] = r.ReadInt32();
        OrbitTick[i] = r.ReadInt64();
        OrbitBits[i] = r.ReadByte();
        BackUntil[i] = r.ReadInt64();
    }
    /// <summary>
    /// Field order here must match `ReadPoise`.
    /// </summary>
    void WritePoise(SimWriter w, int i)
    {
        w.WriteInt32(PoiseCol[i]);
        w.WriteInt64(PoiseBlowTick[i]);
        w.WriteInt64(PoiseCalmUntil[i]);
        w.WriteByte(FlinchRun[i]);
    }
    void ReadPoise(ref SimReader r, int i)
    {
        PoiseCol[i] = r.ReadInt32();
        PoiseBlowTick[i] = r.ReadInt64();
        PoiseCalmUntil[i] = r.ReadInt64();
        FlinchRun[i] = r.ReadByte();
    }

    // ---- the brain's per-monster tables -----------------------------------------------------

    public readonly Obririx.Sim.Kernel.EntityTable<TokenHold> Holds = new("monsters");

    public readonly Obririx.Sim.Kernel.EntityTable<TokenPool> Pools = new("monsters");
    /// <summary>
    /// Per mille; 1000 until `BeginThink` copies the zone's value.
    /// </summary>
    public int ZoneAggression = 1000;

    /// <summary>
    /// Called at the start of a think pass. It sets the zone aggression and telegraph override that
    /// `AggressionOf` and `Telegraph` read.
    /// </summary>
    public void BeginThink(ZoneData zone, IEntityView entities, int telegraphOverride)
    {
        Paths.BeginThink(zone, entities);
        ZoneAggression = zone.AggressionPerMille;
        TelegraphOverride = telegraphOverride;
    }

    public int AggressionOf(int i)
    {
        // Night aggression applies only when the night bit is on and the species has a night row.
        // Otherwise it is 1000.
        int night = (NightBits[i] & NightOnBit) != 0 && Sp[i].Night is { } row ? row.AggressionPerMille : 1000;
        return AttackTokens.Aggression(ZoneAggression, night);
    }

    // ---- token pricing and scheduling ---------------------------------------------

    /// The tokens held on a player, by class, into a caller-owned buffer.
    public void HeldOn(EntityId target, Span<int> held)
    {
        // `held` needs at least five entries. Entry 0 stays 0, and entries 1–4 are melee, ranged,
        // heavy and light.
        held.Clear();
        if (!Pools.TryGet(target, out var pool)) return;
        held[1] = pool.Melee; held[2] = pool.Ranged; held[3] = pool.Heavy; held[4] = pool.Light;
    }
    void WriteTokens(SimWriter w)
    {
        // Hold rows are written as target, take, action and rest tick; pools as four counts
        // followed by four landing ticks.
        Holds.Write(w, static (w, in r) => { w.WriteEntity(r.Target); w.WriteByte(r.Take); w.WriteByte(r.Action); w.WriteInt64(r.RestUntil); });
        Pools.Write(w, static (w, in r) =>
        {
            w.WriteByte(r.Melee); w.WriteByte(r.Ranged); w.WriteByte(r.Heavy); w.WriteByte(r.Light);
            for (int c = 0; c < 4; c++) w.WriteInt64(r.LandAt(c));
        });
    }

    void ReadTokens(ref SimReader r, int version)
    {
        Holds.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader r, int v) =>
        {
            var row = new TokenHold { Target = r.ReadEntity(), Take = r.ReadByte(), Action = r.ReadByte(), RestUntil = r.ReadInt64() };
            // A take must be zero exactly when the target is none. Any other pairing stops the
            // load.
            if ((row.Take == 0) != row.Target.IsNone) throw new Obririx.Sim.Kernel.SimFormatException("monster tokens: a take without its player");
            return row;
        });
        Pools.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader r, int v) =>
            new TokenPool { Melee = r.ReadByte(), Ranged = r.ReadByte(), Heavy = r.ReadByte(), Light = r.ReadByte(),
                Land0 = r.ReadInt64(), Land1 = r.ReadInt64(), Land2 = r.ReadInt64(), Land3 = r.ReadInt64() });
    }

    public readonly Obririx.Sim.Kernel.EntityTable<TravelRow> Travels = new("monsters");
    public void StartTravel(int i, long tick, int ticks, int x, int y, int dx, int dy) =>
        Travels.Set(new EntityId((uint)i, Gen[i]), new() { StartTick = tick, Ticks = ticks, FromX = x, FromY = y, Dx = dx, Dy = dy });
    /// One travel step: publishes the travel's position this tick as want-minus-position.
    public void TravelStep(int i, int x, int y, long tick)
    {
        // The lookup uses the slot's current generation, so a travel left by an earlier occupant
        // is not found.
        var id = new EntityId((uint)i, Gen[i]);
        if (!Travels.TryGet(id, out var row)) return;
        long elapsed = tick - row.StartTick;
        // A travel that has not started yet leaves the intent untouched.
        if (elapsed < 0) return;
        // The row is removed once the travel's ticks have run out or the monster is dead, and this
        // call sets no intent.
        if (elapsed >= row.Ticks || StateCol[i] == MonsterState.Dead) { Travels.Remove(id); return; }
        int px = row.FromX + StrikeWindow.Travelled(row.Dx, (int)elapsed, row.Ticks);
        int py = row.FromY + StrikeWindow.Travelled(row.Dy, (int)elapsed, row.Ticks);
        // The intent is the gap from the actual position to the travel point, clamped to the short
        // range.
        WantVx[i] = (short)IntMath.Clamp(px - x, short.MinValue, short.MaxValue);
        WantVy[i] = (short)IntMath.Clamp(py - y, short.MinValue, short.MaxValue);
    }
    void WriteTravels(SimWriter w) => Travels.Write(w, static (w, in r) =>
    {
        w.WriteInt64(r.StartTick);
        w.WriteInt32(r.Ticks);
        w.WriteInt32(r.FromX);
        w.WriteInt32(r.FromY);
        w.WriteInt32(r.Dx);
        w.WriteInt32(r.Dy);
    });
    void ReadTravels(ref SimReader r, int version) => Travels.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader r, int v) =>
        new TravelRow { StartTick = r.ReadInt64(), Ticks = r.ReadInt32(), FromX = r.ReadInt32(), FromY = r.ReadInt32(), Dx = r.ReadInt32(), Dy = r.ReadInt32() });

    // ---- night ----------------------------------------------------------------------------

    public const byte NightOnBit = 1, NightOnlyBit = 2;

    public System.ReadOnlySpan<int> NightCampsWanted => System.Runtime.InteropServices.CollectionsMarshal.AsSpan(NightWanted);
    public NightMode NightForce => Force;

    /// <summary>
    /// Bounds-checked, unlike `NightOnly`, which trusts its index.
    /// </summary>
    public bool NightApplied(int monster) => monster >= 0 && monster < Slots && Gen[monster] != 0 && (NightBits[monster] & NightOnBit) != 0;
    public bool NightOnly(int i) => (NightBits[i] & NightOnlyBit) != 0;

    /// <summary>
    /// Counts night-only monsters by walking the whole list on each read.
    /// </summary>
    public int NightMemberCount
    {
        get
        {
            int n = 0;
            for (int k = 0; k < MonsterTotal; k++) if (NightOnly(Monsters[k])) n++;
            return n;
        }
    }

    /// <summary>
    /// Growing poise, chill, beats, picks, night bits and hit ticks together keeps them the same
    /// length as `Gen`.
    /// </summary>
    void GrowWild(int cap)
    {
        GrowPoise(cap); EntityColumns.Grow(ref NightBits, cap);
        GrowChill(cap); GrowBeats(cap); GrowPicks(cap);
        GrowEngage(cap);
    }
    /// <summary>
    /// Poise is reset first; it reads the level and party scales, so those must be set beforehand.
    /// </summary>
    void ResetWild(int i, bool keepNight)
    {
        ResetPoise(i);
        if (!keepNight) NightBits[i] = 0;
        ResetChill(i);
        ResetBeat(i);
        ResetPicks(i);
        TargetHitAt[i] = 0;
    }

    // ---- the rest of the per-row file surface -----------------------------------------------

    void WriteRowTail(SimWriter w, int i)
    {
        // Order of the per-row tail; `ReadRowTail` reads it back in the same order.
        WriteSpacing(w, i);
        WritePoise(w, i);
        w.WriteByte(NightBits[i]);
        WriteChill(w, i);
        WriteBeat(w, i);
        WritePicks(w, i);
        w.WriteInt64(TargetHitAt[i]);
    }
    void ReadRowTail(ref SimReader r, int i)
    {
        ReadSpacing(ref r, i);
        ReadPoise(ref r, i);
        NightBits[i] = r.ReadByte();
        ReadChill(ref r, i);
        ReadBeat(ref r, i);
        ReadPicks(ref r, i);
        TargetHitAt[i] = r.ReadInt64();
    }
    /// <summary>
    /// One night byte per camp, so reading depends on `CampTotal` having been restored earlier in
    /// `Read`.
    /// </summary>
    void WriteTail(SimWriter w)
    {
        Sows.WriteCalled(w);
        for (int i = 0; i < CampTotal; i++) w.WriteByte(CampNightMade[i]);
        w.WriteByte((byte)Force);
    }

    void ReadTail(ref SimReader r)
    {
        Sows.ReadCalled(ref r);
        // Nothing is read into the wanted-camp list; it only starts empty after a load.
        NightWanted.Clear();
        for (int i = 0; i < CampTotal; i++) CampNightMade[i] = r.ReadByte();
        Force = (NightMode)r.ReadByte();
    }
}
