using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// The platform cue rules (ADR 0043) in platform code, over the tunable
/// table: cooldown per cue, and each cue's polyphony across its still
/// sounding voices. Pure over an injected clock — no
/// <c>AudioServer</c>; playback is the UI sound player's.
/// </summary>
public sealed class SoundCueRules
{
    private readonly SoundCueTable _table;
    private readonly Dictionary<string, double> _lastStart = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Per-cue voice end times, oldest first. Pruning from the front relies on now never going back
    /// and the cue's voice length staying fixed.
    /// </summary>
    private readonly Dictionary<string, Queue<double>> _voiceEnds = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, int> _plays = new(System.StringComparer.Ordinal);

    public SoundCueRules(SoundCueTable table)
    {
        _table = table ?? throw new System.ArgumentNullException(nameof(table));
    }

    public SoundCueTable Table => _table;

    /// <summary>Total cues played over the run.</summary>
    public int TotalPlays { get; private set; }

    /// <summary>What a cue has played over the run, by id.</summary>
    public int PlaysOf(string cueId) => _plays.GetValueOrDefault(cueId);

    /// <summary>
    /// Checks a cue against cooldown, then voices: a cueless id is refused
    /// (unknown); a cooling cue or a full cue refuses and does not occupy a
    /// voice; otherwise the cue takes a voice for its voice length.
    /// </summary>
    public CueDecision Offer(string cueId, double now)
    {
        SoundCue? cue = _table.Find(cueId);
        if (cue is null)
            return CueDecision.Refuse(CueRefusal.UnknownCue);
        // Refusals record nothing, so a refused cue neither restarts its cooldown nor takes a
        // voice.
        if (IsCoolingDown(cue, now))
            return CueDecision.Refuse(CueRefusal.CoolingDown);
        if (VoicesFull(cue, now))
            return CueDecision.Refuse(CueRefusal.VoicesFull);
        return Start(cue, now);
    }

    /// <summary>Whether the cue's last start is still within its cooldown.</summary>
    private bool IsCoolingDown(SoundCue cue, double now)
    {
        if (!_lastStart.TryGetValue(cue.Id, out double last))
            return false;
        // The test is strict: with a cooldown of 0.5 s and a last start at 2.0, the cue is no
        // longer cooling at 2.5.
        return now - last < cue.Cooldown.TotalSeconds;
    }

    /// <summary>Whether the cue's voices still sounding have filled its polyphony.</summary>
    private bool VoicesFull(SoundCue cue, double now) =>
        SoundingVoices(cue, now).Count >= cue.MaxPolyphony;

    /// <summary>The cue's voices whose voice length is still running — finished ones drop out, in place.</summary>
    private Queue<double> SoundingVoices(SoundCue cue, double now)
    {
        if (!_voiceEnds.TryGetValue(cue.Id, out Queue<double>? ends))
        {
            ends = new Queue<double>();
            _voiceEnds[cue.Id] = ends;
        }
        // A voice ending exactly now frees its slot.
        while (ends.Count > 0 && ends.Peek() <= now)
            ends.Dequeue();
        return ends;
    }

    /// <summary>Counts the start: the voice runs one voice length, and the cooldown begins.</summary>
    private CueDecision Start(SoundCue cue, double now)
    {
        _lastStart[cue.Id] = now;
        // A start at 2.0 with voice length 0.25 holds a voice until 2.25.
        SoundingVoices(cue, now).Enqueue(now + cue.VoiceLength.TotalSeconds);
        _plays[cue.Id] = PlaysOf(cue.Id) + 1;
        TotalPlays++;
        return CueDecision.Play(cue);
    }
}
