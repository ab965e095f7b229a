using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Objective statement data for the now-page objective band (hg-objectives.md).</summary>
public interface IObjectiveView
{
    ObjectiveKind Kind { get; }
    int Total { get; }                                             // TargetKills (hg-objectives.md)
    /// <summary>
    /// Progress counts toward Total, for example 3 of 8 kills.
    /// </summary>
    int Progress { get; }
    bool Done { get; }                                             // the judge latch set (G7-D)
    long DoneTick { get; }
    long StartTick { get; }                                        // OBJECTIVE_START_TICK — speed bonus input
    int ParTicks { get; }                                          // OBJECTIVE_PAR_TICKS (bound after first start)
    bool UnderPar { get; }                                         // !Done — the wrapper judges Done itself
    long CreepFromTick { get; }                                    // OBJECTIVE_CREEP_FROM (∞ until the first start)
    int CreepWaves { get; }                                        // CreepWaveCount at this instant
    ReadOnlySpan<ObjectivePoint> Pings { get; }                    // sim phase corridor (LootNoticeTtl is client)
    int LanternCount { get; }                                      // HG_WORLD_LANTERN_COUNT
    /// <summary>
    /// Lantern(k) and LanternAt(k) take k from 0 up to one below LanternCount. At 2000·k, lantern 0
    /// sits at 0 and lantern 3 at 6000.
    /// </summary>
    ObjectivePoint Lantern(int k);                                 // authored widen-by-2000·k
    LanternState LanternAt(int k);
    (EntityId Player, long Id) LanternChannel(int k);              // (0,0) when free
    ObjectivePoint HoldPoint { get; }                              // objective morphology confines the former author-wasm axis
    int HoldRadiusMm { get; }
    bool Holding { get; }                                          // liveness (4E7/G8)
    bool Stalled { get; }                                          // ObjectivesStalled
    ReadOnlySpan<ObjectiveSpawn> Wanted { get; }                   // the objective-named rolled beasts the wrapper must have.
}

public enum InputRole : byte
{
    Base = 0,
    Part = 1,
    Property = 2
}
