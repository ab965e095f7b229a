using System;
using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>Tracks which monster wind-ups aimed at this client have already been cued. A cue fires the first time a run's strike is seen, so it is not repeated on later reads of the same strike.</summary>
public sealed class ThreatWatch
{
    /// <summary>
    /// Each id maps to the strike tick last cued and the scan number it was last seen in.
    /// </summary>
    private readonly Dictionary<uint, (long Strike, int Seen)> _cued = new();
    /// <summary>
    /// Ids are gathered first and removed after the loop, and the list is reused on every sweep.
    /// </summary>
    private readonly List<uint> _gone = new();
    private int _scan;

    /// <summary>Warnings issued over this watch's life.</summary>
    public int Fired { get; private set; }

    /// <summary>How a sample threatens this client. Only a spawned monster aimed at this client counts: one winding up is judged by its action, a chasing one is coming, anything else is no threat.</summary>
    public static Threat Of(in RemoteSample s, uint self)
    {
        if (s.Kind != 2 || (s.Flags2 & 8) == 0 || s.TargetId != self)
            return Threat.None;
        // The low three bits of Flags hold the state.
        return (MonsterState)(s.Flags & 7) switch
        {
            MonsterState.WindUp => WindUp(GameClient.MonsterAction(s)),
            MonsterState.Chase => Threat.Coming,
            _ => Threat.None,
        };
    }

    /// <summary>Whether a sample is a spawned monster aimed at someone other than this client.</summary>
    public static bool AfterAnother(in RemoteSample s, uint self)
    {
        return s.Kind == 2 && (s.Flags2 & 8) != 0 && s.TargetId != self;
    }

    public static bool WindsUp(Threat threat) => threat is Threat.WindingUp or Threat.Unguardable;

    /// <summary>An action that does not hit only closes in; one that hits winds up, and is unguardable when its attack says so.</summary>
    private static Threat WindUp(byte action)
    {
        if (!Hits(action))
            return Threat.Coming;
        if (MonsterAttacks.Of((AttackId)action) is { Unguardable: true })
            return Threat.Unguardable;
        return Threat.WindingUp;
    }

    private static bool Hits(byte action)
    {
        // Action 0 counts as a hit without a lookup.
        if (action == 0)
            return true;
        MonsterAttack? attack = MonsterAttacks.Of((AttackId)action);
        // An action with no listed attack, or with zero damage, does not hit.
        return attack is { DamagePercent: > 0 };
    }

    /// <summary>Whether the sample is mid-attack with an attack marked as big.</summary>
    public static bool Big(in RemoteSample s)
    {
        // Unlike Of, this does not check the target.
        return (s.Flags & 7) == 3 && MonsterAttacks.Of((AttackId)GameClient.MonsterAction(s)) is { Big: true };
    }

    /// <summary>Marks the start of one scan of the core's listing, so a run that has left it can be noticed.</summary>
    public void Begin() => _scan++;

    /// <summary>Whether this wind-up is one not already cued: a new strike is, and so is one for a run that was swept out since. One still being held cues no more than once.</summary>
    public bool NewWindUp(uint id, long strikeTick)
    {
        // Fresh when the id is unknown or its strike tick differs from the one held.
        bool fresh = !_cued.TryGetValue(id, out (long Strike, int) held) || held.Strike != strikeTick;
        // Written even for a repeat, so the scan stamp stays current and Sweep keeps the run.
        _cued[id] = (strikeTick, _scan);
        if (fresh)
            Fired++;
        return fresh;
    }

    /// <summary>Drops any run a scan no longer holds.</summary>
    public void Sweep()
    {
        _gone.Clear();
        // Only runs passed to NewWindUp since the last Begin carry the current scan. Every other
        // run is dropped, so a returning run cues again.
        foreach ((uint id, (long _, int seen)) in _cued)
        {
            if (seen != _scan)
                _gone.Add(id);
        }
        foreach (uint id in _gone)
            _cued.Remove(id);
    }

    /// <summary>Forgets every cued run, at a stage change.</summary>
    public void Clear() => _cued.Clear();

    /// <summary>Where a direction from a point, clamped into the rectangle, first reaches the rectangle's edge. A direction of zero length gives the clamped point and false.</summary>
    public static bool EdgePoint(float ax, float ay, float dx, float dy, float minX, float minY, float maxX, float maxY, out float x, out float y)
    {
        // Clamped first, so a point outside the rectangle still yields an edge point.
        ax = Math.Clamp(ax, minX, maxX);
        ay = Math.Clamp(ay, minY, maxY);
        x = ax;
        y = ay;
        if (dx * dx + dy * dy < 1e-9f)
            return false;
        // This is the smallest step along the direction that meets an edge. Example: from (0,0)
        // along (2,1) in [-10,10]×[-4,4], x gives 5 and y gives 4, so the point is (8,4).
        float reach = float.MaxValue;
        if (dx > 0)
            reach = Math.Min(reach, (maxX - ax) / dx);
        else if (dx < 0)
            reach = Math.Min(reach, (minX - ax) / dx);
        if (dy > 0)
            reach = Math.Min(reach, (maxY - ay) / dy);
        else if (dy < 0)
            reach = Math.Min(reach, (minY - ay) / dy);
        // The clamps absorb rounding past the edge.
        x = Math.Clamp(ax + dx * reach, minX, maxX);
        y = Math.Clamp(ay + dy * reach, minY, maxY);
        return true;
    }
}
