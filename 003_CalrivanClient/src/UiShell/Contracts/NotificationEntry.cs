using System;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// A shell-owned notification entry as it sits in the queue. Entries are display-only.
/// </summary>
public sealed record NotificationEntry(
    NotificationTier Tier,
    string Text,
    string? MergeKey = null,
    string Category = "",
    Func<bool>? StillTrue = null,
    Func<bool>? SuppressWhile = null)
{
    /// <summary>
    /// Builds the renderer-facing entry for a Notification. Tier/merge-key/category/reactive
    /// fields are passed through unchanged. Text is "Header Detail" (space-joined, no markup),
    /// or Header alone when Detail is null.
    /// </summary>
    public static NotificationEntry From(Notification notification)
    {
        // Only a null Detail gives Header alone; an empty Detail still appends a trailing space.
        // For example, "Saved" and "3 files" join to "Saved 3 files".
        string Text = notification.Detail is null
            ? notification.Header
            : notification.Header + " " + notification.Detail;

        // Location, Type, Subject, CauseReadout and the click, peek and completion callbacks are
        // dropped here.
        return new NotificationEntry(
            notification.Tier,
            Text,
            notification.MergeKey,
            notification.Category,
            notification.StillTrue,
            notification.SuppressWhile);
    }
}
