namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>
/// One occupied bag slot as the craft page sees it.
/// </summary>
public readonly record struct BagStack(int Slot, uint Def, int Count, long ItemId, bool Runed);
