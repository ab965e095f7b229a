using System;
using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

public partial class TaprootPreview
{
    /// <summary>
    /// Stands the taproot's roots in the room the fake scene puts the taproot in (its last room):
    /// clumps at the look's density over the middle <see cref="Fill"/> of the room, tallest at the
    /// centre.
    /// </summary>
    public void Build(string scene, DungeonData dungeon, Func<int, int, Vector3> position, Func<string, Node3D> load)
    {
        if (!Wants(scene) || dungeon.Rooms.Length == 0 || load == null) return;
        var look = DungeonLook.Load();
        var room = dungeon.Rooms[^1];
        int cx = (room.MinX + room.MaxX) / 2, cy = (room.MinY + room.MaxY) / 2;
        int halfX = (int)((room.MaxX - room.MinX) * Fill / 2), halfY = (int)((room.MaxY - room.MinY) * Fill / 2);
        var stepMm = Math.Max(1, (int)(1000f / look.RootsPerMetre));
        for (var x = cx - halfX; x <= cx + halfX; x += stepMm)
        for (var y = cy - halfY; y <= cy + halfY; y += stepMm)
        {
            if (load(look.RootModel) is not { } clump) continue;
            // Nearer the centre stands taller: the outer ring takes the first height, the core the last.
            var reach = Math.Max(Math.Abs(x - cx) / (float)Math.Max(1, halfX), Math.Abs(y - cy) / (float)Math.Max(1, halfY));
            var stage = Math.Clamp((int)((1f - reach) * look.RootHeight.Count), 0, look.RootHeight.Count - 1);
            clump.Position = position(x, y);
            clump.Scale = new Vector3(look.RootScale[Math.Min(stage, look.RootScale.Count - 1)], look.RootHeight[stage],
                look.RootScale[Math.Min(stage, look.RootScale.Count - 1)]);
            AddChild(clump);
        }
    }
}
