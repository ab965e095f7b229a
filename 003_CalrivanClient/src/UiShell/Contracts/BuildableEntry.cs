using System.Collections.Generic;
using Godot;
using BuildableEntry = Calrivan.Client.UiShell.Contracts.BuildableEntry;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Shell-only projection of immutable building reference data. Keyed popout
/// controls require these references to be deeply immutable.
/// </summary>
public sealed record BuildableEntry(
    string ReferenceName,
    string DisplayName,
    IReadOnlyList<string> Categories,
    string ThemeTag,
    string GroupTag,
    Texture2D Icon,
    long CostCents,
    bool Available);
