namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// Per-frame render cost and memory, the client window size and the
/// displayed 3D render scale.
/// </summary>
public readonly record struct PerfRender(
    long DrawCalls,
    long Objects,
    long Primitives,
    long VideoMemoryBytes,
    long StaticMemoryBytes,
    long ManagedBytes,
    int WindowWidth,
    int WindowHeight,
    float Scale3D);
