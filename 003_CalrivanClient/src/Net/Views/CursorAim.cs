using System;
using System.Numerics;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Cursor–heading math (spec 2026-07-18): the ground under the pointer at the flight height
/// (the player's ground + 1.25m), and whether the forward ray enters a target's own body
/// box — the shot lands where the mouse is pointed, arrows included. Pure, no Godot types.
/// </summary>
public static class CursorAim
{
    public const float FlightHeightM = 1.25f;
    private const float LevelRay = 0.0001f;

    /// <summary>Where the pointer ray crosses the flight plane, or null when it points up,
    /// level, or away from the plane.</summary>
    public static Nullable<Vector3> FlightPoint(Vector3 origin, Vector3 dir, Vector3 ownGround)
    {
        // The ray must point down by more than LevelRay. This rejects rays that point up or run
        // level, and keeps the division below away from zero.
        if ((dir.Y > -LevelRay))
        {
            return null;
        }

        // s is the distance along dir to the plane at ground + 1.25 m. For example, an origin at y
        // 10, ground 0 and dir.Y −1 give s = 8.75.
        float s = (((ownGround.Y + FlightHeightM) - origin.Y)
                    / dir.Y);
        // A non-positive s means the plane lies behind the origin. A NaN s is also rejected here.
        if (!(s > 0f))
        {
            return null;
        }

        return (origin + (dir * s));
    }

    /// <summary>The body the ray enters first, as its index in <paramref name="bodies"/>; -1 when it
    /// enters none. At an equal entry the earlier body wins.</summary>
    public static int Under(Vector3 origin, Vector3 dir, ReadOnlySpan<Body> bodies)
    {
        int best = -1;
        float bestAt = Single.MaxValue;
        for (int i = 0; i < bodies.Length; i++)
        {
            if (Enters(origin, dir, in bodies[i]) is { } at && at < bestAt)
            {
                bestAt = at;
                best = i;
            }
        }

        return best;
    }

    /// <summary>The ray's entry along it (>= 0) into a target's local box standing at
    /// <c>body.Ground</c> facing <c>body.Yaw</c> (+Y up; ground-anchored).
    /// Null when it misses. Zero-direction axes test as containment.</summary>
    private static Nullable<float> Enters(Vector3 origin, Vector3 dir, in CursorAim.Body body)
    {
        // The ray is moved into the target's frame (ground at zero, unrotated) so the box can be
        // tested on its axes.
        Vector3 p = ToBody((origin - body.Ground), body.Yaw);
        Vector3 d = ToBody(dir, body.Yaw);
        // near starts at 0, so a hit behind the origin is clipped. An origin inside the box
        // returns 0.
        float near = 0f;
        float far = Single.MaxValue;
        if (((!Slab(p.X, d.X, body.Min.X, body.Max.X, ref near, ref far) || !Slab(p.Y, d.Y, body.Min.Y, body.Max.Y, ref near, ref far)) || !Slab(p.Z, d.Z, body.Min.Z, body.Max.Z, ref near, ref far)))
        {
            return null;
        }

        return near;
    }

    private static bool Slab(float o, float d, float min, float max, ref float near, ref float far)
    {
        // A ray parallel to this axis hits only if its origin already lies between the slab's
        // faces.
        if ((MathF.Abs(d) < Single.Epsilon))
        {
            return ((o >= min) && (o <= max));
        }

        float a = ((min - o) / d);
        float b = ((max - o) / d);
        // The swap keeps a as the entry and b as the exit, whichever sign d has.
        if ((a > b))
        {
            float swap = b;
            b = a;
            a = swap;
        }

        near = MathF.Max(near, a);
        far = MathF.Min(far, b);
        // An empty interval means the ray left one slab before entering another, so it misses.
        return near <= far;
    }

    /// <summary>The vector into the body's frame.</summary>
    private static Vector3 ToBody(Vector3 v, float yaw)
    {
        float c = MathF.Cos(yaw);
        float s = MathF.Sin(yaw);
        // This rotates by yaw about +Y; Y is unchanged.
        return new Vector3((v.X * c) - (v.Z * s), v.Y, (v.X * s) + (v.Z * c));
    }

    /// <summary>A target's body box: <c>Ground</c> is the target's position, <c>Yaw</c> its
    /// facing, <c>Min</c>/<c>Max</c> the box corners in its own frame, +Y up.</summary>
    public readonly record struct Body(Vector3 Ground, float Yaw, Vector3 Min, Vector3 Max);
}
