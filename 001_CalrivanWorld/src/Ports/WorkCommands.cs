using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Client intent: start crafting Recipe from the host's inventory (inputs and the
/// required tool consumed atomically; a required reel verified but not consumed). Count is
/// the order size ringed on the slate — 1..BatchMaxCount clamps (1 = the unchanged single
/// session, 0 reads as 1). Batch session state is cold on the host (§7); the wire carries
/// only the count.</summary>
public sealed record CraftStartCommand(uint Recipe, int Count = 1) : Command
{
    /// <summary>The property id bound to the craft; 0 = none.</summary>
    public uint Property { get; init; }
}

/// <summary>Client intent: a requested action on the current step — flash / cut / heat /
/// cool / advance, as an authority verb id: the canonical byte set CraftAction.Parse names
/// and every reducer interprets identically (fixed ← v0 verbs, typed ← authority.json).</summary>
/// <param name="Action">The verb id (CraftAction.Flash … CraftAction.Advance).</param>
public sealed record CraftActCommand(CraftAction Action) : Command
{
    /// <summary>The wall time [2] re-simulates to; -1 = wall now.</summary>
    public long ViewMs { get; init; } = -1;
}

/// <summary>[2]'s local batch-step seam (DomainDesign §7): the host's seeded batch-condition
/// roll, run at the world time [2] re-simulates to — the typed Client reducer re-runs the
/// NEXT craft's opening condition here, never on the wire. Never sent off-host; never
/// replayed: the fixed reducer no-ops it (its roll runs host-side in the batch coordinator).</summary>
public sealed record CraftBatchStepCommand : Command;

/// <summary>Client intent: walk off the kiln — drop the wet blank, consume nothing. Rides the
/// one command column; the host reaps the ProcessBlank row, the craft-start modifiers, and
/// resets the WorkState record to its resting zeros. A walk-off zeroes any REMAINING batch
/// the same way — one decision, the whole order.</summary>
public sealed record CraftAbandonCommand : Command;
