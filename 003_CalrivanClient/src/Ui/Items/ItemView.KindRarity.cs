/*
 * Two item enums: rarity with two values, kind with four.
 */
namespace Calrivan.Client.Ui.Items;

public enum ItemRarity { Common, Fine }

public enum ItemKind { Material, Gear, Consumable, Key }
