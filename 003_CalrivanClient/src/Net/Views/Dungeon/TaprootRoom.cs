using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

public static class TaprootRoom
{
    /// The bounded braziers read up to this many.
    public const int MaxBraziers = 8;

    public static bool TryRoom(int x, int y, out DungeonRoom room)
    {
        room = default;
        // Rooms come only from the fake's data, even while a server is attached.
        var data = DungeonStates.Fake?.Data;
        // -1 when there is no fake or the cell is in no room.
        var room0 = data?.RoomOf(x, y) ?? -1;
        if (room0 < 0)
            return false;
        room = data!.Rooms[room0];
        return true;
    }

    public static bool TryBoss(uint entity, out DungeonBossState boss)
    {
        boss = default;
        // Bosses come from whichever source is drawn.
        var src = DungeonStates.Current;
        if (src == null)
            return false;
        foreach (ref readonly var b in src.Bosses)
            if (b.Entity == entity)
            {
                boss = b;
                return true;
            }
        return false;
    }

    /// The braziers of the room at a point, with where they stand and whether they burn, up to
    /// <see cref="MaxBraziers"/>; the count filled. None outside a room.
    public static int Braziers(int x, int y, (int X, int Y, bool Lit)[] into)
    {
        var data = DungeonStates.Fake?.Data;
        var src = DungeonStates.Current;
        if (data is null || src is null || !TryRoom(x, y, out var room)) return 0;
        var n = 0;
        foreach (var p in data.Points)
        {
            if (n == into.Length || n == MaxBraziers) break;
            if (p.Kind != DungeonPointKind.Brazier || p.X < room.MinX || p.X > room.MaxX || p.Y < room.MinY || p.Y > room.MaxY) continue;
            into[n++] = (p.X, p.Y, Lit(src, p.Id));
        }
        return n;
    }

    /// Lit and not rotted: the braziers' slots.
    static bool Lit(IDungeonStateSource src, uint id)
    {
        // The first point with the id decides; an unknown id is unlit.
        foreach (ref readonly var p in src.Points)
            if (p.Id == id)
                return p.On && !p.Rotted;
        return false;
    }
}
