using System.Collections.Generic;

namespace Obririx.Sim.Kernel;

/// <summary>
/// A headless simulation scenario: an ordered stream of commands per tick over a
/// fresh world, for golden replay tests and pre-UI balance smoke runs (docs/design/
/// 08-host-sim-and-testing.md §5.5 — the trick that unblocks testing before chunk 7
/// grows lobbies, turns, economy and AI).
///
/// A scenario is pure: CommandsAt must be deterministic given (tick, params, defs) —
/// no player decisions, no wall clock, no hidden state. It ships as wire traffic like
/// any other content, so the demotion invariant (§5.4) applies: the core never names a
/// concrete scenario.
///
/// CommandsAt returns the commands for ONE tick, accepted in frame order; the tick is
/// passed explicitly so an implementation needs no clock of its own. Return an empty
/// list for a tick with no input — e.g. after load, where the tick doesn't match
/// (docs/design/HOST_SESSION_CONTRACT.md §3.8.5: a fresh scenario restarts at its own
/// tick 0 by design).
/// </summary>
public interface ISimScenario
{
    /// <summary>Pack this scenario needs (e.g. declarative:hrbs-core). Empty = scripted (F5).</summary>
    string PackId { get; }

    /// <summary>
    /// This is called with an explicit tick. It must return the same list for the same (tick, p,
    /// defs) on every call. List order is the frame order in which commands are accepted. Ticks
    /// with no input get an empty list, including ticks after a load, since a fresh scenario
    /// restarts at its own tick 0.
    /// </summary>
    IReadOnlyList<Command> CommandsAt(long tick, ScenarioParams p, DefDb defs);
}
