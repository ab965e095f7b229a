using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The world's record of the dungeon it is standing in: which rooms are warm, which
/// points are lit, which slots are alive, and the layout itself.
///
/// The layout lives here and nowhere else, because three things need to agree about
/// where walls are and the world is where movement is decided. Saved, so a warm
/// reload stands in the burned-down dungeon rather than putting it back (the lesson
/// of the last warm reload, docs/11).
/// </summary>
internal sealed partial class DungeonTable : IDungeonView
{
    /// <summary>1 when this first shipped, 2 once the portal joined it, 3 once the
    /// running party joined that (docs/11 §3.1.1), 4 once rooms carried authored
    /// content — mobs by name instead of by light (docs/10 §23) — and each door
    /// its lead, 5 once a boss could end the run dead (docs/10 §24).</summary>
    public const int SaveVersion = 5;

    public bool[] Rotted = [];
    /// <summary>Per barrel: the tick its blue dam went — 0 while it is standing, and
    /// that is what is saved (the broken timer, docs/09 §22).</summary>
    public long[] Spilled = [];
    /// <summary>How many players had fallen the last time the procession of younger
    /// bosses answered: a boss has been challenged once, when more have gone down
    /// than have answered for it.</summary>
    public long WipeSeen;
    /// <summary>Which switch channel is running hot in the chamber the players are
    /// standing in — one gout at a time per dungeon, the way everything else in it is
    /// one dungeon at a time (docs/22: operated, one room at a time).</summary>
    public bool[] Burning = [];

    public DungeonData Layout = DungeonData.Empty;
    /// <summary>Per switch point: lit.</summary>
    public bool[] On = [];
    /// <summary>Per encounter slot: where the rotation stands.</summary>
    public EncounterSlotState[] Slots = [];
    /// <summary>Per door: how much is burned downhill of it (docs/22 §19.2).</summary>
    public int[] Roots = [];
    /// <summary>Per freely-built fire door: whether somebody built it.</summary>
    public bool[] Open = [];

    /// <summary>The tick the mechanics last changed, which it saves: the game signal
    /// reads it, and a second of strongbox pressure more or less at each merge is not
    /// something to argue about (docs/22's own sentence).</summary>
    public long ChangedTick;
    /// <summary>The switch point of the last warm press (docs/22 §19.3), or -1 when
    /// there has been none.</summary>
    public int Hearth = -1;
    /// <summary>Who carries a fighting torch, in entity order so the save is.</summary>
    public readonly List<EntityId> Brands = [];
    /// <summary>Which of a boss room's fights has been won, and by whom: the portal
    /// opens over each player in turn, never over two of them at once.</summary>
    public readonly List<(int room, EntityId who)> Passed = [];
    /// <summary>Rooms a boss has been fought in at least once: the door out of one then
    /// shows what it opens onto, which a first look does not (docs/11 §3.2).</summary>
    public readonly List<(int room, long tick)> Empty = [];
    /// <summary>How many players had the whole party dead the last time a boss's fight
    /// was taken back: the count that is answering for the party now. A boss that
    /// remembered each separate down against one party would be ended three times over
    /// by a wipe.</summary>
    public long PortalWipeSeen;

    public DungeonTable(DungeonData layout) => Reset(layout);

    /// <summary>
    /// An empty layout means no dungeon is loaded.
    /// </summary>
    public bool Active => !Layout.IsEmpty;

    public DungeonData Data => Layout;
    public int RoomOf(int x, int y) => Layout.RoomOf(x, y);

    /// <summary>
    /// The uint cast turns a negative index into a large one, so one comparison bounds both ends.
    /// An index out of range reads as closed, unlit, 0 or Empty.
    /// </summary>
    public bool DoorOpen(int door) => (uint)door < (uint)Open.Length && Open[door];

    public bool PointRotted(int point) => (uint)point < (uint)Rotted.Length && Rotted[point];

    public int RootExtent(int door) => (uint)door < (uint)Roots.Length ? Roots[door] : 0;

    public bool PointOn(int point) => (uint)point < (uint)On.Length && On[point];

    public bool ChannelBurning(int channel) => (uint)channel < (uint)Burning.Length && Burning[channel];

    public long SpilledTick(int point) => (uint)point < (uint)Spilled.Length ? Spilled[point] : 0;

    public EncounterSlotState Slot(int slot) => (uint)slot < (uint)Slots.Length ? Slots[slot] : EncounterSlotState.Empty;

