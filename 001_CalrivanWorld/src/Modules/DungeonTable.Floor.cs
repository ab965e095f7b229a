using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class DungeonTable
{
    /// <summary>
    /// Stands the table on a layout: every point unlit and whole, every slot empty, every
    /// roots door grown shut and every other door held by its rule, no brand, no hearth, no
    /// pass and no fire.
    /// </summary>
    public void Reset(DungeonData layout)
    {
        Layout = layout;
        On = new bool[layout.Points.Length];
        Rotted = new bool[layout.Points.Length];
        Spilled = new long[layout.Points.Length];
        Slots = new EncounterSlotState[layout.Slots.Length];
        Roots = new int[layout.Doors.Length];
        Open = new bool[layout.Doors.Length];
        Burning = new bool[layout.Channels.Length];
        for (int d = 0; d < Roots.Length; d++)
            if (layout.Doors[d].Rule == DoorRule.Roots) Roots[d] = DungeonRules.RootFull;
        for (int d = 0; d < Open.Length; d++)
            if (layout.Doors[d].Rule is not (DoorRule.Item or DoorRule.Carried or DoorRule.OneWay)) Open[d] = Rule(d);
        Hearth = -1;
        ChangedTick = 0;
        WipeSeen = 0;
        PortalWipeSeen = 0;
        Brands.Clear();
        Passed.Clear();
        Empty.Clear();
    }

    private void ReadBarrels(ref SimReader r)
    {
        for (int i = 0; i < Spilled.Length; i++) Spilled[i] = r.ReadInt64();
        WipeSeen = r.ReadInt64();
    }

    /// <summary>The fire's way through the channels, from where the hatches stand now.</summary>
    public void RouteFire() => Layout.Route(On, Burning);

    /// <summary>Whether a boss room holds a live fight: one of its slots is standing.</summary>
    public bool FightLive(int room) =>
        (uint)room < (uint)Layout.Rooms.Length && Layout.BossRoom(room) && Fighting(room);

    /// <summary>Whether one of the room's slots is standing.</summary>
    private bool Fighting(int room)
    {
        var slots = Layout.Slots;
        for (int s = 0; s < slots.Length; s++)
            if (slots[s].Room == room && Slots[s] == EncounterSlotState.Live) return true;
        return false;
    }

    /// <summary>Whether every boss slot of the dungeon has been won, and there is one.</summary>
    public bool BossDefeated
    {
        get
        {
            bool any = false;
            var slots = Layout.Slots;
            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s].Kind != EncounterSlotKind.Boss) continue;
                if (Slots[s] != EncounterSlotState.Cleared) return false;
                any = true;
            }
            return any;
        }
    }

    /// <summary>Whether a floor's packs are paid: no required pack slot on it is standing, the
    /// way a cleared door waits on nothing still live.</summary>
    public bool PacksClear(byte floor)
    {
        var slots = Layout.Slots;
        var rooms = Layout.Rooms;
        for (int s = 0; s < slots.Length; s++)
        {
            var slot = slots[s];
            if (slot.Optional || slot.Kind is not (EncounterSlotKind.Trash or EncounterSlotKind.Elite)) continue;
            if (rooms[slot.Room].Floor == floor && Slots[s] == EncounterSlotState.Live) return false;
        }
        return true;
    }

    /// <summary>Whether a point is held: a fight still stands in its room.</summary>
    public bool PointHeld(int point) =>
        (uint)point < (uint)Layout.Points.Length && Fighting(Layout.Points[point].Room);

    /// <summary>Whether a roots door's roots are growing back: its lanterns are not lit and the
    /// roots have not yet closed it full.</summary>
    public bool RootsGrowing(int door) =>
        (uint)door < (uint)Roots.Length && Layout.Doors[door].Rule == DoorRule.Roots
        && !SwitchesOn(door) && Roots[door] < DungeonRules.RootFull;

    /// <summary>The rooms seen from a room: itself first, then every room an open door of it leads
    /// to, as many as <paramref name="dest"/> holds. 0 for a room the layout does not have.</summary>
    public int VisibleRooms(int room, Span<int> dest)
    {
        if ((uint)room >= (uint)Layout.Rooms.Length || dest.Length == 0) return 0;
        int n = 0;
        dest[n++] = room;
        var doors = Layout.Doors;
        for (int d = 0; d < doors.Length && n < dest.Length; d++)
        {
            if (!Open[d]) continue;
            int other = doors[d].A == room ? doors[d].B : doors[d].B == room ? doors[d].A : -1;
            if (other >= 0 && !dest[..n].Contains(other)) dest[n++] = other;
        }
        return n;
    }
}
