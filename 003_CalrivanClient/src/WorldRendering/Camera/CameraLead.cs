/*
 * Three camera lead settings; Off is zero, so an unset value means Off.
 */
using Godot;
using Calrivan.Protocol;

namespace Calrivan.Client.WorldRendering.Camera;

public enum CameraLead
{
    Off,
    Light,
    Full
}
