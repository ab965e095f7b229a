using Godot;

namespace Calrivan.Client.WorldRendering.Camera;

/// The only free camera knobs: the world point the camera looks at, its pitch and yaw, the ortho-size
/// its preset implies, and a vertical FOV (null = orthographic). The layout's framing is stored as
/// camera.target/pitch/yaw/size; other framings come from the named presets.
public sealed record CameraFraming(
    Vector3 Target,
    float PitchDegrees,
    float YawDegrees,
    float Size,
    float? FovDegrees = null)
{
    /// The game window's horizontal span; the real game camera is the chosen perspective (`Perspective40`,
    /// below).
    public const float GameSize = 13f;

    /// The yard's fixed viewpoint: pivots on (−1,·,−2.6), pitched 40°, orthographic over the game window.
    public static CameraFraming Yard { get; } = new(
        Target: new Vector3(-1f, 0f, -2.6f),
        PitchDegrees: 40f,
        YawDegrees: 0f,
        Size: GameSize);

    /// The FOV-40 framing the scene was built around: `Yard`'s target and window at a 45° pitch.
    public static CameraFraming Perspective40 { get; } = Yard with { PitchDegrees = 45f, Size = GameSize, FovDegrees = 40f };
    /// Named for what each does to the lens from `Perspective40`.
    public static CameraFraming Perspective30 { get; } = Perspective40 with { FovDegrees = 30f };
    /// <summary>
    /// Perspective50 widens the lens and also drops the pitch back to Yard's 40°.
    /// </summary>
    public static CameraFraming Perspective50 { get; } = Perspective40 with { PitchDegrees = 40f, FovDegrees = 50f };

    /// <summary>
    /// Ortho11 keeps Yard's null FOV, so it stays orthographic, and narrows the window from 13 to
    /// 11 metres.
    /// </summary>
    public static CameraFraming Ortho11 { get; } = Yard with { Size = 11f };

    /// The game's framing.
    public static CameraFraming Game => Perspective40;

    /// The committed world layout's framing: the stored target/pitch/yaw/size.
    /// Null when the document carries no usable camera block.
    public static CameraFraming? Parse(string layoutJson)
    {
        // A root that is not a JSON object, including text that fails to parse, yields null.
        var value = Json.ParseString(layoutJson);
        if (value.VariantType != Variant.Type.Dictionary
            || !value.AsGodotDictionary().TryGetValue("camera", out var cameraValue)
            || cameraValue.VariantType != Variant.Type.Dictionary)
            return null;
        var camera = cameraValue.AsGodotDictionary();
        if (!camera.TryGetValue("target", out var targetValue) || targetValue.VariantType != Variant.Type.Array)
            return null;
        var target = targetValue.AsGodotArray();
        // The target must have exactly three entries, x, y and z, or there is no framing.
        if (target.Count != 3)
            return null;
        // The layout stores no FOV, so a parsed framing is always orthographic.
        return new CameraFraming(
            new Vector3((float)target[0].AsDouble(), (float)target[1].AsDouble(), (float)target[2].AsDouble()),
            (float)camera["pitch"].AsDouble(),
            (float)camera["yaw"].AsDouble(),
            (float)camera["size"].AsDouble());
    }

    /// The camera distance that presents a window of `sizeM` metres on this framing: DistanceM over ITS
    /// fov (null = orthographic = size unchanged).
    public float DistanceFor(float sizeM) => CameraLens.DistanceM(sizeM, FovDegrees);

    /// A preset by its CLI name.
    public static CameraFraming? Named(string name) => name switch
    {
        "game" => Game,
        "p40" => Perspective40,
        "p30" => Perspective30,
        "p50" => Perspective50,
        "ortho11" => Ortho11,
        _ => null,
    };
}
