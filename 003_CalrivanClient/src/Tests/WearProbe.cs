using System.Linq;
using Godot;

using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Trade;
using Calrivan.Client.Ui.Trade.Model;
using Calrivan.Client.Ui.Vendor;
using Calrivan.Client.Ui.Vendor.Model;

namespace Calrivan.Client.Tests;

/// <summary>
///     A scene driver, not a product seam. It opens and closes windows on the running
///     <see cref="ClientShell" />'s real parts so a visual test can capture every state. It lives in the
///     test tree, so a capture can never ship a window that opens itself.
/// </summary>
public partial class WearProbe
 : Node
{
    private ClientShell? _shell;

    /// <summary>
    /// Every other member dereferences _shell unchecked, so this must run first. The shell is kept
    /// even when a part is missing; true means the bag, shop and trade parts are all registered.
    /// </summary>
    public bool Attach(Node shell)
    {
        var client = shell as ClientShell;
        if (client is null)
        {
            return false;
        }

        _shell = client;
        return client.Context.Service<InventoryPart>() is not null
            && client.Context.Service<VendorPart>() is not null
            && client.Context.Service<TradePart>() is not null;
    }

    /// <summary>
    ///     Opens the shop. With window false the source is closed again, leaving the bench without a
    ///     shop window.
    /// </summary>
    public void Smith(bool window)
    {
        var vendor = _shell!.Context.Service<VendorPart>();
        var source = new FakeVendorSource(
            VendorCatalog.Shipped, "tardale:millbridge_smith", 640L);

        vendor.UseSource(source, VendorCatalog.Shipped);

        // Closing after UseSource gives the shop state with no window; closing first would leave
        // nothing to close.
        if (!window)
        {
            source.Close();
        }
    }

    /// <summary>Opens the bag over a fake source, unless it is already visible.</summary>
    public void Bag()
    {
        var inventory = _shell!.Context.Service<InventoryPart>();
        inventory.UseSource(new FakeInventorySource(), null);

        // Toggle flips visibility, so it only runs when the bag is not already showing; calling
        // Bag twice keeps it open.
        if (inventory.Window is not { } window || !window.IsVisibleInTree())
        {
            inventory.Toggle();
        }
    }

    /// <summary>Gives keyboard focus to an equip slot of the open bag.</summary>
    public void FocusEquip(int equip) =>
        _shell!.Context.Service<InventoryPart>()?.Window?.Host
            .Find(new SlotRef("equip", equip))?.GrabFocus();

    /// <summary>The doll's silhouette states, for asserting that a readout actually changed.</summary>
    public string Doll() => _shell!.Context.Service<InventoryPart>()?.Window?.Doll?.StateText() ?? "";

    public void DollHand(bool bow, bool twoHanded)
    {
        if (_shell!.Context.Service<InventoryPart>()?.Window?.Doll is { } doll)
        {
            // Hand is a delegate, so the doll reads these fixed values each time it asks rather
            // than the live equipment.
            doll.Hand = () => new DollHand(bow, twoHanded, false);
        }
    }

    public void CloseBag()
    {
        var inventory = _shell!.Context.Service<InventoryPart>();

        // Same guard as Bag, so closing an already closed bag never opens it.
        if (inventory.Window is { } window && window.IsVisibleInTree())
        {
            inventory.Toggle();
        }
    }

    /// <summary>Opens a trade with the nearest partner, putting two of the bag's goods up so both
    /// panels are populated and the readout exercised.</summary>
    public void Trade()
    {
        var trade = _shell!.Context.Service<TradePart>();
        var source = new FakeTradeSource(1240L);

        trade.UseSource(source);
        // A partner must be requested before anything can be offered. Take(2) offers fewer goods
        // if the bag holds fewer than two.
        source.RequestNearest();

        source.Offer(35, [.. source.Bag.Take(2)]);
    }

    /// <summary>The worn line alone, so the smoke asserts the readout without sweeping the workbench.</summary>
    public string Worn() => _shell!.Context.Service<VendorPart>()?.Worn?.StateText() ?? "none";

    /// <summary>
    /// These fallbacks let a smoke test read "closed" instead of failing when the part or window is
    /// absent.
    /// </summary>
    public string TradeState() => _shell!.Context.Service<TradePart>()?.Window?.StateText() ?? "closed";

    public string Inventory() => _shell!.Context.Service<InventoryPart>()?.Window?.StateText() ?? "closed";
}
