using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Sound.Model
{
    /// <summary>
    /// The reward duck: any cue flagged to duck dips the listed buses under it
    /// by <see cref="DepthDb"/>, holds the dip for the cue's length, and lets it
    /// back up over <see cref="Back"/>.
    /// </summary>
    public sealed record SoundDuck(
        float DepthDb,
        System.TimeSpan Down,
        System.TimeSpan Back,
        System.Collections.Generic.IReadOnlyList<AudioChannel> Buses)
    {
        /// <summary>The effect name the chain registers this processor under.</summary>
        public const string EffectName = "ui_reward_duck";

        /// <summary>The shipped duck — 8 dB, half a second down, one second back.</summary>
        public static SoundDuck Default { get; } = new(
            DepthDb: 8f,
            Down: System.TimeSpan.FromMilliseconds(500),
            Back: System.TimeSpan.FromSeconds(1),
            Buses: [AudioChannel.Music, AudioChannel.Ambience]);

        /// <summary>Whether the duck is usable: a dip inside the 6–9 dB band,
        /// positive down and back times, and at least one bus to dip.</summary>
        public bool IsValid => DepthDb >= 6 && DepthDb <= 9
            && Down > System.TimeSpan.Zero && Back > System.TimeSpan.Zero
            && Buses.Count > 0;

        /// <summary>How long the dip holds for a cue of that length: its length
        /// less the <see cref="Down"/> already spent dipping, never negative.</summary>
        /// <remarks>The dip reaches depth after <see cref="Down"/> and holds until
        /// the cue ends. (`HG:UI:A-036`)</remarks>
        public System.TimeSpan Hold(System.TimeSpan cueLength)
        {
            // With the default Down of 500 ms, a 2 s cue holds for 1.5 s, and a 150 ms cue comes
            // out at -350 ms here.
            System.TimeSpan hold = cueLength - Down;
            // A cue shorter than Down gets no hold instead of a negative duration, so the 150 ms
            // cue holds for zero.
            return hold < System.TimeSpan.Zero ? System.TimeSpan.Zero : hold;
        }
    }
}
