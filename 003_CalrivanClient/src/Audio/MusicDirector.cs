using System.Collections.Generic;
using Godot;
using Calrivan.Client.Audio.Model;
using Calrivan.Client.UiShell.Sound;

namespace Calrivan.Client.Audio;

public partial class MusicDirector : Node
{
    /// <summary>Der Name des Sidechain-Kompressors auf dem Musikbus.</summary>
    public const string SidechainName = "sfx_sidechain";

    /// <summary>Der Tiefpass der drinnen gedämpften Musik (docs/audio/music.md).</summary>
    public const string IndoorFilterName = "indoor_lowpass";

    /// <summary>Was der Director je Tick aus der Welt liest. InstanceZone: die Zone einer Instanz geht vor der
    /// Zone der Welt. NearDistancesM: die Distanz je Name, fehlt ein Eintrag, ist er fern.</summary>
    public readonly record struct MusicInput(IntensityInput Intensity, float? HearthDistanceM, float? CampDistanceM,
        IReadOnlyList<float> AwareDistancesM, string? InstanceZone = null, float NightWeight = 0f,
        IReadOnlyDictionary<string, float>? NearDistancesM = null);

    /// <summary>
    /// One zone's piece: its mix, the synchronized stream that plays its stems together, and the
    /// mixer that sets their gains.
    /// </summary>
    private sealed class Piece
    {
        public Piece(PieceMix mix, AudioStreamSynchronized sync, PieceMixer mixer)
        {
            Mix = mix;
            Sync = sync;
            Mixer = mixer;
        }

        public PieceMix Mix { get; }
        public AudioStreamSynchronized Sync { get; }
        public PieceMixer Mixer { get; }
        /// <summary>
        /// Index of this piece in the interactive stream. It counts only pieces that loaded, so it
        /// can differ from the position in the mix list.
        /// </summary>
        public int Clip { get; set; }
    }
}
