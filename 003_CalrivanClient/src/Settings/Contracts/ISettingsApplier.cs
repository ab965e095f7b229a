namespace Calrivan.Client.Settings.Contracts;

using Godot;

/// <summary>
/// Applies graphics and audio settings to the render server, the window and the
/// audio buses. Window modes, display selection and the frame cap are OS/display
/// effects; render quality, anti-aliasing and framebuffer scale are render-server
/// effects; the audio bus volumes are audio effects.
/// </summary>
public interface ISettingsApplier
{
    /// <summary>
    /// Graphics are applied against the camera and world environment passed in each call.
    /// </summary>
    void ApplyGraphics(GraphicsSettings graphics, Camera3D camera, WorldEnvironment environment);

    /// <summary>The decibel level of a 0..1 linear volume (the silence floor at 0).</summary>
    float VolumeToDb(float linear);

    /// <summary>The dB floor below which an audible linear volume counts as muted.</summary>
    float SilenceFloorDb { get; }

    /// <summary>
    /// Drives the master, music, sound-effects and speech buses and the
    /// separate signal-tone bus from the persisted volumes and mutes, plus the
    /// background-mute flag. The music bus also receives the focus duck gain so
    /// the saved music volume is never rewritten while the window is
    /// unfocused.
    /// </summary>
    void ApplyAudio(AudioSettings audio);

    /// <summary>True when every audio bus is muted or at silence.</summary>
    bool AllMuted(AudioSettings audio);

    /// <summary>The configured frame-rate ceiling: 0 when vsync or uncapped, else a positive FPS cap.</summary>
    int FrameCapFps(int refreshRateHz, int verticalSyncCount);
}
