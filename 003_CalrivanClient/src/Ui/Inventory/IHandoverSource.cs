using System.Collections.Generic;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>Handing an item to someone else: who can take it, and the give itself.</summary>
public interface IHandoverSource
{
    /// <summary>The candidates for the item in <paramref name="slot"/>, as id and display name.</summary>
    public IReadOnlyList<(string, string)> GiveTargets(SlotRef slot);

    /// <summary>
    /// toId is the id half of a pair returned by GiveTargets.
    /// </summary>
    public MoveResult Give(SlotRef slot, string toId);
}
