using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Answers "why did this readout change", one client log "cause explained" line per attempt.
/// A reason is the source readout's own id—"happiness" explains any Happiness readout and
/// keeps the string the player's data correlates on—so a readout with more than one section
/// is expected, with sub-model ids ("happiness.roof") used only when the player could not
/// tell the parts apart. A readout is born unexplained: explaining it is one
/// Register/Replace at start-up and its lines write again from there, because a readout that
/// cannot account for itself is a bug, not a missing feature.
/// </summary>
public interface ICauseRegistry
{
    /// <summary>The readout ids with a provider, in registration order.</summary>
    IReadOnlyList<string> ReadoutIds();

    /// <summary>Registers a provider for a readout; rejected while another owns the id.</summary>
    CauseRegistration Register(string readoutId, ICauseProvider provider);

    /// <summary>Registers, replacing an existing owner.</summary>
    CauseRegistration Replace(string readoutId, ICauseProvider provider);

    /// <summary>Unregisters only when <paramref name="provider"/> is the current owner.</summary>
    bool Unregister(string readoutId, ICauseProvider provider);

    /// <summary>The current owner of a readout, or null.</summary>
    ICauseProvider? Find(string readoutId);

    /// <summary>
    /// The readout's listable report, resolving every state edge: no provider is a missing
    /// one, an empty report is named and counted, a thrown provider keeps the exception's
    /// type name only (the message can carry the values the round is established never to
    /// print), and a synthetic value that changed while no provider was answerable wins over
    /// its own report—it is the change, and its report is not evidence of it.
    /// </summary>
    CauseReport Report(string readoutId);
}
