using System.Collections.Generic;

namespace Calrivan.Client.Hud;

/// <summary>
/// A presentation-ready snapshot of the tracked quest: title, the current
/// objective label, and the loop nodes (label + done flag).
/// </summary>
public sealed record TrackedQuestView(
    string Title,
    string Now,
    IReadOnlyList<(string Text, bool Met)> Lines);
