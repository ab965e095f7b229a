namespace Calrivan.Client.UiShell.Feedback.Model;

using System.Collections.Generic;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;

/// <summary>
/// One <c>PostAdvisory</c> call collapsed to a value: what happened and what the caller may do next.
///
/// <see cref="Result"/> tells the caller whether to say <c>Sent</c> to the operator or fall
/// back to <c>Because</c>, and whether the log line is still worth preparing. <see cref="ItemId"/>
/// is what an effect that needed the item to exist — <see cref="NotificationEffect.ExplainCause"/>
/// — hands back to the edge to attach data later. Subjects are no longer carried here: they are
/// attached centrally to the notification source, and handlers look them up from
/// <see cref="ItemId"/>.
///
/// Report text is derived inside the kernel from state the server has, and <see cref="ItemId"/> is
/// only meaningful to the client.
/// </summary>
public sealed record NotificationPost(
    NotificationPostResult Result,
    long ItemId,
    IReadOnlyList<NotificationEffect> Effects);
