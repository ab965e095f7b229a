using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>What the pack may move to another character: carried items, never keys and never bound or handed-over ones.</summary>
public static class TradeRules
{
    /// <summary>Live, not a key, bound to no trade party, and neither bound nor handed over.</summary>
    public static bool Tradable(ItemStack item, ItemDef def)
        => !item.IsEmpty && def is not null && def.Kind != ItemKind.Key
           && item.TradeParty == 0
           && (item.Flags & (ItemStates.Bound | ItemStates.HandedOver)) == 0;
}
