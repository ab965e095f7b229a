using System;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>A client-side notification to be shown to the player.</summary>
///   <param name="Header">The headline copy (required).</param>
///   <param name="Detail">Optional secondary copy under the headline.</param>
///   <param name="Location">Optional world location to which the notification refers.</param>
///   <param name="Type">The kind of event this represents. Drives colour selection in the panel.</param>
///   <param name="Completion">
///     Optional callback returning the fraction (0..1) of completion this notification
///     currently reports.
///   </param>
///   <param name="OnClick">Optional callback invoked when the player clicks/activates this notification.</param>
///   <param name="OnPeek">Optional callback fired when this notification is peeked.</param>
///   <param name="Tier">The notification's coalescing <see cref="NotificationTier"/>. Defaults to <see cref="NotificationTier.Info"/>.</param>
///   <param name="Subject">
///     The thing this notification is about. Null means this notification has no target.
///   </param>
///   <param name="MergeKey">
///     Optional coalescing identity. Null falls back to the (Tier,Text) collapse in <see cref="NotificationEntry.From(Notification)"/>.
///   </param>
///   <param name="StillTrue">
///     Optional predicate: returns true while the condition this notification reports is still true.
///   </param>
///   <param name="SuppressWhile">
///     Optional gate: while it returns true the notification is held back.
///   </param>
///   <param name="Category">Tags which event category this notification belongs to.</param>
///   <param name="CauseReadout">Optional line describing the cause of the event.</param>
public sealed record Notification(
    string Header,
    string? Detail = null,
    Vector3? Location = null,
    NotificationType Type = NotificationType.Default,
    Func<float>? Completion = null,
    Action? OnClick = null,
    Action? OnPeek = null,
    NotificationTier Tier = NotificationTier.Info,
    NotificationSubject? Subject = null,
    string? MergeKey = null,
    Func<bool>? StillTrue = null,
    Func<bool>? SuppressWhile = null,
    string Category = "",
    string? CauseReadout = null
);
