using System;

namespace Calrivan.Client.DevPanel;

/// <summary>An action a developer fires, not a value the simulation reads.</summary>
/// <remarks>
/// A checkbox would suggest a state, and there is no state - the press is the whole event.
/// </remarks>
public sealed record ButtonSetting(string Id, string Label, string Group, Action Press) : DevSetting(Id, Label, Group);
