using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>
/// The run-end summary the instance shelf holds until its player leaves: how the run
/// ended, how far it got, what the run paid. Pure model over the protocol packet, same
/// shape as <see cref="RunHudView"/> below it.
/// </summary>
public sealed record RunEndView(
    RunOutcome Outcome,
    int Act,
    int Depth,
    int LastDepth,
    int EmbersEarned)
{
    /// <summary>
    /// The key the screen titles itself by, one per outcome
    /// (descent.end.cleared, descent.end.wiped, descent.end.left).
    /// </summary>
    public string TitleKey =>
        "descent.end." + Outcome.ToString().ToLowerInvariant();

    /// <summary>
    /// The screen's single speakable line, the same shape <see cref="RunHudView"/> keeps:
    /// the expedition suite reads the same words a player on glass reads, and asks the
    /// model, never the node. The outcome speaks as its own name (cleared, wiped, left).
    /// Invariant culture: a character name never reaches the format.
    /// </summary>
    public string StateText() =>
        string.Create(CultureInfo.InvariantCulture,
            $"end={Outcome.ToString().ToLowerInvariant()} act={Act} depth={Depth}/{LastDepth} earned={EmbersEarned}");

    /// <summary>
    /// The packet's fields, widened the same way <see cref="RunHudView.Of"/> widens the
    /// trail. The reason byte goes through <see cref="OutcomeOf"/>, the one seam that maps it.
    /// </summary>
    public static RunEndView Of(in RunEndPacket p) =>
        new(OutcomeOf(p.Reason), (int)p.Act, (int)p.Depth, (int)p.LastDepth, (int)p.Earned);

    /// <summary>
    /// The one seam where wire words become the screen's words: a cleared or wiped run
    /// keeps its own outcome, any other reason reads as left. Lives once, and the screen
    /// calls it rather than switching again.
    /// </summary>
    public static RunOutcome OutcomeOf(RunEndReason reason) =>
        reason switch
        {
            RunEndReason.Cleared => RunOutcome.Cleared,
            RunEndReason.Wiped => RunOutcome.Wiped,
            _ => RunOutcome.Left,
        };
}

/// <summary>
/// Which descent's run-end packet is already on the glass. The instance node stays open
/// for one client's whole session, so the last packet stays retrievable for every descent
/// after it; without this the next screen's fade back to Gathering turns into the
/// previous descent's shelf, resurrected from nothing. Pure, node-free: built with no
/// scene tree, it proves the gate over any client object, exactly the shelf's contract.
/// Lives in the model because the HUD sits on this tier; the shelf consumes it, never
/// the reverse.
/// </summary>
public sealed class RunEndWatch
{
    private object? _client;
    /// <summary>
    /// The packet count at the last summary shown for _client; zero before any.
    /// </summary>
    private int _seen;

    /// <summary>
    /// The summary worth showing now, or null if its packet was already shown or is not
    /// ours. <paramref name="ends"/> counts packets received; a different client object
    /// resets the count, so a disconnect between two sessions cannot palm one off as the
    /// other's. Nothing shows while the player is still in the instance, and consuming
    /// the packet is the caller's job.
    /// </summary>
    public RunEndView? Observe(object? client, int ends, RunEndPacket? last, bool inInstance)
    {
        // This compares object references. A null client is also a distinct client, so moving
        // between null and a session resets the count too.
        if (client != _client)
        {
            _client = client;
            // A new client's count starts from zero, so a fresh session that has received no
            // run-end packet shows nothing.
            _seen = 0;
        }

        // Any count other than the one last shown counts as new, lower as well as higher.
        // Returning early here leaves _seen unchanged, so a packet held back while the player is
        // in the instance, or not yet present, still shows on a later call with the same count.
        if (ends == _seen || inInstance || last is null)
        {
            return null;
        }

        // The count is recorded before building the view, so the next call with the same count
        // returns null: each count shows once.
        _seen = ends;
        return RunEndView.Of(last.Value);
    }
}

/// <summary>
/// Record equality compares Slots and Objective.Pings by the list's own Equals, not element by
/// element.
/// </summary>
public sealed record RunHudView(
    int Act,
    int Depth,
    int LastDepth,
    int Sparks,
    int SecondWinds,
    uint Embers,
    RunLife Life,
    int BleedOutSeconds,
    int OtherWisps,
    IReadOnlyList<string> Slots,
    ObjectiveHudView Objective)
{
    /// <summary>
    /// The run view widened to the HUD's fields: the slots go through the armory's view,
    /// the objective becomes its own HUD view, and <see cref="Held"/> reads the same
    /// nullable slots.
    /// </summary>
    public static RunHudView Of(in RunHudView v) =>
        new(
            v.Act,
            v.Depth,
            v.LastDepth,
            v.Sparks,
            v.SecondWinds,
            v.Embers,
            v.Life,
            v.BleedOutSeconds,
            v.OtherWisps,
            Armory.SlotsView(v.Slots),
            ObjectiveHudView.Of(v.Objective));

    /// <summary>
    /// Slots may hold null entries despite its element type; for ["a", null, "b"] this is 2.
    /// </summary>
    public int Held => Slots.Count(s => s is not null);
}

public sealed record ObjectiveHudView(
    ObjectiveKind Kind,
    int Progress,
    int Total,
    bool Done,
    bool UnderPar,
    int ParSecondsLeft,
    bool Creeping,
    int CreepWaves,
    bool Holding,
    bool Stalled,
    IReadOnlyList<ObjectivePoint> Pings)
{
    public static ObjectiveHudView Of(in ObjectiveHudView o) =>
        new(o.Kind, o.Progress, o.Total, o.Done, o.UnderPar, o.ParSecondsLeft, o.Creeping,
            o.CreepWaves, o.Holding, o.Stalled, o.Pings);
}
