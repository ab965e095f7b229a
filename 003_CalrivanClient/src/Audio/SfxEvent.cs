using System.Collections.Generic;
using Calrivan.Client.Audio.Model;

namespace Calrivan.Client.Audio;

/// <summary>One catalog entry: what an id plays, and how it mixes.
/// </summary>
/// <param name="Files">The variants, under <see cref="SfxCatalog.Folder"/>.</param>
public sealed record SfxEvent(string Id, IReadOnlyList<string> Files, string Bus, float VolumeDb, float PitchSemitones, bool DucksMusic)
{
    /// <summary>
    /// Defaults to 1 when the entry has no pitch_scale, independent of PitchSemitones, which
    /// defaults to 0.
    /// </summary>
    public float PitchScale { get; init; } = 1f;

    public bool Loop { get; init; }

    /// <summary>Voice limits for this event, falling back to the catalog's <c>voice_budget</c>.</summary>
    public SfxVoice Voice { get; init; } = SfxVoice.Default;

    /// <summary>Per-event audible range and distance model, falling back to the catalog's <c>range</c>.</summary>
    public SfxRange Range { get; init; } = SfxRange.Default;
}
