using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// Where a toast's two open actions lead — the lens card's, and the deck's.
///
/// One record, carried from the composition root into both views, so the two clients keep no
/// parallel copy of it and there is one open path.
/// </summary>
/// <param name="Inspector">The inspector the open actions show — lazy, because both views are built before it exists.</param>
/// <param name="PanTo">Preferred framing for the scenes with a camera.</param>
/// <param name="Pause">Set while the open is deferrable.</param>
public sealed record NotificationTargets(
    Func<IInspectorHost> Inspector,
    Action<Vector3> PanTo = null,
    Action Pause = null)
{
    /// <summary>
    /// Its inspector always yields null, so opens through it do nothing, and it has no pan or
    /// pause.
    /// </summary>
    public static readonly NotificationTargets None = new(() => null);
}
