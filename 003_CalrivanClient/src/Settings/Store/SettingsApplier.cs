using System;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.Store;

/// <summary>
/// Applies the audio settings to the engine and derives the frame cap.
///
/// <see cref="EnsureBuses"/> is runtime-only mutation — Godot's audio bus state is engine state, not client state.
/// </summary>
public sealed class SettingsApplier
{
    /// <summary>Ensure the seven non-master <see cref="AudioChannel"/> buses exist on <see cref="AudioServer"/>.</summary>
    public static void EnsureBuses()
    {
        // Channel 0 is skipped, so its bus must already exist under its enum name or ApplyAudio
        // leaves it unset.
        for (var channel = 1; channel < 8; channel++)
        {
            var name = ((AudioChannel)channel).ToString();
            if (AudioServer.GetBusIndex(name) < 0)
            {
                AudioServer.AddBus();
                // AddBus appends at the end, so the new bus is the last index.
                var index = AudioServer.BusCount - 1;
                AudioServer.SetBusName(index, name);
                AudioServer.SetBusSend(index, "Master");
            }
        }
    }

    /// <summary>The factor <see cref="VolumeToDb"/> returns at ≤0 — near -∞ dB (silence).</summary>
    public float SilenceFloorDb => -80.0f;

    /// <summary>Convert a <see cref="AudioSettings.Volumes"/> linear value to dB. 0 → SilenceFloorDb.</summary>
    public float VolumeToDb(float linear) => linear <= 0f ? SilenceFloorDb : 20f * MathF.Log10(linear);

    /// <summary>Compute <see cref="Engine.MaxFps"/> from <c>refreshRateHz</c> + vsync count (<c>0</c> = no cap).</summary>
    public int FrameCapFps(int refreshRateHz, int verticalSyncCount) =>
        verticalSyncCount > 0 && refreshRateHz > 0 ? refreshRateHz / verticalSyncCount : 0;

    /// <summary>Whether nothing is audible — the master at zero, or every other channel at zero.</summary>
    public bool AllMuted(AudioSettings audio)
    {
        // A master volume at zero silences everything, whatever the other channels hold.
        if (audio.Volumes[0] <= 0f)
            return true;

        for (var channel = 1; channel < 8; channel++)
        {
            // Zero or negative channel volumes count as silent.
            if (audio.Volumes[channel] > 0f)
                return false;
        }
        return true;
    }

    /// <summary>Set every channel's bus volume from the settings, creating missing buses first.</summary>
    public void ApplyAudio(AudioSettings audio)
    {
        // Buses must exist before the lookups below, or their volumes would be silently skipped.
        EnsureBuses();
        // Volumes needs at least 8 entries. For example, 0.5 gives about -6.02 dB and 0 gives the
        // -80 dB floor.
        for (var channel = 0; channel < 8; channel++)
        {
            var index = AudioServer.GetBusIndex(((AudioChannel)channel).ToString());
            if (index >= 0)
                AudioServer.SetBusVolumeDb(index, VolumeToDb(audio.Volumes[channel]));
        }
    }
}
