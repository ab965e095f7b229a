using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Party;

/// <summary>
/// Everything the party panel shows and the verbs it sends. The panel never invents a member it does not have.
/// </summary>
public interface IPartySource
{
    /// <summary>
    /// At most PartyRules.MaxMembers, 4, under the server's rule.
    /// </summary>
    IReadOnlyList<PartyMemberView> Members { get; }

    /// <summary>
    /// The pending invitation, or null. Poll-shaped on purpose: a declined or lapsed invite produces no
    /// callback, so the panel notices by looking again.
    /// </summary>
    public PartyInviteView Invite { get; }

    /// <summary>
    /// Check this before reading ReadyCheck.
    /// </summary>
    public bool HasReadyCheck { get; }

    public ReadyCheckView ReadyCheck { get; }

    /// <summary>The game's clock, so a countdown never reads the wall one (<c>PartyRules.ReadyCheckMs</c>).</summary>
    public long NowMs { get; }

    public void StartReadyCheck();

    public void AnswerReadyCheck(bool accept);

    public void ClearReadyCheck();

    public void AnswerInvite(bool accept);

    public void Leave();

    /// <summary>Invites the nearest other player.</summary>
    public void InviteNearest();

    public void Kick(string memberId);

    public void Promote(string memberId);

    /// <summary>
    /// Inspect asks; the answer lands in Inspected, and ClearInspect drops it.
    /// </summary>
    public void Inspect(string memberId);

    /// <summary>The finished inspection.</summary>
    public InspectView Inspected { get; }

    public void ClearInspect();

    /// <summary>
    /// A declined or lapsed invite raises nothing here, so poll Invite as well.
    /// </summary>
    public event Action? Changed;
}
