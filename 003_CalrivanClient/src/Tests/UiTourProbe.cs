using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.UiShell.Menus;

namespace Calrivan.Client.Tests;

/// <summary>
/// Test seam: opens the pause menu (and its settings subview) and pushes
/// sample loot toasts.
/// </summary>
public partial class UiTourProbe : Node
{
    private PauseMenu? _menu;
    private InventoryPart? _inventory;

    /// <summary>
    /// Returns true only when the shell is a ClientShell providing both services. The other members
    /// do nothing until then.
    /// </summary>
    public bool Attach(Node shell)
    {
        if (shell is not ClientShell s)
            return false;
        _menu = s.Context.Service<PauseMenu>();
        _inventory = s.Context.Service<InventoryPart>();
        return _menu is not null && _inventory is not null;
    }

    /// <summary>Opens the pause menu.</summary>
    public void OpenMenu() => _menu?.Open();

    /// <summary>Opens the pause menu straight onto its settings subview.</summary>
    public void OpenSettings() => _menu?.OpenSettings();

    public void CloseMenu() => _menu?.Close();

    public bool ShowLoot()
    {
        // Returns false without pushing when there is no inventory or it exposes no toasts.
        if (_inventory?.Toasts is not { } toasts)
            return false;
        // Pushed in this order. The samples vary in rarity, count and source key, and one differs
        // in the first flag.
        toasts.Push(new LootToast("item.tardale.cellar_cowl", 1,
            ItemRarity.Fine, "ui.loot.from_unknown", true, 0, false));
        toasts.Push(new LootToast("item.hearthbread", 3,
            ItemRarity.Common, "ui.loot.from_party", true, 0, false));
        toasts.Push(new LootToast("item.ember_resin", 2,
            ItemRarity.Common, "ui.loot.from_unknown", false, 0, false));
        return true;
    }
}
