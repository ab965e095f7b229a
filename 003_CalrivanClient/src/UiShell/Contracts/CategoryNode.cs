using System.Collections.Generic;
using CategoryNode = Calrivan.Client.UiShell.Contracts.CategoryNode;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Organizational navigator node. It is deliberately independent of assigned
/// categories and of group tags; never synthesize membership from them.
/// </summary>
public sealed record CategoryNode(
    string Name,
    string SubPath,
    int Count,
    IReadOnlyList<CategoryNode> Children);
