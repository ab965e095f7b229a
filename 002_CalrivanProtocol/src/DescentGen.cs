using System.Text.Json;
using Obririx.Sim;
using Calrivan.World;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;
/// <summary>
/// A level marker: its kind, and the piece and cell it stands on, like the slot records below.
/// </summary>
public readonly record struct LevelMark(LevelMarkKind Kind, int Piece, int X, int Y);

/// <summary>A slot pinned in a made arena: the piece and cell it stands
/// on, its name and its kind.</summary>
internal readonly record struct ArenaSlotAt(int Piece, string Name, EncounterSlotKind Kind, int X, int Y);

/// <summary>An objective cell: the piece and cell a level's aim stands on,
/// and its name.</summary>
public record struct ObjectiveSlot(int Piece, string Name, int X, int Y);