    public int LastHearth => Hearth;

    public long DoorsChangedTick => ChangedTick;

    public bool CarriesBrand(EntityId entity) => BrandAt(entity) >= 0;

    public int BrandAt(EntityId entity)
    {
        for (int i = 0; i < Brands.Count; i++)
            if (Brands[i] == entity) return i;
        return -1;
    }

    public void AddBrand(EntityId e)
    {
        // Steps back past every brand with a larger Index, keeping the list in the ascending order
        // that Read insists on.
        int at = Brands.Count;
        while (at > 0 && Brands[at - 1].Index > e.Index) at--;
        Brands.Insert(at, e);
    }

    /// <summary>Whether one door is open, counting its key (docs/22 §2) and the packs
    /// of the floor downhill of it.</summary>
    public bool Rule(int d) => OwnRule(d) && PacksDone(d);

    /// <summary>Whether the packs of the door's downhill floor are paid (docs/22 §5.4):
    /// the floor number is tagged on the door, so this is one comparison every
    /// movement step can afford.</summary>
    public bool PacksDone(int d)
    {
        // A negative floor means the door has no packs gate.
        int floor = Layout.PacksFloor(d);
        return floor < 0 || PacksClear((byte)floor);
    }

    /// <summary>The door's own key, before the party downhill of it has a say.</summary>
    private bool OwnRule(int d)
    {
        var door = Layout.Doors[d];
        switch (door.Rule)
        {
            case DoorRule.Open:
                return true;
            case DoorRule.Sealed:
                return false;
            case DoorRule.Roots:
                // Any burned extent left keeps a roots door shut.
                return Roots[d] == 0;
            case DoorRule.Vents:
                return SwitchesOn(d);
            case DoorRule.Item:
            case DoorRule.Carried:
            case DoorRule.OneWay:
                // These three keys read the Open flag alone.
                return Open[d];
            default:
                // A door is down while *anything* defending it is standing. An encounter
                // keeps the whole of its task until somebody wins it: killing one of two
                // leaves the exit shut.
                foreach (int slot in door.Links)
                    if (Slots[slot] == EncounterSlotState.Live) return false;
                return true;
        }
    }

    /// <summary>Whether enough of the door's switch points are lit: the gate stands
    /// open once as many as it needs are (docs/20, docs/22 §2).</summary>
    public bool SwitchesOn(int d)
    {
        var door = Layout.Doors[d];
        int lit = 0;
        // A vents door's Links are switch point indices. With Needed at 0, the door counts as open
        // with nothing lit.
        foreach (int point in door.Links)
            if (On[point]) lit++;
        return lit >= door.Needed;
    }

    /// <summary>Whether a closed door stops a move from (x0, y0) to (x1, y1): within
    /// the door's half-width, a span that crosses its seam from either side is got
    /// through, and a step that ends within 350 of the seam while closing on it is
    /// held back as well.</summary>
    public bool Blocks(int x0, int y0, int x1, int y1)
    {
        var doors = Layout.Doors;
        for (int i = 0; i < doors.Length; i++)
        {
            // Only the Open flag is consulted here, not Rule.
            if (Open[i]) continue;
            var door = doors[i];
            int along = door.Vertical ? door.X : door.Y;
            int across = door.Vertical ? door.Y : door.X;
            // p0 and p1 are the signed distances of the start and end from the seam. q is the end
            // point's offset along the door from its centre.
            int p0 = (door.Vertical ? x0 : y0) - along;
            int p1 = (door.Vertical ? x1 : y1) - along;
            int q = (door.Vertical ? y1 : x1) - across;
            // Only the end point is tested against the half-width.
            if (IntMath.Abs(q) > door.HalfWidth) continue;

            // Crossing the seam, from either side.
            bool through = (p0 < 0 && p1 >= 0) || (p0 > 0 && p1 <= 0);
            // Ending close to the seam while coming nearer to it.
            var step = IntMath.Abs(p1) < 350 && IntMath.Abs(p1) < IntMath.Abs(p0);
            // For a vertical door at X 1000, moving from 900 to 1100 crosses (p0 -100, p1 100).
            // Moving from 500 to 800 is held by the step rule, since p1 of -200 is under 350 and
            // nearer than -500. Ending on the seam (p1 0) counts as crossing, while a body
            // starting on it (p0 0) is never held.
            if (through || step) return true;
        }
        return false;
    }

