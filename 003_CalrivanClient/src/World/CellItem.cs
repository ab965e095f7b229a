using Godot;

namespace Calrivan.Client.World;

/// <summary>One decided prop, ready to place.</summary>
public readonly record struct CellItem(
    int Model,                 // model library id
    float X, float Y, float Z, // cell-local position
    float RotDeg,              // rotation about +Y, in degrees
    float Scale)               // uniform scale
{
    /// <summary>
    /// Rotation and uniform scale live in the basis, so the position is never scaled. For example,
    /// RotDeg 90 with Scale 2 turns +X to -Z at length 2.
    /// </summary>
    public Transform3D Transform => new(
        new Basis(Vector3.Up, Mathf.DegToRad(RotDeg)).Scaled(new Vector3(Scale, Scale, Scale)),
        new Vector3(X, Y, Z));
}
