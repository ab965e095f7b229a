using Godot;

namespace Calrivan.Client.World;

/// <summary>
/// A model assembled at run time: its name, the parts in its local space, its size,
/// and its height/width so a prop can sit straight on whatever surface it meets.
///
/// Every <see cref="ModelPart"/> holds one Mesh and one Material, so copies of a
/// model can share those same instances.
/// </summary>
public sealed record ModelEntry(string Name, ModelPart[] Parts, float Size, float Height = 0f, float Width = 0f);

/// <summary>One mesh in the model's local space, in one shared material.</summary>
public sealed record ModelPart(
    Mesh Mesh,
    Transform3D Local,
    Material Material,
    GeometryInstance3D.ShadowCastingSetting Shadow);
