using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;

namespace Calrivan.Client.Village;

/// <summary>
/// A cow's tail swat, animation only: a whole-tail flick through the tail chain, each link starting
/// its beat later than the one before, on a deterministic per-cow schedule. The side of each swat
/// follows the schedule's roll.
/// </summary>
public sealed class CowTail
{
    private const int GapMinMs = 5000;
    private const int GapMaxMs = 14000;
    private const int SwatMs = 1000;
    /// <summary>The flick's own stream, apart from the crowd scratch's so neither steals draws.</summary>
    private const uint Swats = 1447;

    /// <summary>
    /// Beat is each link's delay in seconds; the rotation is its peak, scaled by the envelope each
    /// frame.
    /// </summary>
    private static readonly (string Bone, float Beat, Vector3 Rotation)[] Chain =
    {
        ("tail1", 0f, new Vector3(6, 0, -14)),
        ("tail2", 0.06f, new Vector3(-25, 0, -30)),
        ("tail3", 0.12f, new Vector3(-45, 0, -30)),
    };

    /// <summary>How long a swat plays, counting the last link's late start.</summary>
    private static readonly long PlaysMs = SwatMs + (long)(Chain[^1].Beat * 1000f);

    private readonly uint _seed;
    private readonly List<(string, Vector3)> _pose = new List<(string, Vector3)>();

    // The envelope's shape: a 12% anticipation to the opposite side, a 23% strike, a hold to 45%,
    // a fall past center by 12% of the swing at 85%, and a 15% settle back to rest.
    private const float AwayEnd = 0.12f;
    private const float StrikeEnd = 0.35f;
    private const float HoldEnd = 0.45f;
    private const float FallEnd = 0.85f;
    private const float AwayShare = 0.15f;      // peak angle against the true swing
    private const float OvershootShare = 0.12f; // past center, as a share of the swing

    public CowTail(uint seed)
    {
        _seed = seed;
    }

    /// <summary>Whether a swat is playing at this clock time.</summary>
    public bool Swatting(long clockMs)
        => clockMs - Cosmetic.Latest(_seed, Swats, clockMs, GapMinMs, GapMaxMs).StartMs < PlaysMs;

    /// <summary>The tail's bone rotations at this clock time; empty between swats. The returned list
    /// is reused by the next call.</summary>
    public IReadOnlyList<(string Bone, Vector3 Rotation)> Pose(long clockMs)
    {
        _pose.Clear();
        var beat = Cosmetic.Latest(_seed, Swats, clockMs, GapMinMs, GapMaxMs);
        long elapsedMs = clockMs - beat.StartMs;
        if (elapsedMs >= PlaysMs) return _pose;
        // The roll's low bit picks the side, so the same roll always swats the same way.
        float side = (beat.Roll & 1) == 0 ? 1f : -1f;
        foreach (var link in Chain)
        {
            // Each link's progress is offset by its beat, so links before their start or past
            // their end read zero. For example, tail3 at 500 ms is at u = 0.38, in the hold.
            float shape = Shape((elapsedMs / 1000f - link.Beat) / (SwatMs / 1000f));
            // Only Z carries the side; X swings the same way on both sides.
            _pose.Add((link.Bone, new Vector3(link.Rotation.X * shape, 0f, link.Rotation.Z * shape * side)));
        }
        return _pose;
    }

    /// <summary>The whole tail held at full swing toward one side (the sign of
    /// <paramref name="side"/>), every link at its peak angle.</summary>
    public static IReadOnlyList<(string Bone, Vector3 Rotation)> Slap(float side)
    {
        var pose = new List<(string, Vector3)>();
        foreach (var link in Chain) pose.Add((link.Bone, new Vector3(link.Rotation.X, 0f, link.Rotation.Z * side)));
        return pose;
    }

    /// <summary>The swing's share at progress <paramref name="u"/> through a swat; zero outside it.</summary>
    private static float Shape(float u)
    {
        // The phases meet without jumps: the anticipation ends at sin π = 0, where the strike
        // starts. The fall ends at 1 − 1.12 = −0.12, where the settle starts.
        if (u <= 0f || u >= 1f) return 0f;
        if (u < AwayEnd) return -AwayShare * Mathf.Sin(Mathf.Pi * u / AwayEnd);
        if (u < StrikeEnd) return Mathf.SmoothStep(0f, 1f, (u - AwayEnd) / (StrikeEnd - AwayEnd));
        if (u < HoldEnd) return 1f;
        if (u < FallEnd) return 1f - (1f + OvershootShare) * Mathf.SmoothStep(0f, 1f, (u - HoldEnd) / (FallEnd - HoldEnd));
        return -OvershootShare * (1f - Mathf.SmoothStep(0f, 1f, (u - FallEnd) / (1f - FallEnd)));
    }
}
