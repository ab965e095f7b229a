using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// Repair kits in the bag: a kit is a consumable whose definition declares a repair heal.
/// </summary>
public interface IRepairKitSource
{
    /// <summary>True for a bag slot whose definition declares a repair heal.</summary>
    public bool IsRepairKit(SlotRef slot);

    /// <summary>Sends one use for the stack in this slot.</summary>
    public MoveResult UseRepairKit(SlotRef slot);
}
