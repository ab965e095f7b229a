/*
 * Test hooks that find the shell's VendorPart, point it at a FakeVendorSource, read back window,
 * purse and worn-gear state as text, and drive tabs, coin totals and selling. One of the Attach
 * methods must succeed before any other member is called, because the readers dereference _part
 * and _source without null checks. AttachPlayed sets only _part, so the members that use the
 * source need Attach or AttachSmith first.
 */
using System.Linq;
using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Vendor;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// Test seam: drives the vendor menu through a FakeVendorSource over the
/// shipped catalogue.
/// </summary>
public partial class VendorProbe : Node
{
    /// <summary>
    /// Price of the dev chest-mail offer added in Attach.
    /// </summary>
    public const int DevMailPrice = 1200;

    private VendorPart? _part;
    private FakeVendorSource? _source;

    /// <summary>Millbridge general store with one dev mail offer.</summary>
    public bool Attach(Node shell)
    {
        if (shell is not ClientShell s || s.Context.Service<VendorPart>() is not { } p)
            return false;
        _part = p;
        var defs = HgContent.Shipped;
        var general = HgContent.Vendors(defs)
            .Single(v => v.Id == "tardale:millbridge_general");
        var mail = ContentId.Hash("base:chest_mail");
        // Copies the general store definition with one extra chest-mail stock entry appended at
        // DevMailPrice, with a final argument of 1.
        var vendor = general with
        {
            Stock = general.Stock
                .Append(new VendorStock(mail, "base:chest_mail", DevMailPrice, 1))
                .ToArray(),
        };
        var catalog = new VendorCatalog([vendor], HgContent.Items(defs), null);
        // Starting with 1240 coins covers the 1200 DevMailPrice offer and leaves 40.
        _source = new FakeVendorSource(catalog, "tardale:millbridge_general",
                                       coins: 1240);
        _part.UseSource(_source, catalog);
        return true;
    }

    /// <summary>The Millbridge smith over the shipped catalogue.</summary>
    public bool AttachSmith(Node shell)
    {
        if (shell is not ClientShell s || s.Context.Service<VendorPart>() is not { } p)
            return false;
        _part = p;
        _source = new FakeVendorSource(VendorCatalog.Shipped, "tardale:millbridge_smith",
                                       coins: 30);
        _part.UseSource(_source, VendorCatalog.Shipped);
        return true;
    }

    /// <summary>
    /// Binds the part without calling UseSource, so the part keeps whatever source it already has,
    /// and _source stays as an earlier Attach left it, or null.
    /// </summary>
    public bool AttachPlayed(Node shell)
    {
        if (shell is not ClientShell s || s.Context.Service<VendorPart>() is not { } p)
            return false;
        _part = p;
        return true;
    }

    /// <summary>
    /// Reports "closed" when no vendor window is open.
    /// </summary>
    public string Title() => _part.Window?.Title ?? "closed";

    public string Worn() => _part.Worn?.StateText() ?? "none";

    public string Vendor() => _part.Window?.StateText() ?? "closed";

    public string Ink() => RowInk.Check(_part.Window);

    public string Purse() => _part.Purse?.StateText() ?? "none";

    public int Closes() => _source.Closes;

    public void SetCoins(int silver) => _source.SetCoins(silver);

    public void Tab(int tab)
    {
        if (_part.Window is not { } w)
            return;
        var order = w.Order;
        var now = System.Array.IndexOf(order, w.Current);
        var target = System.Array.IndexOf(order, (VendorWindow.Tab)tab);
        // The target is reached by a relative step. With Order [A, B, C], current B and target C,
        // StepTab receives +1. A tab missing from Order is ignored.
        if (target >= 0)
            w.StepTab(target - now);
    }

    public void SellFirst()
    {
        // Sells the full count of the first sellable bag entry and does nothing if no entry is
        // sellable.
        var offer = _source.Bag.FirstOrDefault(o => o.Sellable);
        if (offer is not null)
            _source.Sell(offer.Slot, offer.Count);
    }
}
