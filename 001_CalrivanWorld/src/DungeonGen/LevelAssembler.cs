using System.Collections.Generic;

namespace Calrivan.World.DungeonGen;

/// <summary>One placed arena in a level. X and Z in millimetres.</summary>
public readonly record struct LevelPiece(string Arena, ArenaRole Role, int XMm, int ZMm);

/// <summary>
/// A doorway join between two placed pieces: A's socket faces B, B's socket faces A.
/// </summary>
public readonly record struct LevelJoin(int A, string SocketA, int B, string SocketB);

/// <summary>The assembled level: its depth, the placed pieces, their joins and the arenas used.</summary>
public sealed record AssembledLevel(
    int Depth,
    IReadOnlyList<LevelPiece> Pieces,
    IReadOnlyList<LevelJoin> Joins,
    IReadOnlyList<string> Used);
