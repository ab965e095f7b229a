namespace Calrivan.World.Ports;

/// <summary>
/// A boss fight's arena as a room declares it: the role of its anchors and the topology
/// point kind they sit on.
/// </summary>
public sealed record BossArena(string Role, DungeonPointKind Kind);

/// <summary>
/// A boss's enrage rule: the phase it starts at, how many ticks between repeats, and what
/// it breaks.
/// </summary>
public sealed record BossEnrage(int Phase, int EveryTicks, string Breaks);

/// <summary>
/// A boss mark: the role it applies to, how targets are picked, how many, and whether it
/// follows them.
/// </summary>
public sealed record BossMark(string Role, BossMarkPick Pick, int Count, bool Follow);
