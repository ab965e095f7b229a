using System;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

public sealed partial class FakeDungeonState
{
    /// <summary>The dungeon's points and doors, at the start scene, on the given clock.</summary>
    public FakeDungeonState(DungeonData data, Func<long> clock)
    {
        _data = data;
        _clock = clock;
        _points = new DungeonPointState[data.Points.Length];
        _pointIndex = new int[_points.Length];
        for (var i = 0; i < _points.Length; i++)
        {
            _points[i] = new DungeonPointState(data.Points[i].Id, data.Points[i].Kind, false);
            _pointIndex[i] = i;
        }
        _doors = new DungeonDoorState[data.Doors.Length];
        _doorIndex = new int[_doors.Length];
        for (var i = 0; i < _doors.Length; i++) _doorIndex[i] = i;
        _bosses = [];
        Apply("start");
    }

    /// Light the next dark lantern in point order; with every lantern lit, douse them all.
    public void StepLanterns()
    {
        for (var i = 0; i < _points.Length; i++)
        {
            if (_points[i].Kind != DungeonPointKind.Lantern || _points[i].On) continue;
            _points[i] = _points[i] with { On = true };
            Changed();
            return;
        }
        for (var i = 0; i < _points.Length; i++)
            if (_points[i].Kind == DungeonPointKind.Lantern)
                _points[i] = _points[i] with { On = false };
        Changed();
    }

    /// The taproot scenes stand the taproot (<see cref="TaprootEntity"/>) in the dungeon's last room,
    /// with its area in "taproot_area"; every other scene has no boss.
    void Taproot(string scene)
    {
        if (!TaprootPreview.Wants(scene) || _data.Rooms.Length == 0)
        {
            _bosses = [];
            return;
        }
        var room = _data.Rooms[^1];
        _bosses = [new DungeonBossState(TaprootEntity, 0, scene == "taproot_area", (room.MinX + room.MaxX) / 2,
            (room.MinY + room.MaxY) / 2, Math.Min(room.MaxX - room.MinX, room.MaxY - room.MinY) / 2, long.MaxValue)];
    }
}