    public void Write(SimWriter w)
    {
        // Array lengths are not written, because Read takes them from the layout. The layout goes
        // first, and the order here must match Read field for field.
        Layout.Write(w);
        foreach (bool b in On) w.WriteBool(b);
        foreach (EncounterSlotState s in Slots) w.WriteByte((byte)s);
        foreach (int r in Roots) w.WriteInt32(r);
        foreach (bool d in Open) w.WriteBool(d);
        w.WriteInt32(Hearth);
        w.WriteInt64(ChangedTick);
        w.WriteInt32(Brands.Count);
        foreach (EntityId e in Brands) w.WriteEntity(e);
        WriteRotted(w);
        WriteBarrels(w);
        WritePortal(w);
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("dungeon", version, SaveVersion, SaveVersion);
        // The reset from the saved layout comes first, because the loops below take their lengths
        // from the arrays it sizes.
        Reset(DungeonData.Read(ref r));
        for (int i = 0; i < On.Length; i++) On[i] = r.ReadBool();
        for (int i = 0; i < Slots.Length; i++)
        {
            byte state = r.ReadByte();
            // Bytes past Win are not a slot state.
            if (state > (byte)EncounterSlotState.Win) throw new SimFormatException("dungeon save: bad slot state");
            Slots[i] = (EncounterSlotState)state;
        }
        for (int i = 0; i < Roots.Length; i++)
        {
            Roots[i] = r.ReadInt32();
            // The uint cast rejects negative extents along with those over 1000.
            if ((uint)Roots[i] > 1000) throw new SimFormatException("dungeon save: bad root extent");
        }
        for (int i = 0; i < Open.Length; i++) Open[i] = r.ReadBool();
        Hearth = r.ReadInt32();
        // Hearth must be -1 or an index into On.
        if (Hearth < -1 || (Hearth >= 0 && Hearth >= On.Length))
            throw new SimFormatException("dungeon save: bad hearth");
        ChangedTick = r.ReadInt64();
        int brands = r.ReadInt32();
        if (brands < 0 || brands > 4096) throw new SimFormatException("dungeon save: bad brand count");
        for (int i = 0; i < brands; i++)
        {
            EntityId e = r.ReadEntity();
            // Brands must be strictly ascending by Index, the order AddBrand keeps.
            if (i > 0 && Brands[i - 1].Index >= e.Index)
                throw new SimFormatException("dungeon save: brands out of order");
            Brands.Add(e);
        }
        ReadRotted(ref r);
        ReadBarrels(ref r);
        ReadPortal(ref r);
        RouteFire();
    }

    private void WriteRotted(SimWriter w)
    {
        foreach (bool rotted in Rotted) w.WriteBool(rotted);
    }

    private void ReadRotted(ref SimReader r)
    {
        for (int i = 0; i < Rotted.Length; i++) Rotted[i] = r.ReadBool();
    }

    private void WriteBarrels(SimWriter w)
    {
        foreach (long spilled in Spilled) w.WriteInt64(spilled);
        w.WriteInt64(WipeSeen);
    }

    /// <summary>The room a door's portal shows what it opens onto: the one of its two
    /// that holds something to fight, and -1 when neither does — a plain door has no
    /// boss to preview at all.</summary>
    public bool Portal(int d, out int room)
    {
        var door = Layout.Doors[d];
        // When both rooms hold a live fight, A is the one shown.
        room = FightLive(door.A) ? door.A : FightLive(door.B) ? door.B : -1;
        return room >= 0;
    }

    /// <summary>Whether somebody's share of this room's fight has been taken back: the
    /// portal over them closes, and a second portal lets them leave (docs/11 §3.1.1).</summary>
    public bool HasPassed(int room, EntityId who) => PassedAt(room, who) >= 0;

    /// <summary>A door that has a fight over it, whoever is standing in it: a prompt the
    /// client can show players who have not paced this far before, which
    /// <see cref="Portal"/> alone does not know (docs/11 §3.2).</summary>
    public bool DoorPortal(int door) => (uint)door < (uint)Open.Length && Portal(door, out _);

    private int PassedAt(int room, EntityId who)
    {
        for (int i = 0; i < Passed.Count; i++)
            if (Passed[i].room == room && Passed[i].who == who) return i;
        return -1;
    }

