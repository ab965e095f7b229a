using Calrivan.Protocol;

namespace Calrivan.Client.Net;

/// <summary>C key sheet: own 8-stat vector. Currently equals the HP panel stats row; kept as a distinct
/// seam so add_points / class can grow without touching the death-HUD path.</summary>
public readonly record struct CharacterSheetModel(StatsPacket Stats);
