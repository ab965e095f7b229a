using Calrivan.Protocol;

namespace Calrivan.Client.Net;

/// <summary>One 0x4F ItemLooted event for the loot-toast overlay: the full server slot snapshot + who looted. Carried by
/// <see cref="NetClient.LootedItems"/> (own AI-loot auto-bag grants lose their source handle, so it is the one event shape either
/// payload can build).</summary>
public readonly record struct LootToastModel(ItemSlotEntry Item, uint Source, int Rarity, bool InBag);
