namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// One cue request's verdict — the cue that plays, or the refusal.
/// </summary>
public readonly record struct CueDecision(SoundCue? Cue, CueRefusal Refusal)
{
    /// <summary>Whether the cue plays.</summary>
    public bool Plays => Refusal == CueRefusal.None;

    /// <summary>A playing verdict — the cue may take a voice this frame.</summary>
    public static CueDecision Play(SoundCue cue) => new(cue, CueRefusal.None);

    /// <summary>A refused verdict — the taxonomy's rule that applied.</summary>
    public static CueDecision Refuse(CueRefusal refusal) => new(null, refusal);
}