    /// <summary>Where the room stands in <see cref="Empty"/>, or -1 when no boss has
    /// been fought in it.</summary>
    public int EmptyAt(int room)
    {
        for (int i = 0; i < Empty.Count; i++) if (Empty[i].room == room) return i;
        return -1;
    }

    public void AddEmpty(int room, long tick)
    {
        // Kept ordered by room.
        int at = Empty.Count;
        while (at > 0 && Empty[at - 1].room > room) at--;
        Empty.Insert(at, (room, tick));
    }

    /// <summary>A boss fought in again is fought in *fresh*: everyone has to cross this
    /// room before taking this boss again, which is the whole point of coming back
    /// (docs/11 §3.1.1).</summary>
    public void ForgetPasses(int room)
    {
        // Walking backwards keeps RemoveAt from skipping the entry after a removed one.
        for (int i = Passed.Count - 1; i >= 0; i--)
            if (Passed[i].room == room) Passed.RemoveAt(i);
    }

    public void AddPassed(int room, EntityId who)
    {
        int at = Passed.Count;
        // Kept ordered by room, then by the entity's Index.
        while (at > 0 && (Passed[at - 1].room > room
            || (Passed[at - 1].room == room && Passed[at - 1].who.Index > who.Index))) at--;
        Passed.Insert(at, (room, who));
    }

    /// <summary>Walking onto a countered portal (docs/11 §3.2): the player has to be
    /// where the door opens onto, and a party that has split waits for its own.</summary>
    public bool PortalHolds(EntityId who, int x0, int y0, int x1, int y1)
    {
        var doors = Layout.Doors;
        for (int i = 0; i < doors.Length; i++)
        {
            // Only open doors with a live fight on one side take part.
            if (!Open[i] || !Portal(i, out int from)) continue;
            var door = doors[i];
            int along = door.Vertical ? door.X : door.Y;
            int across = door.Vertical ? door.Y : door.X;
            int p0 = (door.Vertical ? x0 : y0) - along;
            int p1 = (door.Vertical ? x1 : y1) - along;
            int q = (door.Vertical ? y1 : x1) - across;
            if (IntMath.Abs(q) > door.HalfWidth) continue;
            // side is -1 when the fight room is A. here means the move starts on the fight room's
            // side and there means it ends there, with the seam counting as neither. For example,
            // with from = A, p0 -200 and p1 50 make a move that is here and not there, so it is
            // held.
            int side = from == door.A ? -1 : 1;
            bool here = p0 * side > 0, there = p1 * side > 0;
            if (here && !there) return true;
            // Stepping across onto it: the same inseam walk the encounter gate counts,
            // split by who is allowed where (docs/18 §4.1) — nobody gets in from the
            // wrong room, and the player whose share of the fight is taken back may
            // step on the portal itself to leave (docs/11 §3.2) without that opening
            // the way through for anyone else.
            if (!here && there && HasPassed(from, who)) return true;
        }
        return false;
    }

    private void WritePortal(SimWriter w)
    {
        w.WriteInt64(PortalWipeSeen);
        w.WriteInt32(Passed.Count);
        foreach (var (room, who) in Passed)
        {
            w.WriteInt32(room);
            w.WriteEntity(who);
        }
        w.WriteInt32(Empty.Count);
        foreach (var (room, tick) in Empty)
        {
            w.WriteInt32(room);
            w.WriteInt64(tick);
        }
    }

    private void ReadPortal(ref SimReader r)
    {
        PortalWipeSeen = r.ReadInt64();
        int count = r.ReadInt32();
        // At most 4096 passes are allowed, each in a boss room of this layout.
        if (count < 0 || count > 4096) throw new SimFormatException("dungeon save: bad portal count");
        for (int i = 0; i < count; i++)
        {
            int room = r.ReadInt32();
            EntityId who = r.ReadEntity();
            if (!Layout.BossRoom(room))
                throw new SimFormatException("dungeon save: portal pass outside a boss room");
            Passed.Add((room, who));
        }
        count = r.ReadInt32();
        // Empty cannot hold more entries than the layout has rooms, and each entry must be a boss
        // room.
        if (count < 0 || count > Layout.Rooms.Length) throw new SimFormatException("dungeon save: bad portal room count");
        for (int i = 0; i < count; i++)
        {
            int room = r.ReadInt32();
            long tick = r.ReadInt64();
            if (!Layout.BossRoom(room))
                throw new SimFormatException("dungeon save: empty mark outside a boss room");
            Empty.Add((room, tick));
        }
    }
}
