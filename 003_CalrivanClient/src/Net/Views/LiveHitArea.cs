using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The hit the next world frame names — sampled in the last screen frame
/// and held, because the server sends none until the lunge ends. The decal
/// is where the strike lands, so the prediction is from the victim's own
/// tick late on screen: their facing into this frame's position, falling
/// back to extrapolation while they stand on us. No tail — the next frame
/// names the next strike and this one stops.
/// </summary>
public sealed class LiveHitArea
{
    private readonly Node3D _parent;
    private readonly List<TelegraphDecal> _lanes = new();
    private readonly List<AreaDecal> _areas = new();
    private Calrivan.World.Ports.MonsterStrikeMessage _strike;
    private long _landMs = long.MinValue;
    private bool _dryrot;
    private const int TargetMm = 6000;

    public int LiveTick { get; private set; } = -1;

    public LiveHitArea(Node3D parent)
    {
        _parent = parent;
    }

    /// <summary>
    /// Aims at our own position when the victim faces us and is within 6000 units. Otherwise it
    /// extrapolates TargetMm along the facing, e.g. dx 10000 gives an offset of 6000.
    /// </summary>
    public static void Target(
        ViewFrame f, in ClientCore.RemoteSample s, out int x, out int y)
    {
        Calrivan.World.Ports.Lunge.Direction(s.Facing, out int dx, out int dy);
        long tx = f.OwnX - s.X, ty = f.OwnY - s.Y;
        // Deltas are long so the squared distance cannot overflow int.
        bool facing = f.HasOwn && tx * dx + ty * dy > 0
            && tx * tx + ty * ty < 6000L * 6000 * 1L;
        x = facing ? f.OwnX : s.X + (int)(dx * TargetMm / 10000L);
        y = facing ? f.OwnY : s.Y + (int)(dy * TargetMm / 10000L);
    }

    /// <summary>How many decals are shown this frame.</summary>
    public int Shown { get; private set; }

    public void Start(
        in Calrivan.World.Ports.MonsterStrikeMessage strike,
        long landMs,
        bool dryrot)
    {
        _strike = strike;
        _landMs = landMs;
        _dryrot = dryrot;
    }

    public void Stop()
    {
        _landMs = long.MinValue;
    }

    public void Update(ViewFrame f)
    {
        int lanes = 0, areas = 0;
        // Stays -1 when no tick is live; if several are live, the last one drawn wins.
        LiveTick = -1;
        if (_landMs != long.MinValue)
        {
            // A strike with zero ActiveTicks still draws one tick.
            int ticks = Math.Max(1, _strike.ActiveTicks);
            for (int k = 0; k < ticks; k++)
            {
                if (!ClientCore.LiveHitShapes.Live(_landMs, k, f.ThreatMs))
                {
                    continue;
                }
                LiveTick = k;
                Draw(f, k, ref lanes, ref areas);
            }
            // Past the last epoch it holds no more.
            if (f.ThreatMs >= _landMs + ticks * 20L)
            {
                Stop();
            }
        }
        // Runs even when stopped, so the previous frame's decals are hidden.
        HideFrom(lanes, areas);
    }

    /// <summary>One tick's decal, for a holding view.</summary>
    public void ShowTick(ViewFrame f, int k)
    {
        int lanes = 0, areas = 0;
        Draw(f, k, ref lanes, ref areas);
        HideFrom(lanes, areas);
    }

    private void Draw(ViewFrame f, int k, ref int lanes, ref int areas)
    {
        var shape = ClientCore.LiveHitShapes.Of(ref _strike, k);
        var a = f.OnGround(WorldSpace.ToScene(shape.X0, shape.Y0));
        var b = f.OnGround(WorldSpace.ToScene(shape.X1, shape.Y1));
        float radius = shape.RadiusMm / 1000f;
        if (shape.Kind == ClientCore.LiveShapeKind.Lane)
        {
            var d = Take(_lanes, lanes++);
            d.Show(a, b, radius, 0f, _dryrot, false);
            d.EdgeOnly();
            return;
        }
        var area = Take(_areas, areas++);
        if (shape.Kind == ClientCore.LiveShapeKind.Circle)
        {
            area.ShowCircle(a, radius, 0f, _dryrot, false);
        }
        else
        {
            area.ShowCone(a, b, shape.Degrees, 0f, _dryrot, false);
        }
        area.EdgeOnly();
    }

    private void HideFrom(int lanes, int areas)
    {
        // Unused pool nodes are hidden, not freed, and reused on later frames.
        for (int i = lanes; i < _lanes.Count; i++)
        {
            _lanes[i].HideLane();
        }
        for (int i = areas; i < _areas.Count; i++)
        {
            _areas[i].HideArea();
        }
        Shown = lanes + areas;
    }

    /// <summary>
    /// Counters grow by one per draw, so i never exceeds pool.Count and a new node always lands at
    /// index i.
    /// </summary>
    private T Take<T>(List<T> pool, int i) where T : Node3D, new()
    {
        if (i < pool.Count)
        {
            return pool[i];
        }
        var node = new T { Name = $"LiveHit{typeof(T).Name}{i}" };
        _parent.AddChild(node);
        pool.Add(node);
        return node;
    }

    public void Free()
    {
        foreach (var d in _lanes)
        {
            ViewMath.Retire(d);
        }
        foreach (var a in _areas)
        {
            ViewMath.Retire(a);
        }
        // Clearing after retiring makes a later Update create fresh nodes instead of reusing
        // retired ones.
        _lanes.Clear();
        _areas.Clear();
    }
}
