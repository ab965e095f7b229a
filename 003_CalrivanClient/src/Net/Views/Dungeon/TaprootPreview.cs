/*
 * A Node3D preview; its static check accepts just the two taproot scenes.
 */
using Godot;
using Calrivan.ClientCore;
using Godot.Collections;

namespace Calrivan.Client.Net.Views.Dungeon;

public partial class TaprootPreview : Node3D
{
    const float Fill = 0.6f;

    public static bool Wants(string scene) => scene is "taproot" or "taproot_area";
}
