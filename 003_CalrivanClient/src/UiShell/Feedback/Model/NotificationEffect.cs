namespace Calrivan.Client.UiShell.Feedback.Model;

using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;

/// <summary>
/// One supplementary thing a notification does when it is posted — jump to something, run code,
/// explain a cause. A <see cref="NotificationTrigger"/> decides these from facts by pure rule,
/// <em>after</em> the item has been posted, and carried on the <see cref="NotificationPost"/>.
///
/// The items that matter here are the two that are not data. <see cref="OpenSubject"/> carries the
/// subject itself (<c>NotificationPost.Subject</c> was removed); <see cref="PanTo"/> carries a
/// point in the world. Neither can be derived from <see cref="NotificationContent.Payload"/> by any
/// function that also works for the headless server, because a point in the world is exactly what the
/// server does not have.
///
/// <para><see cref="ExplainCause"/> is that same point. It used to go through
/// <c>EventWindowSet</c>, which <em>was</em> server-derivable, and that is why it fired only for a
/// notification someone sent themselves. It is an effect now because it needs
/// <see cref="UiShellModel.FactStore"/> — and <c>FactStore</c> is client state the server has no part
/// in.</para>
///
/// A closed hierarchy rather than an interface or a delegate, on the same grounds as
/// <see cref="NotificationPostResult"/>: the only constructor is private, so every kind is one of
/// the nested records below and the client walks them by pattern match.
/// </summary>
public abstract record NotificationEffect
{
    /// <summary>
    /// Nested types can call their container's private members, so each record below chains to this
    /// constructor while a type declared elsewhere cannot. A new kind of effect therefore belongs
    /// here as another nested record. The compiler does not check that a switch over an abstract
    /// record covers every kind, so each client pattern match over effects needs a case added by
    /// hand.
    /// </summary>
    private NotificationEffect()
    {
    }

    /// <summary>
    /// Enter the <60> overlay for this subject. Owns <c>agntCam</c> while it is.
    /// </summary>
    public sealed record OpenSubject(NotificationSubject Subject) : NotificationEffect;

    /// <summary>
    /// Swing the camera rig to look at a world point, leaving the operator's own <60> state free.
    ///
    /// Deliberately asymmetric with <see cref="OpenSubject"/>: that one enters a camera state and
    /// takes the rig; this only re-aims a rig the operator already has, and has nothing to answer
    /// for when they grab it back.
    /// </summary>
    public sealed record PanTo(Vector3 Location) : NotificationEffect;

    /// <summary>
    /// Execute a side effect directly. A drawer button that opens something does it this way — not
    /// because the button is clever, but because pushing <see cref="OpenSubject"/> at the entry
    /// edge would reset the status line the operator is reading.
    /// </summary>
    public sealed record RunHook(Action Hook) : NotificationEffect;

    /// <summary>
    /// The simulation is not running.
    /// </summary>
    public sealed record Pause : NotificationEffect;

    /// <summary>
    /// Attach an explanation of why this happened to the item, once its fact report has loaded.
    ///
    /// Both fields are load-bearing and neither is redundant. <see cref="Report"/> is <em>which</em>
    /// report — the trigger already holds it, and unlike the old <c>EventLogWindow</c> factory this
    /// can no longer look it up, because the lookup goes through <c>FactStore</c>, which only exists
    /// on the client. <see cref="Target"/> is so the drawer's button opens the breakdown it was
    /// pointing at, rather than whatever match happens to be found from the <c>(entity, tick)</c>
    /// pair alone.
    /// </summary>
    public sealed record ExplainCause(CauseReport Report, CauseOpenTarget Target) : NotificationEffect;

    /// <summary>
    /// Open a report's breakdown overlay. This is the only choice a cause run can hand the operator,
    /// and it is the same answer for a <c>CauseRunChanged</c>.
    ///
    /// Distinct from <see cref="RunHook"/> not for tidiness but because this one has a button <em>co-owner</em>:
    /// the card the explanation was parked on builds this into its draw primitives and re-composes them
    /// from the retained set, where a hook would be inert on that path.
    /// </summary>
    public sealed record OpenBreakdown(CauseOpenTarget Target) : NotificationEffect;
}
