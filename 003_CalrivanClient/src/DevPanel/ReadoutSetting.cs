using System;

namespace Calrivan.Client.DevPanel;

/// <summary>A reading the developer watches.</summary>
public sealed record ReadoutSetting(string Id, string Label, string Group, Func<string> Read) : DevSetting(Id, Label, Group);
