using Godot;

namespace Calrivan.Client.World;

/// <summary>
/// One prop's flame: hands the cone and the variant chosen for the model to the
/// fire effect script, which dresses it.
/// </summary>
public static class FireKindle
{
    private static GDScript s_fx;

    public static void Kindle(MeshInstance3D cone, string model)
    {
        // Loaded on the first kindle and reused by every later call.
        s_fx ??= GD.Load<GDScript>("res://scene/fire/fire_fx.gd");
        s_fx.Call("kindle", cone, s_fx.Call("variant_for", model));
    }
}
