using System;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

/// What the dungeon client draws, faked: flip it by hand or sequence through the states that
/// exercise every fixture and the roots' rise and rot.
public sealed partial class FakeDungeonState : IDungeonStateSource
{
    public const uint TaprootEntity = 0;

    readonly DungeonData _data;
    readonly DungeonPointState[] _points;
    readonly int[] _pointIndex;
    readonly DungeonDoorState[] _doors;
    readonly int[] _doorIndex;
    readonly Func<long> _clock;

    long? _frozenMs;
    DungeonBossState[] _bosses;

    int version;
    public int Version => version;
    public ReadOnlySpan<DungeonPointState> Points => _points;
    public ReadOnlySpan<DungeonDoorState> Doors => _doors;
    public bool Brand { get; private set; }
    public ReadOnlySpan<DungeonBossState> Bosses => _bosses;
    /// <summary>
    /// Every entity carries the brand or none does.
    /// </summary>
    public bool CarriesBrand(uint entity) => Brand;

    public long NowMs => _frozenMs ?? _clock();

    public DungeonData Data => _data;

    /// Seed a scene over the points, the brands and the doors, then time the doors' rise and
    /// rot from its clock.
    public void Apply(string scene)
    {
        // Unfrozen first so that NowMs below reads the live clock.
        _frozenMs = null;
        // These scenes light every point that is not a vent; vents are on only in "vents" and
        // "lit".
        var lit = scene is "lit" or "vents" or "brand";
        for (var i = 0; i < _points.Length; i++)
        {
            var point = _points[i];
            var on = point.Kind == DungeonPointKind.Vent ? scene is "vents" or "lit" : lit;
            _points[i] = point with { On = on };
        }

        Brand = scene is "brand" or "lit";
        Taproot(scene);

        // The door stamp is in 20 ms steps: at NowMs 12345 it is 617.
        var opened = NowMs / 20;
        for (var i = 0; i < _doors.Length; i++)
        {
            var door = _data.Doors[_doorIndex[i]];
            // Roots doors start fully rooted at 1000 unless the scene is lit.
            var extent = door.Rule == DoorRule.Roots ? (lit ? 0 : 1000) : 0;
            // "rootsN" seeds N thirds: roots1 333, roots2 666, roots3 1000.
            if (door.Rule == DoorRule.Roots && scene.StartsWith("roots", StringComparison.Ordinal) && scene.Length == 6)
                extent = (scene[5] - '0') * 1000 / 3;
            _doors[i] = new DungeonDoorState(door.Id, Opens(door, extent), extent, !LinksLit(door), opened, false);
        }

        // Vents doors take the new point flags; roots doors are read back from their root clocks.
        Rebase(NowMs);
        // Root scenes hold still at the moment they were seeded.
        if (scene.StartsWith("roots", StringComparison.Ordinal))
            _frozenMs = NowMs;
        version++;
    }

    /// The roots' timeline held, or let go from the clock they kept.
    public void Freeze(bool on)
    {
        // Already in the asked state: no rebase and no version bump.
        if (on == _frozenMs.HasValue)
            return;
        // Doors are rebased at the moment the clock stops or resumes.
        var now = NowMs;
        Rebase(now);
        // Letting go reads the live clock again, so NowMs jumps past the span it was held.
        _frozenMs = on ? now : null;
        version++;
    }

    /// Flip every point of one kind.
    public void ToggleKind(DungeonPointKind kind)
    {
        for (var i = 0; i < _points.Length; i++)
            if (_points[i].Kind == kind)
                _points[i] = _points[i] with { On = !_points[i].On };
        // Points feed the doors, so the doors are rebased.
        Changed();
    }

    public void ToggleBrand()
    {
        // The brand feeds no door, so only the version moves.
        Brand = !Brand;
        version++;
    }

    /// <summary>
    /// The argument is a data point index, looked up through _pointIndex; an unknown index reads as
    /// dark.
    /// </summary>
    bool On(int point)
    {
        for (var i = 0; i < _points.Length; i++)
            if (_pointIndex[i] == point)
                return _points[i].On;
        return false;
    }

    /// <summary>
    /// Non-roots doors count as linked, and so does a roots door with no links.
    /// </summary>
    bool LinksLit(DungeonDoor d)
    {
        if (d.Rule != DoorRule.Roots)
            return true;
        foreach (var link in d.Links)
            if (!On(link))
                return false;
        return true;
    }

    /// <summary>
    /// Open doors are always open here; any rule but these two stays shut.
    /// </summary>
    static bool Opens(DungeonDoor d, int extent) => d.Rule switch
    {
        DoorRule.Open => true,
        DoorRule.Roots => extent == 0,
        _ => false,
    };

    void Changed()
    {
        Rebase(NowMs);
        version++;
    }

    /// Vents and roots doors follow their links; growing doors keep their clocks.
    void Rebase(long nowMs)
    {
        var opened = nowMs / 20;
        for (var i = 0; i < _doors.Length; i++)
        {
            var door = _data.Doors[_doorIndex[i]];
            switch (door.Rule)
            {
                case DoorRule.Vents:
                    // A vents door with no links is open.
                    var open = true;
                    foreach (var link in door.Links)
                        open &= On(link);
                    _doors[i] = _doors[i] with { Open = open };
                    break;
                case DoorRule.Roots:
                    // The extent comes from the door's own clock at nowMs; the door opens only at
                    // zero.
                    var extent = _doors[i].RootAt(nowMs);
                    _doors[i] = new DungeonDoorState(door.Id, extent == 0, extent, !LinksLit(door), opened, false);
                    break;
            }
        }
    }

    public static readonly string[] Scenes = { "start", "lit", "roots1", "roots2", "roots3", "vents", "brand",
        "taproot", "taproot_area" };
}
