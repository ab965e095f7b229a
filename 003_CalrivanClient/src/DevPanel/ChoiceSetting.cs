using System.Collections.Generic;

namespace Calrivan.Client.DevPanel;

/// <summary>A setting that picks one of a few named options, shown as a cycling button.</summary>
/// <remarks>The option names are a closed set, fixed where the setting is declared.</remarks>
public sealed record ChoiceSetting(
    string Id,
    string Label,
    string Group,
    IReadOnlyList<string> Options,
    string Default) : DevSetting(Id, Label, Group);
