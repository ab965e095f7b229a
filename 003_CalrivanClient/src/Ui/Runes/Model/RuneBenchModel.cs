namespace Calrivan.Client.Ui.Runes.Model;

/// <summary>One socket in the worked weapon, whether it holds a rune or waits.</summary>
public readonly record struct BenchSocket(int Socket, uint Rune, string NameKey, int Cost);

/// <summary>
/// One rune in the bag, with the one sentence it gets for why it is not valid.
/// </summary>
public readonly record struct BenchRune(int BagSlot, uint Rune, string NameKey, int Cost, bool Fits, string NeedsFamily);
