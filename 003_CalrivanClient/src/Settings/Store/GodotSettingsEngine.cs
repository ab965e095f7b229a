using System;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.Store;

/// <summary>
/// The production <see cref="ISettingsEngine"/> (KD-32, #71) — every seam call that touches an Engine property
/// (<see cref="Engine.MaxFps"/>) or a DisplayServer method lives <i>here</i> — outside the store.
///
/// It is constructed at host time (after the Godot engine is initialised); tests construct their own fake.
/// </summary>
public sealed class GodotSettingsEngine : ISettingsEngine
{
    private readonly SettingsApplier _applier;

    /// <inheritdoc/>
    public bool RunInBackground { get; private set; } = true;

    /// <summary>Initializes with a <see cref="SettingsApplier"/> provider for the audio/cap derivation.</summary>
    public GodotSettingsEngine(SettingsApplier applier) => _applier = applier;

    /// <inheritdoc/>
    public void ApplyRunInBackground(bool run) => RunInBackground = run;

    /// <inheritdoc/>
    public void ApplyAudio(AudioSettings audio) => _applier.ApplyAudio(audio);

    /// <inheritdoc/>
    public void ApplyFrameCap(int verticalSyncCount)
    {
        // A fractional rate such as 59.94 rounds to 60 before the division. A zero or negative
        // rate gives a cap of 0, which means uncapped.
        var refresh = (int)Math.Round(DisplayServer.ScreenGetRefreshRate());
        // For example, 144 Hz with a count of 2 gives a cap of 72 fps, and a count of 0 removes
        // the cap.
        Engine.MaxFps = _applier.FrameCapFps(refresh, verticalSyncCount);
    }

    /// <inheritdoc/>
    public void ApplyVerticalSync(bool enabled, int verticalSyncCount)
    {
        // A count of 0 turns vsync off even when it is enabled, matching the uncapped frame rate.
        DisplayServer.WindowSetVsyncMode(enabled && verticalSyncCount > 0
            ? DisplayServer.VSyncMode.Enabled
            : DisplayServer.VSyncMode.Disabled);
    }
}
