using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// Per-cue per-minute caps from spec 2.4.1, kept as data beside the bus rather than comments in
/// it. Pure constants: nothing reads a clock or a file here.
/// </summary>
public sealed record CueBudget(string Name, IReadOnlyList<string> CueIds, int PerMinute);

/// <summary>
/// The spec-2.4.1 per-cue per-minute caps. Grouped members share one bucket because the spec's
/// rate applies to every cue in the group together — chime_attention and chime_actnow.
/// </summary>
public static class SoundBudgets
{
    /// <summary>
    /// The chimes entry caps chime_attention and chime_actnow at 6 per minute combined, not 6 each.
    /// For scale, 60 averages one click per second and 120 allows two snaps per second.
    /// </summary>
    public static readonly IReadOnlyList<CueBudget> PerMinute = new[]
    {
        new CueBudget("ui_click", new[] { "ui_click" }, 60),
        new CueBudget("build_place", new[] { "build_place" }, 30),
        new CueBudget("build_snap", new[] { "build_snap" }, 120),
        new CueBudget("build_error", new[] { "build_error" }, 6),
        new CueBudget("chimes", new[] { "chime_attention", "chime_actnow" }, 6),
        new CueBudget("quest_sting", new[] { "quest_sting" }, 3),
        new CueBudget("reward_coin", new[] { "reward_coin" }, 4),
    };
}
