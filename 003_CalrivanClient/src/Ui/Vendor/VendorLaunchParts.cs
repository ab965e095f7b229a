/*
 * Mounts the vendor as a launch part. Attach builds a canvas layer with the purse and worn-gear
 * readouts and a ticker node. In played sessions it also wires a networked source. On each frame,
 * Tick polls the model's source and opens or closes the vendor window so it matches the model's
 * IsOpen. Both readouts call back into this part for their data, which comes from the fake source
 * or from the game client's own gear. UseSource replaces the model and closes any open window.
 * Detach tears down the layer and clears every reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Vendor;

/// <summary>Registers the vendor launch part with the shell's catalog.</summary>
internal static class VendorLaunchParts
{
    /// <summary>
    /// The runtime calls this when the module initializes, so the part is registered under
    /// "ui.vendor" before the shell reads its catalog.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("ui.vendor", () => new VendorPart());
    }
}

/// <summary>The vendor, mounted as a launch part: a canvas layer holding the purse and worn-gear readouts and a ticker
/// that polls the source every frame, opening or closing the vendor window as the model says. Played sessions read the
/// networked source; <see cref="UseSource"/> swaps in any other.</summary>
public sealed class VendorPart : ILaunchPart
{
    private WindowController _windows;
    private ILocalizer _text;
    private IActiveInput _input;
    private CanvasLayer _canvas;
    private NetSimHost _host;
    /// <summary>
    /// This list is reused by WornPieces on each call to avoid allocating. Callers see the same
    /// list instance each time.
    /// </summary>
    private readonly List<(int, int, int)> _pieces = new();

    public string Id => "ui.vendor";
    public int Order => 944;
    public VendorWindow Window { get; private set; }
    public VendorModel Model { get; private set; }
    public PurseHud Purse { get; private set; }
    public WornHud Worn { get; private set; }

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        // Without a window controller or localizer the part stays inert. No canvas is built and
        // Model stays null, so Tick returns at once.
        if (_windows == null || _text == null) return;
        _input = context.Service<IActiveInput>();
        _host = context.Played ? context.Service<NetSimHost>() : null;

        _canvas = new CanvasLayer { Name = "VendorHud", Layer = 50 };
        var ticker = new VendorTicker(Tick) { Name = "VendorTicker" };
        _canvas.AddChild(ticker);
        Purse = new PurseHud(PurseCoins);
        _canvas.AddChild(Purse);
        Worn = new WornHud(WornPieces, _text);
        _canvas.AddChild(Worn);
        context.ScreenRoot.AddChild(_canvas);

        // A local copy is captured so the source reads the host's current client and clock each
        // time it asks.
        NetSimHost host = _host;
        if (host != null) UseSource(new NetVendorSource(() => host.Client, () => host.NowMs));
        context.Provide(this);
    }

    public void Detach()
    {
        Window?.Frame?.Close();
        Window = null;
        if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Purse = null;
        Worn = null;
        Model = null;
        _windows = null;
    }

    /// <summary>Swaps the source the vendor reads, closing any open window first.</summary>
    public void UseSource(IVendorSource source, VendorCatalog catalog = null)
    {
        Window?.Frame?.Close();
        Window = null;
        Model = new VendorModel(source, catalog ?? VendorCatalog.Shipped);
    }

    /// <summary>
    /// For the networked source, this returns null until the client has been welcomed, so the purse
    /// shows nothing rather than a premature value.
    /// </summary>
    private long? PurseCoins()
    {
        if (Model?.Source is NetVendorSource)
        {
            GameClient c = _host?.Client;
            return c != null && c.Welcomed ? Model.Source.Coins : null;
        }
        return Model?.Source.Coins;
    }

    /// <summary>
    /// Each entry is (slot, remaining durability, max durability). A fake source is checked for
    /// slots 0 to 8, and a negative durability means the slot is empty.
    /// </summary>
    private IReadOnlyList<(int, int, int)> WornPieces()
    {
        _pieces.Clear();
        VendorCatalog catalog = Model?.Catalog ?? VendorCatalog.Shipped;
        if (Model?.Source is FakeVendorSource fake)
        {
            for (int slot = 0; slot < 9; slot++)
            {
                int durability = fake.WornDurability(slot);
                if (durability >= 0) _pieces.Add((slot, durability, catalog.MaxDurability(fake.WornDef(slot))));
            }
            return _pieces;
        }
        // This returns null until a welcomed client exists. Slots with no def, no item id or no
        // positive max are skipped.
        GameClient client = _host?.Client;
        if (client == null || !client.Welcomed) return null;
        for (int slot = 0; slot < client.OwnGear.Length; slot++)
        {
            ItemSlotEntry entry = client.OwnGear[slot];
            int max = catalog.MaxDurability(entry.Def);
            // Remaining durability is max minus wear, clamped at zero. For example, max 100 and
            // wear 130 gives 0.
            if (entry.Def != 0 && entry.ItemId != 0 && max > 0) _pieces.Add((slot, Math.Max(0, max - entry.Wear), max));
        }
        return _pieces;
    }

    public void Tick()
    {
        VendorModel m = Model;
        if (m == null || _windows == null || _text == null) return;
        // The source is polled before its state is compared, so this frame's IsOpen drives the
        // window.
        m.Source.Poll();
        bool shown = Window?.Frame is { IsOpen: true };
        if (m.IsOpen && !shown) Open(m);
        else if (!m.IsOpen && shown) Window.Frame.Close();
    }

    /// <summary>
    /// The Closing handler clears Window only if it still refers to this window, so a newer window
    /// is not lost. If the model is still open, as when the player closes the window, the handler
    /// also tells the source to close.
    /// </summary>
    private void Open(VendorModel model)
    {
        var window = new VendorWindow(model, _text, _windows, _input, null, ItemIconAtlas.Shipped);
        Window = window;
        _windows.SpawnContent(window, null, true).Closing += () =>
        {
            if (Window == window) Window = null;
            if (model.IsOpen) model.Source.Close();
        };
    }
}

/// <summary>The ticker node: calls its tick every frame.</summary>
public partial class VendorTicker : Node
{
    private readonly Action _tick;

    public VendorTicker() : this(() => { }) { }

    public VendorTicker(Action tick)
    {
        _tick = tick;
    }

    /// <summary>
    /// This runs the supplied tick once per processed frame. The delta is ignored.
    /// </summary>
    public override void _Process(double delta) => _tick();
}
