using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>A cut disc measured off a shield's own meshes; <see cref="Hides"/> tells whether a point
/// lies behind it.</summary>
public static class ShieldCut
{
    /// <summary>Slack between the shield and what it cuts: what the disc is set back by, so neither
    /// clips through the other.</summary>
    public const float GapM = 0.01f;

    /// <summary>Reach along the disc's normal, in metres.</summary>
    public const float ReachM = 0.25f;

    /// <summary>The absent disc: zero Size, so <see cref="Disc.On"/> is false.</summary>
    public static readonly Disc Off = new(Vector3.Zero, Vector3.Up, Vector2.Zero);

    /// <summary>A disc on a plane: a point is inside iff its height along the normal lies between 0 and
    /// <c>Size.Y</c> and its distance from the axis is below <c>Size.X</c>. Zero <c>Size.X</c> is no
    /// disc.</summary>
    public readonly record struct Disc(Vector3 Centre, Vector3 Normal, Vector2 Size)
    {
        /// <summary>Whether the disc exists: a positive radius.</summary>
        public bool On => Size.X > 0;

        /// <summary>The disc carried through a transform.</summary>
        public Disc Moved(Transform3D t) => this with
            { Centre = t * Centre, Normal = (t.Basis * Normal).Normalized() };
    }

    /// <summary>Whether a point lies behind the disc: on its plane-side (signed height inside
    /// the reach) and within its radius.</summary>
    public static bool Hides(Vector3 p, Disc d)
    {
        // A disc with zero or negative radius, Off among them, hides nothing.
        if (!d.On) return false;
        var rel = p - d.Centre;
        // This is a signed height in metres only because Normal is unit length, as Measure and
        // Moved keep it.
        var t = rel.Dot(d.Normal);
        if (t < 0 || t > d.Size.Y) return false;

        // The test is strict, so a point exactly on the rim is not hidden.
        return (rel - d.Normal * t).Length() < d.Size.X;
    }

    /// <summary>Every vertex of the shield's meshes, in the shield's own space.</summary>
    public static List<Vector3> Points(Node3D shield)
    {
        var points = new List<Vector3>();
        foreach (var child in shield.FindChildren("*", nameof(MeshInstance3D), true, false))
        {
            var mesh = (MeshInstance3D)child;
            // Maps mesh space into shield space, so the points don't depend on where the shield
            // sits.
            var local = shield.GlobalTransform.AffineInverse() * mesh.GlobalTransform;
            for (var s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
            {
                var vertices = mesh.Mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                foreach (var v in vertices) points.Add(local * v);
            }
        }

        return points;
    }

    public static Disc Measure(Node3D shield)
    {
        var points = Points(shield);
        if (points.Count == 0) return Off;

        // Seeded at the first point with zero size, because a default box would pull the origin
        // in.
        var aabb = new Aabb(points[0], Vector3.Zero);
        foreach (var p in points) aabb = aabb.Expand(p);

        // The thinnest extent becomes the normal, with ties going to X, then Y. A size of (0.6,
        // 0.05, 0.5) gives Y.
        var normalAxis = aabb.Size.X <= aabb.Size.Y && aabb.Size.X <= aabb.Size.Z ? 0
            : aabb.Size.Y <= aabb.Size.Z
                ? 1
                : 2;
        var centre = aabb.GetCenter();
        // Half the narrower face extent, so 0.6 and 0.5 give a radius of 0.25.
        var radius = Mathf.Min(aabb.Size[(normalAxis + 1) % 3], aabb.Size[(normalAxis + 2) % 3]) / 2;
        // The normal points away from the shield origin along that axis, and a centre at zero
        // counts as positive.
        var toward = centre[normalAxis] >= 0 ? 1 : -1;

        // The plane sits at the nearest height among the points outside half the radius: the rim,
        // not the middle of the face.
        var far = float.MaxValue;
        foreach (var p in points)
        {
            var rel = p - centre;
            var height = rel.Dot(new Vector3(normalAxis == 0 ? toward : 0, normalAxis == 1 ? toward : 0,
                normalAxis == 2 ? toward : 0));
            if ((rel - new Vector3(normalAxis == 0 ? rel.X : 0, normalAxis == 1 ? rel.Y : 0,
                    normalAxis == 2 ? rel.Z : 0)).Length() <= radius / 2) continue;
            far = Mathf.Min(far, height);
        }

        var normal = new Vector3(normalAxis == 0 ? toward : 0, normalAxis == 1 ? toward : 0,
            normalAxis == 2 ? toward : 0);
        // Set back GapM from the rim height. The disc is in shield space, so carry it with Moved.
        return new Disc(centre + normal * (far - GapM), normal, new Vector2(radius, 0.26f));
    }
}
