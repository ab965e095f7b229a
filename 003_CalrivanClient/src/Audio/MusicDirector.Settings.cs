/*
 * Finds or creates the named effects on the Music bus, matching them by resource name. If the bus
 * is absent, both methods do nothing. The low-pass filter is created with a 20500 Hz cutoff, so it
 * stays inaudible until the indoor filter lowers it. The sidechain compressor is created only
 * once, but its settings are rewritten on every call.
 */
using System;
using Godot;
using Calrivan.Client.Audio.Model;

namespace Calrivan.Client.Audio;

public partial class MusicDirector
{
    private static AudioEffectLowPassFilter? EnsureIndoorFilter()
    {
        int bus = AudioServer.GetBusIndex("Music");
        if (bus < 0)
        {
            return null;
        }
        for (int i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
        {
            // Matching by name lets repeated calls reuse the filter instead of stacking a new one
            // on the bus each time.
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectLowPassFilter existing
                && existing.ResourceName == IndoorFilterName)
            {
                return existing;
            }
        }
        var filter = new AudioEffectLowPassFilter { ResourceName = IndoorFilterName, CutoffHz = 20500f, Resonance = 0.5f };
        AudioServer.AddBusEffect(bus, filter);
        return filter;
    }

    /// <summary>Der Sidechain-Kompressor auf dem Musikbus: einmal angelegt, danach nach der Einstellung nachgestellt.</summary>
    public static void EnsureSidechain(SidechainConfig sidechain)
    {
        ArgumentNullException.ThrowIfNull(sidechain);
        int bus = AudioServer.GetBusIndex("Music");
        if (bus < 0)
        {
            return;
        }
        AudioEffectCompressor? compressor = null;
        for (int i = 0; i < AudioServer.GetBusEffectCount(bus); i++)
        {
            // The loop does not stop at a match, so with duplicates the last compressor of that
            // name is the one configured.
            if (AudioServer.GetBusEffect(bus, i) is AudioEffectCompressor existing
                && existing.ResourceName == SidechainName)
            {
                compressor = existing;
            }
        }
        if (compressor is null)
        {
            compressor = new AudioEffectCompressor { ResourceName = SidechainName };
            AudioServer.AddBusEffect(bus, compressor);
        }
        // Runs for both a new and an existing compressor, so changed settings take effect without
        // adding an effect.
        compressor.Sidechain = sidechain.FromBus;
        compressor.Threshold = sidechain.ThresholdDb;
        compressor.Ratio = sidechain.Ratio;
        compressor.AttackUs = sidechain.AttackUs;
        compressor.ReleaseMs = sidechain.ReleaseMs;
    }
}
