namespace Calrivan.Client.Instance;

public sealed partial class ChestPart
{
    /// <summary>The chest in reach, remembered for the label and the press.</summary>
    private bool FindChest()
    {
        _near = ChestInReach();
        Chest = _near?.Chest ?? 0;
        return _near is not null;
    }

    /// <summary>The loot pile in reach, remembered for the label and the press.</summary>
    private bool FindPile()
    {
        _pile = PileInReach();
        Pile = _pile?.Pile ?? 0;
        return _pile is not null;
    }
}
