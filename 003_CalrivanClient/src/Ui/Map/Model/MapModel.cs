using System;

namespace Calrivan.Client.Ui.Map.Model;

/// <summary>
/// Plain-data model of everything a game-map screen can draw. These records
/// carry no Godot types; <c>RegionMapCanvas</c> projects them for the view in hand.
/// </summary>
public readonly record struct MapVec(float X, float Y)
{
    /// <summary>
    /// Component-wise; operands are values of a readonly record struct, so they stay unchanged.
    /// </summary>
    public static MapVec operator -(MapVec a, MapVec b) => new(a.X - b.X, a.Y - b.Y);
    public static MapVec operator +(MapVec a, MapVec b) => new(a.X + b.X, a.Y + b.Y);
    /// <summary>
    /// Euclidean length, so (b - a).Length is the distance between two points; (3, 4) gives 5.
    /// </summary>
    public float Length { get { return MathF.Sqrt(X * X + Y * Y); } }
}

/// <summary>A drawn polyline with its width in metres.</summary>
public sealed record MapLine(MapLineKind Kind, float WidthM, MapVec[] Points);

/// <summary>Closed polygon, optionally floor-scoped.</summary>
public sealed record MapShape(MapShapeKind Kind, MapVec[] Points, int Floor = 0, string Id = "");

/// <summary>A point of interest, optionally floor-scoped.</summary>
public sealed record MapMarker(MapMarkerKind Kind, MapVec At, string Id, int Floor = 0);
