using System;
using System.Collections.Generic;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// One rendered toast card: a notification display object resolved into the card's
/// visible fields.
/// </summary>
public sealed record ToastCard(
    long ItemId,
    NotificationTier Tier,
    NotificationType Type,
    string Header,
    string Detail,
    string CountText,
    string StripeToken,
    string IconPath,
    bool CanOpen,
    bool CanShow,
    Func<float> Completion,
    string? CauseLine = null,
    bool CanExplain = false);

/// <summary>The toast presenter's result for one pass.</summary>
/// <param name="Shown">The cards to show.</param>
/// <param name="Entered">Item ids admitted to the visible set on this pass.</param>
/// <param name="Folded">The number of folded items.</param>
/// <param name="ChipText">The overflow chip label.</param>
public sealed record ToastPlan(
    IReadOnlyList<ToastCard> Shown,
    IReadOnlyList<long> Entered,
    int Folded,
    string ChipText);
