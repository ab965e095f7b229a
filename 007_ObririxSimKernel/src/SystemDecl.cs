namespace Obririx.Sim.Kernel;

/// <summary>
/// A declared system (spec §2.4) as the module declared it; its
/// QualifiedId is "<c>{ModuleId}/{SystemId}</c>".
/// </summary>
public sealed record SystemDecl(
    string ModuleId,
    string SystemId,
    Phase Phase,
    System.Collections.Generic.IReadOnlyList<string> Reads,
    System.Collections.Generic.IReadOnlyList<string> Writes,
    System.Collections.Generic.IReadOnlyList<string> Before,
    System.Collections.Generic.IReadOnlyList<string> After,
    uint RngSalt,
    SystemRun Run)
{
    /// <summary>
    /// No escaping: "a/b" + "c" and "a" + "b/c" both give "a/b/c".
    /// </summary>
    public string QualifiedId => ModuleId + "/" + SystemId;
}
