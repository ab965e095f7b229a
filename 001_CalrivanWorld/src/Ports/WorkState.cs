using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The cold work-session record — the running work lives here, so the fixed-point
/// host reducer and the typed Client reducer both commit a swing by overwriting this one
/// record (design §2: running work → WorkState). The handcraft pair and the step-crafted
/// cold mint share the record; Stage 4's batch later hangs here as cold fields in the
/// append-only order (Recipe, Kind, Step, Progress, Finish, …, then BatchLeft/BatchDueTick),
/// never serialized — the catalogue re-derives elapsed work on rebind (EntityCatalogue/§7).
/// Value equality across every field IS the after-commit re-simulation convergence check
/// (LayerCommitTests). Plain record (no JSON — rebind re-derives).</summary>
/// <param name="Recipe">The pinned recipe id; 0 = nothing worked (the resting record).</param>
/// <param name="Kind">The craft's surface vocabulary class (toast clean flash, forge hang).</param>
/// <param name="Step">Steps done — 1..N after a commit.</param>
/// <param name="Progress">The integer progress meter, reaching Finish.</param>
/// <param name="Finish">The pinned finish number (= the last step's demand; the reveal).</param>
/// <param name="Temper">The integer temper units earned (the quality expressed — GD4).</param>
/// <param name="Patience">Heat-left: -1 green, falling on burner wait, 0 burned through.</param>
/// <param name="Condition">The demanded vocabulary answer this step — drawn AT the step start,
/// rotating (never random per-session contents; rule 8). Host-only effects map it to a word.</param>
/// <param name="NextCondition">The condition a Cool or Advance advance will install — drawn at
/// the grade so the queued tell shows on the dial during the wait (§12).</param>
/// <param name="Fold">The per-step pair flip bit — parity of the grade-step number^seed.</param>
/// <param name="Steady">The last grade's owning-hand bit (host owning-wrist reading); folds
/// into the Temper earn bit and the forge meter colour on beats.</param>
/// <param name="MeterStartMs">The wall time [2]'s loop re-draws next; -1 = nothing started.</param>
/// <param name="BatchLeft">The crafts still owing this order beyond the current one — 0 on a
/// single craft and on every batch's LAST craft (DomainDesign §12: 0 = SINGLE SESSION, no
/// banner). Cold, never serialized (§7): a rebind re-derives the whole batch from the
/// command log, which redraws exactly this record.</param>
/// <param name="BatchDueTick">The next batch roll's due tick; 0 = none in flight. Cold, as
/// BatchLeft.</param>
public readonly record struct WorkState(
    uint Recipe,
    CraftKind Kind,
    int Step,
    int Progress,
    int Finish,
    int Temper,
    int Patience,
    CraftCondition Condition,
    CraftCondition NextCondition,
    bool Fold,
    bool Steady,
    long MeterStartMs,
    int BatchLeft,
    long BatchDueTick)
{
    /// <summary>The Calrivan.Items id of the template PROPERTY whose name the forge props kind shows
    /// while this session runs (rule 8's stage-3 minimum — the wire carries the id; any client
    /// renders its name locally). 0 = nothing bound; every other kind reveals through its
    /// vocabulary.</summary>
    public uint PropertyItem { get; init; }

    /// <summary>True while a session sits started; false for the resting record.</summary>
    public bool Running => Recipe != 0;
}
