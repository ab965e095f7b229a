using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Sound.Model
{
    /// <summary>
    /// One cue: which bus it sounds through, how many copies of it may sound at
    /// once, how long each copy lives, how far its pitch is tuned per play, and
    /// the clips it may choose between.
    /// </summary>
    /// <remarks>
    /// Immutable and process-local, like every cue table in the client — a cue
    /// is data, never network traffic. Cues are looked up by their stable
    /// <see cref="Id"/>; the value names a cue, it is not a cue (`HG:UI:A-036`).
    /// </remarks>
    public sealed record SoundCue(
        string Id,
        AudioChannel Bus,
        int MaxPolyphony,
        System.TimeSpan Cooldown,
        System.TimeSpan VoiceLength,
        float PitchJitterSemitones,
        float VolumeDb,
        System.Collections.Generic.IReadOnlyList<string> Streams,
        string Twin = "",
        bool Ducks = false);

    /// <summary>
    /// The cues the shell ships. The table is the whole sound palette: a widget
    /// action names a cue id and this is where that id becomes a bus, a
    /// polyphony cap, a cooldown and a clip. Adding a cue is one row here, never
    /// a new code path (`HG:UI:A-036`).
    /// </summary>
    /// <remarks>
    /// Four cues today — the plain widget gestures.
    /// </remarks>
    public sealed class SoundCueTable
    {
        /// <summary>
        /// Ordinal comparison, so ids match only when case and characters are identical: "UI_click"
        /// does not find "ui_click".
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, SoundCue> _byId;

        /// <summary>Builds a table from its rows.</summary>
        public SoundCueTable(System.Collections.Generic.IEnumerable<SoundCue> cues)
        {
            // A null sequence throws here. An empty one is allowed and gives a table whose Find
            // always returns null.
            System.ArgumentNullException.ThrowIfNull(cues);
            // The rows are copied once, so later changes to the caller's sequence never reach the
            // table. Buses and VoicesOn read this copy: the Default table's Interface budget is
            // 2+1+1+1 = 5 voices.
            Cues = cues.ToArray();
            _byId = new System.Collections.Generic.Dictionary<string, SoundCue>(
                System.StringComparer.Ordinal);
            foreach (SoundCue cue in Cues)
            {
                // Add throws on a repeated id, so a table with two rows sharing an id never gets
                // built.
                _byId.Add(cue.Id, cue); // a duplicate id is a build error
            }
        }

        /// <summary>The cues, in declaration order.</summary>
        public System.Collections.Generic.IReadOnlyList<SoundCue> Cues { get; }

        /// <summary>The cue for an id, or <c>null</c> for an unknown one.</summary>
        /// <remarks>Unknown is not an error — the player hears silence and the
        /// widget still works (`HG:UI:A-036`).</remarks>
        public SoundCue? Find(string? cueId) =>
            cueId is null ? null : _byId.GetValueOrDefault(cueId);

        /// <summary>Every bus a cue sounds through, for the bus layout audit.</summary>
        public System.Collections.Generic.IReadOnlyList<AudioChannel> Buses() =>
            Cues.Select(cue => cue.Bus).Distinct().Order().ToArray();

        /// <summary>The polyphony budget one bus carries.</summary>
        public int VoicesOn(AudioChannel bus) =>
            Cues.Where(cue => cue.Bus == bus).Sum(cue => cue.MaxPolyphony);

        /// <summary>The shipped widget cues.
        /// <c>ui_click</c> — every button press, pitch-jittered and fast so the
        /// UI feels crisp rather than mechanical. <c>ui_open</c>/<c>ui_close</c> —
        /// panel open/close, sounding the click clip with one voice so toggling
        /// something open and shut repeatedly does not stutter. <c>ui_tab</c> — a
        /// soft tick as focus moves between tabs. (HG:UI:A-036.)</summary>
        public static readonly SoundCueTable Default = new(new[]
        {
            Cue("ui_click", AudioChannel.Interface, maxPolyphony: 2, cooldownMs: 50,
                voiceMs: 150, jitter: 0.5f, volumeDb: -8f, twin: "pressed state"),
            Cue("ui_open", AudioChannel.Interface, maxPolyphony: 1, cooldownMs: 100,
                voiceMs: 150, jitter: 0f, volumeDb: -12f, twin: "the window",
                streams: ["ui_click"]),
            Cue("ui_close", AudioChannel.Interface, maxPolyphony: 1, cooldownMs: 100,
                voiceMs: 150, jitter: 0f, volumeDb: -14f, twin: "the window",
                streams: ["ui_click"]),
            Cue("ui_tab", AudioChannel.Interface, maxPolyphony: 1, cooldownMs: 80,
                voiceMs: 200, jitter: 0.3f, volumeDb: -8f, twin: "tab state"),
        });

        /// <summary>
        /// Streams default to the cue's own id, so a cue sounds a clip of its own name unless it
        /// lists others. ui_open and ui_close list "ui_click" to reuse that clip. Cooldown and
        /// voice length are converted from milliseconds, so cooldownMs 50 becomes 50 ms.
        /// </summary>
        private static SoundCue Cue(
            string id, AudioChannel bus, int maxPolyphony, int cooldownMs,
            int voiceMs, float jitter, float volumeDb, string twin,
            string[]? streams = null, bool ducks = false) =>
            new(id, bus, maxPolyphony,
                System.TimeSpan.FromMilliseconds(cooldownMs),
                System.TimeSpan.FromMilliseconds(voiceMs),
                jitter, volumeDb,
                streams ?? [id],
                twin, ducks);
    }
}
