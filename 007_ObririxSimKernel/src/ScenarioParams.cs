namespace Obririx.Sim.Kernel;

/// <summary>
/// The def parameters the CLI, the GUI scenario browser, and scenario code take.
/// </summary>
public sealed record ScenarioParams(int Agents);
