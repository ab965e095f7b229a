using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Move a kiln's brand carry slot without a player ability.</summary>
public sealed record CarryBrandCommand(uint Village, int Kiln) : Command;
/// <summary>
/// Command-only village state import, shaped like TestQuestCommand with Op and Index.
/// </summary>
public sealed record TestVillageCommand(TestVillageOp Op, int Index) : Command;
