using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Body bookkeeping per slot: liveness, position, facing, intent, dodge, door, work and sprint state, the position-lag history, and their save image.</summary>
internal sealed class BodyTable
    : Calrivan.World.Ports.IBodiesSection,   // the section row, write side
      Calrivan.World.Ports.ICharacterSection, // a player's snapshot
      Calrivan.World.Ports.IBodyView          // the positions and bookkeeping, read
{
    ushort ICharacterSection.SectionId => 1;
    ushort ICharacterSection.Version => 1;
    ushort ICharacterSection.OldestVersion => 1;

    /// <summary>Sentinel for an unset tick stamp.</summary>
    public const long Never = -2305843009213693952L;
    /// <summary>
    /// Sixteen ticks of history per slot; at the 20 ms tick used by PositionAt that reaches 320 ms
    /// back from the newest record.
    /// </summary>
    const int H = 16; // history ring length per slot
    public const int SaveVersion = 8;
    public const int SprintSaveBit = 1 << 3;
    public const int SprintLockSaveShift = 4;
    public const int LagByteMax = 47;
    public int Slots;
    public int Bodies;  // alive
    public int Players;
    /// <summary>Side nudges: the tick stamp and the offset per slot.</summary>
    public long[] NudgeTick = Array.Empty<long>();
    public int[] NudgeX = Array.Empty<int>(), NudgeY = Array.Empty<int>();
    /// <summary>Runtime cow spots; not saved.</summary>
    public readonly CowSpots CowSpots = new();
    /// <summary>Was slot <paramref name="index"/> nudged at <paramref name="tick"/>? Gives the offset, or zero.</summary>
    public bool Nudged(int index, long tick, out int dx, out int dy)
    {
        // The unsigned cast rejects negative indexes as well. A slot nudged at any other tick
        // reports no nudge.
        bool hit = (uint)index < (uint)Slots && NudgeTick[index] == tick;
        dx = hit ? NudgeX[index] : 0;
        dy = hit ? NudgeY[index] : 0;
        return hit;
    }
    /// <summary>Grow the nudge columns to at least <paramref name="cap"/>.</summary>
    void GrowNudge(int cap) { EntityColumns.Grow(ref NudgeTick, cap); EntityColumns.Grow(ref NudgeX, cap); EntityColumns.Grow(ref NudgeY, cap); }
    /// <summary>Forget slot <paramref name="i"/>'s nudge.</summary>
    void ClearNudge(int i) { NudgeTick[i] = Never; NudgeX[i] = NudgeY[i] = 0; }
    /// <summary>EntityId.Index is the BODY/PLAYER slot here; 0 = free, the live generation otherwise.</summary>
    public uint[] Gen = Array.Empty<uint>();
    /// <summary>The body kind of the slot's occupant.</summary>
    public BodyKind[] KindCol = Array.Empty<BodyKind>();
    /// <summary>The coordinates per slot.</summary>
    public int[] XCol = Array.Empty<int>(), YCol = Array.Empty<int>();
    public byte[] FacingCol = Array.Empty<byte>();
    /// <summary>The movement intent per slot.</summary>
    public short[] IntentVx = Array.Empty<short>(), IntentVy = Array.Empty<short>();
    /// <summary>Dodge: the tick the roll ends (exclusive), its ready tick, and its velocity.</summary>
    public long[] DodgeUntil = Array.Empty<long>(), DodgeReadyAt = Array.Empty<long>();
    public short[] DodgeVx = Array.Empty<short>(), DodgeVy = Array.Empty<short>();
    public long[] DodgeStart = Array.Empty<long>();
    public long[] DodgeJudged = Array.Empty<long>();
    public long[] DodgeFloor = Array.Empty<long>();
    public int[] LagBound = Array.Empty<int>();
    public DodgeKind[] DodgeKindCol = Array.Empty<DodgeKind>();

    /// <summary>The player index of the slot's body; 0 = not a player.</summary>
    public int[] Player = Array.Empty<int>();
    /// <summary>Character: the record index of a body's current form, 0 = none.</summary>
    public long[] CharacterCol = Array.Empty<long>();
    /// <summary>Lag compensation: the tick key of each ring entry (-1 = empty), and per slot a ring of <see cref="H"/> positions, reseeded at spawn and teleport.</summary>
    public readonly long[] HistKey = NewKeys();
    public int[] HistX = Array.Empty<int>();
    public int[] HistY = Array.Empty<int>();
    public long HistNewest = -1;
    /// <summary>Player index → body id.</summary>
    public readonly Dictionary<int, EntityId> ByPlayer = new();
    /// <summary>Player slots in ascending order, maintained at Add/Remove.</summary>
    public int[] PlayerIdx = new int[16];
    /// <summary>Door fade: the window's end tick (0 = none) and the pre-door position and facing.</summary>
    public long[] DoorUntil = Array.Empty<long>();
    public int[] DoorX = Array.Empty<int>(), DoorY = Array.Empty<int>();
    public byte[] DoorFacing = Array.Empty<byte>();
    public bool[] SprintCol = Array.Empty<bool>();
    public long[] SprintTick = Array.Empty<long>();
    public SprintLock[] SprintLockCol = Array.Empty<SprintLock>();
    public bool[] ChasedCol = Array.Empty<bool>();

    /// <summary>
    /// Every key starts at -1, so no entry matches a real tick until Record writes it.
    /// </summary>
    static long[] NewKeys()
    {
        var keys = new long[H];
        Array.Fill(keys, -1L);
        return keys;
    }

    /// <summary>Record every live body's position in the history ring under <paramref name="key"/>.</summary>
    public void Record(long key)
    {
        // The key picks its ring entry by modulo, so keys must be non-negative. Key 35 lands in
        // entry 3 and replaces key 19.
        int at = (int)(key % H);
        // HistNewest must be the last key recorded, because PositionAt walks back from it.
        HistKey[at] = key; HistNewest = key;
        for (int i = 0; i < Slots; i++)
        {
            // Free slots are skipped. Add reseeds a slot's ring before the slot is reused.
            if (Gen[i] == 0) continue;
            HistX[i * H + at] = XCol[i]; HistY[i * H + at] = YCol[i];
        }
    }

    /// <summary>Body <paramref name="i"/>'s position at sim time <paramref name="ms"/>, interpolated between recorded ticks; clamped to the oldest recorded tick, and the current position past the newest.</summary>
    public void PositionAt(int i, long ms, out int x, out int y)
    {
        // Sim time splits into a tick and a remainder: 1234 ms is tick 61 with 14 ms over.
        const long TickMs = 20;
        long newest = HistNewest;
        // Negative times count as tick 0.
        long tick = ms < 0 ? 0 : ms / TickMs, frac = ms < 0 ? 0 : ms % TickMs;
        // With nothing recorded, or a time after the newest tick, the answer is the current
        // position.
        if (newest < 0 || tick > newest) { x = XCol[i]; y = YCol[i]; return; }
        // The oldest entry that can still be live is 15 ticks back, so newest 40 gives 25. The
        // loop then steps past entries that do not hold their own tick.
        long oldest = newest - H + 1;
        if (oldest < 0) oldest = 0;
        while (oldest < newest && HistKey[(int)(oldest % H)] != oldest) oldest++;
        // Times before the oldest entry return that entry exactly, without interpolation.
        if (tick < oldest) { tick = oldest; frac = 0; }
        int at = i * H + (int)(tick % H);
        int x0 = HistX[at], y0 = HistY[at];
        // A whole tick needs no blending.
        if (frac == 0) { x = x0; y = y0; return; }
        int x1, y1;
        // Between the newest record and now, the current position is the far end of the blend.
        if (tick + 1 > newest) { x1 = XCol[i]; y1 = YCol[i]; }
        else { int next = i * H + (int)((tick + 1) % H); x1 = HistX[next]; y1 = HistY[next]; }
        // Blend the two samples by frac out of TickMs.
        x = IntGeometry.Lerp(x0, x1, frac, TickMs);
        y = IntGeometry.Lerp(y0, y1, frac, TickMs);
    }

    /// <summary>
    /// A DoorUntil of 0 never exceeds a non-negative tick, so a cleared door reads as no fade.
    /// </summary>
    public bool InDoorFade(int index, long tick) => (uint)index < (uint)Slots && DoorUntil[index] > tick;

    /// <summary>Grow the door columns to at least <paramref name="cap"/>.</summary>
    void GrowDoor(int cap) { EntityColumns.Grow(ref DoorUntil, cap); EntityColumns.Grow(ref DoorX, cap); EntityColumns.Grow(ref DoorY, cap); EntityColumns.Grow(ref DoorFacing, cap); }
    void ClearDoor(int i) { DoorUntil[i] = 0; DoorX[i] = 0; DoorY[i] = 0; DoorFacing[i] = 0; }

    /// <summary>Teleport: move the body, stop its dodge and door fade, count the warp, and reseed its history.</summary>
    public void Warp(int i, int x, int y, byte facing)
    {
        XCol[i] = x; YCol[i] = y; FacingCol[i] = facing;
        // Zeroing DodgeUntil ends the roll at once. DodgeReadyAt is kept, so the dodge cooldown
        // survives the warp.
        DodgeUntil[i] = 0; DodgeVx[i] = 0; DodgeVy[i] = 0;
        // WarpSeqCol is a byte and wraps to 0 after 255. Only DoorUntil is cleared, which is
        // enough for InDoorFade to report no fade.
        WarpSeqCol[i]++; DoorUntil[i] = 0;
        // Filling the whole ring with the new spot keeps PositionAt from blending across the jump.
        Array.Fill(HistX, x, i * H, H); Array.Fill(HistY, y, i * H, H);
    }

    void WriteDoor(SimWriter w, int i)
    {
        // A presence flag comes first; the four door fields follow only when a fade is set.
        w.WriteBool(DoorUntil[i] != 0); if (DoorUntil[i] == 0) return;
        w.WriteInt64(DoorUntil[i]); w.WriteInt32(DoorX[i]); w.WriteInt32(DoorY[i]); w.WriteByte(DoorFacing[i]);
    }
    static (long, int, int, byte) ReadDoor(ref SimReader r)
    {
        if (!r.ReadBool()) return (0, 0, 0, 0);
        long until = r.ReadInt64(); int x = r.ReadInt32(), y = r.ReadInt32(); byte f = r.ReadByte();
        // A present door needs a positive end tick and a facing from 0 to 7.
        if (until <= 0 || f > 7) throw new InvalidOperationException("bodies save: door");
        return (until, x, y, f);
    }

    /// <summary>Save image: the history keys, then every live slot's row; a slot's history follows only when it differs from its position.</summary>
    public void Write(SimWriter w)
    {
        // Read consumes these fields in exactly this order, so both sides must change together.
        w.WriteInt64(HistNewest);
        for (int i = 0; i < H; i++) w.WriteInt64(HistKey[i]);
        // Read expects exactly Bodies rows after this header, one for each live slot.
        w.WriteInt32(Slots); w.WriteInt32(Bodies);
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            // Free slots are skipped, so each row carries its own slot index and generation.
            w.WriteInt32(i); w.WriteUInt32(Gen[i]);
            w.WriteByte((byte)KindCol[i]); w.WriteInt32(XCol[i]); w.WriteInt32(YCol[i]); w.WriteByte(FacingCol[i]);
            w.WriteInt16(IntentVx[i]); w.WriteInt16(IntentVy[i]); w.WriteInt64(DodgeUntil[i]); w.WriteInt64(DodgeReadyAt[i]); w.WriteInt16(DodgeVx[i]); w.WriteInt16(DodgeVy[i]);
            // All three stamps at Never and a zero bound is the state Add leaves, so only rows
            // that differ carry the lag marks.
            bool lag = !(DodgeStart[i] == Never && DodgeJudged[i] == Never && DodgeFloor[i] == Never) || LagBound[i] != 0;
            // The lag flag, dodge kind and sprint state pack into one byte; the lag marks follow only when set.
            w.WriteByte((byte)((lag ? 1 : 0) | (byte)DodgeKindCol[i] << 1 | (SprintCol[i] ? SprintSaveBit : 0) | (byte)SprintLockCol[i] << SprintLockSaveShift));
            if (lag) { w.WriteInt64(DodgeStart[i]); w.WriteInt64(DodgeJudged[i]); w.WriteInt64(DodgeFloor[i]); w.WriteInt32(LagBound[i]); }
            w.WriteInt32(Player[i]); w.WriteInt64(CharacterCol[i]);
            WriteWork(w, i);
            WriteDoor(w, i);
            // A ring that equals the current position everywhere, as after a spawn or warp or
            // while standing still, is skipped. Read's call to Add seeds it the same way.
            int off = i * H; bool uniform = true; for (int h = 0; h < H && uniform; h++) uniform = HistX[off + h] == XCol[i] && HistY[off + h] == YCol[i];
            w.WriteBool(!uniform); if (uniform) continue;
            for (int h = 0; h < H; h++) { w.WriteInt32(HistX[off + h]); w.WriteInt32(HistY[off + h]); }
        }
    }
    public void Read(ref SimReader r, int version)
    {
        // Only version 8 itself is accepted.
        SaveVersions.Check("bodies", version, SaveVersion, SaveVersion);
        HistNewest = r.ReadInt64();
        for (int h = 0; h < H; h++) HistKey[h] = r.ReadInt64();
        int slots = r.ReadInt32(), bodies = r.ReadInt32();
        // The slot cap keeps slots * H within an array's length. The live count cannot exceed the
        // slot count.
        if (slots < 0 || slots > Array.MaxLength / H || bodies < 0 || bodies > slots) throw new InvalidOperationException("bodies save: slot count");
        // Clear the live table, then rebuild it row by row.
        Array.Clear(Gen); ByPlayer.Clear(); Slots = 0; Bodies = 0; Players = 0; EnsureCapacity(slots);
        for (int n = 0; n < bodies; n++)
        {
            int i = r.ReadInt32(); uint gen = r.ReadUInt32();
            // This rejects an index outside the saved slot count, a zero generation, and a slot
            // listed twice.
            if ((uint)i >= (uint)slots || gen == 0 || Gen[i] != 0) throw new InvalidOperationException("bodies save: slot");
            var kind = (BodyKind)r.ReadByte(); int x = r.ReadInt32(), y = r.ReadInt32(); byte facing = r.ReadByte();
            short intentX = r.ReadInt16(), intentY = r.ReadInt16(); long du = r.ReadInt64(), dr = r.ReadInt64();
            short dvx = r.ReadInt16(), dvy = r.ReadInt16();
            long ds = Never, dj = Never, df = Never; int lb = 0;
            byte packed = r.ReadByte();
            // 47 covers every bit the packed byte may use: lag, two kind bits, sprint, and sprint
            // lock values up to 2.
            if (packed > LagByteMax) throw new InvalidOperationException("bodies save: lag byte");
            if ((packed & 1) != 0) { ds = r.ReadInt64(); dj = r.ReadInt64(); df = r.ReadInt64(); lb = r.ReadInt32(); }
            int player = r.ReadInt32(); long charId = r.ReadInt64();
            WorkKind work; long until; byte seq;
            (work, until, seq) = ReadWork(ref r);
            (long du2, int wx, int wy, byte wf) = ReadDoor(ref r);
            // Add resets every column of the slot, so the saved values are assigned after it. The
            // kind is masked to two bits, and the lock takes the bits from 4 up.
            Add(new EntityId((uint)i, gen), kind, x, y, player); CharacterCol[i] = charId; DodgeStart[i] = ds; DodgeJudged[i] = dj; DodgeFloor[i] = df; LagBound[i] = lb; DodgeKindCol[i] = (DodgeKind)((packed >> 1) & 3); SprintCol[i] = (packed & SprintSaveBit) != 0; SprintLockCol[i] = (SprintLock)(packed >> SprintLockSaveShift); WorkCol[i] = work; WorkUntil[i] = until; WarpSeqCol[i] = seq;
            DoorUntil[i] = du2; DoorX[i] = wx; DoorY[i] = wy; DoorFacing[i] = wf;
            // Without the flag, the ring keeps the seed Add wrote from the saved position.
            if (r.ReadBool()) for (int h = 0; h < H; h++) { HistX[i * H + h] = r.ReadInt32(); HistY[i * H + h] = r.ReadInt32(); }
            // Facing, intent and dodge fields are restored only here, after Add zeroed them.
            FacingCol[i] = facing; IntentVx[i] = intentX; IntentVy[i] = intentY; DodgeUntil[i] = du; DodgeReadyAt[i] = dr; DodgeVx[i] = dvx; DodgeVy[i] = dvy;
        }
        // Slots is restored to the saved count even when the highest live slot is lower.
        Slots = slots;
    }

    /// <summary>Step one player's sprint lock from its sprint flag and stamina; a body neither sprinting nor locked is left alone.</summary>
    public void StepSprintLock(int i, IHealthView health, long tick)
    {
        // A body neither sprinting nor locked keeps lock None, and its stamina is not read.
        if (!SprintCol[i] && SprintLockCol[i] == SprintLock.None) return;
        SprintLockCol[i] = PlayerMotion.NextSprintLock(SprintLockCol[i], SprintCol[i], health.Actions(i, tick).Stamina);
    }

    /// <summary>Mark the players targeted by monsters in a pursuing state; the marks are not saved.</summary>
    public void MarkChased(IBrainView brain)
    {
        // The marks are rebuilt from scratch on each call.
        Array.Clear(ChasedCol, 0, Slots);
        var st = brain.State;
        var target = brain.Target;
        // Only the overlap of the state and target spans is scanned.
        for (int i = 0; i < st.Length && i < target.Length; i++)
        {
            if (st[i] is not (MonsterState.Chase or MonsterState.WindUp or MonsterState.Recover or MonsterState.Alert)) continue;
            int slot = (int)target[i].Index;
            // The generation check drops targets whose slot has since been freed or reused. Only
            // player bodies get marked.
            if (target[i] != EntityId.None && slot < Slots && Gen[slot] == target[i].Generation && KindCol[slot] == BodyKind.Player)
                ChasedCol[slot] = true;
        }
    }
    /// <summary>
    /// ClearSprint stores Never, which no real tick equals.
    /// </summary>
    public bool Sprinted(int index, long tick) => (uint)index < (uint)Slots && SprintTick[index] == tick;
    void GrowSprint(int cap) { EntityColumns.Grow(ref SprintCol, cap); EntityColumns.Grow(ref SprintTick, cap); EntityColumns.Grow(ref SprintLockCol, cap); EntityColumns.Grow(ref ChasedCol, cap); }
    void ClearSprint(int i) { SprintCol[i] = false; SprintTick[i] = Never; SprintLockCol[i] = SprintLock.None; ChasedCol[i] = false; }

    /// <summary>The id of the body at slot <paramref name="index"/>, or None.</summary>
    public Obririx.Sim.Kernel.EntityId EntityAt(int index) => index < Slots && Gen[index] != 0 ? new((uint)index, Gen[index]) : Obririx.Sim.Kernel.EntityId.None;
    /// <summary>The body of player <paramref name="player"/>, if any.</summary>
    public bool TryGetPlayer(int player, out Obririx.Sim.Kernel.EntityId entity) => ByPlayer.TryGetValue(player, out entity);
    /// <summary>Player reverse lookup for a body slot: the player index if the slot is a player body; 0 otherwise.</summary>
    public int PlayerAt(int index) => index < Slots ? Player[index] : 0;
    /// <summary>Character: the form record index currently applied to body slot <paramref name="index"/>, or 0 for none or a free slot.</summary>
    public long CharacterAt(int index) => index < Slots && Gen[index] != 0 ? CharacterCol[index] : 0;
    public bool IsDodging(int index, long tick) => index < Slots && DodgeUntil[index] > tick;

    /// <summary>Liveness: a held id is valid only while its own generation still stands at its slot.</summary>
    public bool Has(EntityId e) => e.Index < (uint)Slots && Gen[e.Index] == e.Generation && e.Generation != 0;

    /// <summary>Grow every column to hold slot <paramref name="index"/>, preserving the contents.</summary>
    public void EnsureCapacity(int index)
    {
        // Columns only grow, so a slot below the current capacity needs nothing.
        if (index < Gen.Length) return;
        int cap = EntityColumns.GrownCapacity(Gen.Length, index);
        EntityColumns.Grow(ref Gen, cap); EntityColumns.Grow(ref KindCol, cap); EntityColumns.Grow(ref XCol, cap); EntityColumns.Grow(ref YCol, cap); EntityColumns.Grow(ref FacingCol, cap); EntityColumns.Grow(ref IntentVx, cap); EntityColumns.Grow(ref IntentVy, cap); EntityColumns.Grow(ref DodgeUntil, cap); EntityColumns.Grow(ref DodgeReadyAt, cap); EntityColumns.Grow(ref DodgeVx, cap); EntityColumns.Grow(ref DodgeVy, cap); EntityColumns.Grow(ref DodgeStart, cap); EntityColumns.Grow(ref DodgeJudged, cap); EntityColumns.Grow(ref DodgeFloor, cap); EntityColumns.Grow(ref LagBound, cap); EntityColumns.Grow(ref DodgeKindCol, cap); GrowWork(cap); GrowDoor(cap); GrowSprint(cap); GrowNudge(cap);
        EntityColumns.Grow(ref Player, cap); EntityColumns.Grow(ref CharacterCol, cap);
        // The history columns hold H entries per slot.
        EntityColumns.Grow(ref HistX, cap * H); EntityColumns.Grow(ref HistY, cap * H);
    }

    /// <summary>Spawn mirror: mark the slot alive, reset bookkeeping, seed the history from the body's current position.</summary>
    public void Add(EntityId e, BodyKind kind, int x, int y, int player)
    {
        int i = (int)e.Index;
        // Every column of the slot is reset, so Read must assign the saved fields after calling
        // this.
        EnsureCapacity(i); Gen[i] = e.Generation; KindCol[i] = kind; XCol[i] = x; YCol[i] = y;
        FacingCol[i] = 0; IntentVx[i] = IntentVy[i] = 0; DodgeUntil[i] = DodgeReadyAt[i] = 0; DodgeVx[i] = DodgeVy[i] = 0;
        DodgeStart[i] = DodgeJudged[i] = DodgeFloor[i] = Never; LagBound[i] = 0; DodgeKindCol[i] = Ports.DodgeKind.Roll; ClearWork(i); ClearDoor(i); ClearSprint(i); ClearNudge(i); Player[i] = player; CharacterCol[i] = 0; Array.Fill(HistX, x, i * H, H); Array.Fill(HistY, y, i * H, H);
        // Slots grows to cover the new index, and Bodies counts every call.
        if (i >= Slots) Slots = i + 1; Bodies++;
        if (kind == BodyKind.Player)
        {
            // The roster doubles in size when it is full.
            if (Players == PlayerIdx.Length) Array.Resize(ref PlayerIdx, Players * 2);
            // Keep the index axis ascending: join the slot into its numeric place.
            int at = Players; while (at > 0 && PlayerIdx[at - 1] > i) { PlayerIdx[at] = PlayerIdx[at - 1]; at--; }
            PlayerIdx[at] = i; Players++;
            // A player index that is already mapped is overwritten by the new body.
            ByPlayer[player] = e;
        }
    }

    /// <summary>Removal mirror: free the slot and drop it from the player rosters.</summary>
    public void Remove(EntityId e)
    {
        int i = (int)e.Index;
        // Kind is read before it is reset below, because it decides whether the rosters hold the
        // slot.
        if (KindCol[i] == BodyKind.Player)
        {
            int at = Array.IndexOf(PlayerIdx, i, 0, Players);
            // Later entries shift down one, keeping the roster ascending and packed.
            Array.Copy(PlayerIdx, at + 1, PlayerIdx, at, Players - at - 1); Players--;
            ByPlayer.Remove(Player[i]);
        }
        // A zero generation frees the slot. Slots never shrinks, and the other columns stay as
        // they are until Add resets them.
        Gen[i] = 0;
        KindCol[i] = BodyKind.None; Player[i] = 0; Bodies--;
    }

    // Work: the station a body is busy at, the tick it is busy until, and its teleport count.
    public WorkKind[] WorkCol = Array.Empty<WorkKind>();
    public long[] WorkUntil = Array.Empty<long>();
    public byte[] WarpSeqCol = Array.Empty<byte>();
    /// <summary>Column reads for guards and ticks.</summary>
    public ReadOnlySpan<WorkKind> Work => WorkCol.AsSpan(0, Slots); public ReadOnlySpan<long> WorkUntilTick => WorkUntil.AsSpan(0, Slots); public ReadOnlySpan<byte> WarpSeq => WarpSeqCol.AsSpan(0, Slots);
    /// <summary>The station the body is busy at while its clock runs; None otherwise.</summary>
    public WorkKind WorkAt(int index, long tick) => (uint)index < (uint)Slots && WorkUntil[index] > tick ? WorkCol[index] : WorkKind.None;
    void GrowWork(int cap) { EntityColumns.Grow(ref WorkCol, cap); EntityColumns.Grow(ref WorkUntil, cap); EntityColumns.Grow(ref WarpSeqCol, cap); }
    void ClearWork(int i) { WorkCol[i] = WorkKind.None; WorkUntil[i] = 0; WarpSeqCol[i] = 0; }
    void WriteWork(SimWriter w, int i) { w.WriteByte((byte)WorkCol[i]); w.WriteInt64(WorkUntil[i]); w.WriteByte(WarpSeqCol[i]); }
    static (WorkKind, long, byte) ReadWork(ref SimReader r)
    {
        var w = (WorkKind)r.ReadByte(); long u = r.ReadInt64(); byte s = r.ReadByte();
        // Kinds past Last are rejected.
        if ((byte)w > (byte)WorkKind.Last) throw new InvalidOperationException("bodies save: work kind");
        return (w, u, s);
    }

    bool ICharacterSection.Export(EntityId e, SimWriter w)
    {
        int i = (int)e.Index;
        // Only a live id matches.
        if (!(e.Generation != 0u && i < Slots && Gen[i] == e.Generation)) return false;
        if (KindCol[i] != BodyKind.Player) return false; // only a player carries a character
        // The snapshot is x, y and facing: nine bytes.
        w.WriteInt32(XCol[i]);
        w.WriteInt32(YCol[i]);
        w.WriteByte(FacingCol[i]);
        return true;
    }

    /// <summary>Upper end of the rosters: the column slots in use.</summary>
    public int SlotCount => Slots;
    /// <summary>Bodies alive.</summary>
    public int BodyCount => Bodies;
    /// <summary>Players alive.</summary>
    public int PlayerCount => Players;
    /// <summary>The player slots in ascending order.</summary>
    public ReadOnlySpan<int> PlayerIndices => PlayerIdx.AsSpan(0, Players);
    /// <summary>Generation column (the id is the pair).</summary>
    public ReadOnlySpan<uint> Generation => Gen.AsSpan(0, Slots);
    /// <summary>Body kind column.</summary>
    public ReadOnlySpan<BodyKind> Kind => KindCol.AsSpan(0, Slots);
    /// <summary>X column.</summary>
    public ReadOnlySpan<int> X => XCol.AsSpan(0, Slots);
    /// <summary>Y column.</summary>
    public ReadOnlySpan<int> Y => YCol.AsSpan(0, Slots);
    /// <summary>Facing column.</summary>
    public ReadOnlySpan<byte> Facing => FacingCol.AsSpan(0, Slots);
    /// <summary>Dodge roll end (exclusive), in ticks.</summary>
    public ReadOnlySpan<long> DodgeUntilTick => DodgeUntil.AsSpan(0, Slots);
    /// <summary>The dodge's start stamps.</summary>
    public ReadOnlySpan<long> DodgeStartMs => DodgeStart.AsSpan(0, Slots);
    /// <summary>The dodge's judged stamps.</summary>
    public ReadOnlySpan<long> DodgeJudgedMs => DodgeJudged.AsSpan(0, Slots);
    /// <summary>The dodge's lag bound in ms.</summary>
    public ReadOnlySpan<int> LagBoundMs => LagBound.AsSpan(0, Slots);
    /// <summary>The dodge's kind.</summary>
    public ReadOnlySpan<DodgeKind> DodgeKind => DodgeKindCol.AsSpan(0, Slots);
    /// <summary>One body's motion state.</summary>
    public MotionState Motion(int i) => new()
    {
        X = XCol[i],
        Y = YCol[i],
        Facing = FacingCol[i],
        IntentVx = IntentVx[i],
        IntentVy = IntentVy[i],
        Sprint = SprintCol[i],
        SprintLock = SprintLockCol[i],
        Chased = ChasedCol[i],
        DodgeUntil = DodgeUntil[i],
        DodgeReadyAt = DodgeReadyAt[i],
        DodgeVx = DodgeVx[i],
        DodgeVy = DodgeVy[i],
    };
    /// <summary>Write one body's motion state.</summary>
    public void SetMotion(int i, in MotionState m)
    {
        // Chased is not written back, because MarkChased owns it and recomputes it.
        XCol[i] = m.X; YCol[i] = m.Y; FacingCol[i] = m.Facing;
        IntentVx[i] = m.IntentVx; IntentVy[i] = m.IntentVy;
        SprintCol[i] = m.Sprint;
        SprintLockCol[i] = m.SprintLock;
        DodgeUntil[i] = m.DodgeUntil; DodgeReadyAt[i] = m.DodgeReadyAt; DodgeVx[i] = m.DodgeVx; DodgeVy[i] = m.DodgeVy;
    }
}
