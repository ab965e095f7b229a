namespace Calrivan.Client.Ui.Map;

/// <summary>A body drawn on the map: its position, an optional name, its party slot and the cave it is in.</summary>
/// <param name="Name">Empty for anonymous bodies.</param>
/// <param name="CaveKey">Empty outside a cave.</param>
public readonly record struct MapBody(int X, int Y, string Name = "", int Slot = 0, string CaveKey = "");
