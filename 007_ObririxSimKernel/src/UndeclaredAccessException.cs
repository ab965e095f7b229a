namespace Obririx.Sim.Kernel;

/// <summary>
/// A read, write, or publish without a matching declaration. This is a fail-fast error — there is no
/// warn-and-drop path (NSDK-060).
/// </summary>
public sealed class UndeclaredAccessException(string message) : Exception(message);
