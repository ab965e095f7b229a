using Godot;

namespace Calrivan.Client.Net.Views;

// Shared materials for world-scale views, defined once. Client-only - no
// sim/wire.
public static class Mats
{
    // Unshaded + alpha. Each caller picks fog (a world streak) or
    // `fog: false` (a near-camera flash the fog would black out).
    public static StandardMaterial3D Unshaded(Color colour, bool fog = true) => new()
    {
        ShadingMode  = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        AlbedoColor  = colour,
        DisableFog   = !fog,
    };

    // A streak ribbon: unshaded, alpha-blended, per-vertex colour as albedo
    // (fades from the head to the transparent tail), double-sided (a thin
    // ribbon seen edge-on), fog OFF.
    public static StandardMaterial3D Ribbon() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        VertexColorUseAsAlbedo = true,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        DisableFog = true,
    };
}
