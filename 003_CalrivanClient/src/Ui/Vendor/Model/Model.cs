using System;

namespace Calrivan.Client.Ui.Vendor.Model;

/// <summary>One sellable slot in the local bag, priced by the vendor.</summary>
public sealed record BagOffer(int Slot, uint Def, int Count, long ItemId, long Price)
{
    /// <summary>A negative price marks an item the vendor will not buy.</summary>
    public bool Sellable => Price >= 0;
}

/// <summary>One repairable piece: a bag slot (<paramref name="Worn"/> false) or a
/// wear slot (true).</summary>
public sealed record RepairLine(
    int Index, bool Worn, int Slot, uint Def, long ItemId, int Durability, int Max, long Cost)
{
    /// <summary>No durability left.</summary>
    public bool Broken => Durability == 0;
}
