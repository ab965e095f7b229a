/*
 * Connects the bank model to the client's window shell. On attach it picks a bank source and adds
 * a ticker node that calls Tick. Tick polls that source and opens or closes a BankWindow to match
 * the model's open state. UseSource replaces Model and Window together. Each window's Closing
 * handler writes back into both and closes the source when the player dismisses a bank that is
 * still open.
 */
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Bank.Model;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Vendor;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World;

namespace Calrivan.Client.Ui.Bank;

public sealed class BankPart : ILaunchPart
{
    public string Id => "ui.bank";
    public int Order => 945;
    public BankModel? Model { get; private set; }
    public BankWindow? Window { get; private set; }

    private WindowController? _windows;
    private Calrivan.Client.Localization.Contracts.ILocalizer? _text;
    private IActiveInput? _input;
    private Node? _ticker;
    public void Attach(ClientContext context)
    {
        // The cast accepts only the concrete WindowController; any other implementation counts as
        // missing.
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        // Without both services the part does nothing: no ticker is created and the part is not
        // provided to the context.
        if (_windows is null || _text is null)
        {
            return;
        }

        _input = context.Service<IActiveInput>();
        // Tick runs through this node, so ticking stops once Detach frees it.
        _ticker = new VendorTicker(Tick) { Name = "BankTicker" };
        context.ScreenRoot.AddChild(_ticker);

        // Only a played session gets a live source here; otherwise Model stays null, and Tick
        // returns early, until UseSource is called.
        if (context.Played)
        {
            var host = context.Service<NetSimHost>();
            if (host is not null)
            {
                // The client is fetched through a delegate on each use, so the source follows
                // whichever client the host holds at the time.
                UseSource(new NetBankSource(() => host.Client));
            }
        }

        context.Provide(this);
    }

    public void Detach()
    {
        Window?.Frame?.Close();
        Window = null;
        if (_ticker is not null && GodotObject.IsInstanceValid(_ticker))
        {
            _ticker.QueueFree();
        }

        _ticker = null;
        Model = null;
        _windows = null;
    }

    public void UseSource(IBankSource source, BankCatalog? catalog = null)
    {
        // The old window is bound to the old model, so it is closed before the model is replaced;
        // Tick opens a new one once the new model reports open.
        Window?.Frame?.Close();
        Window = null;
        Model = new BankModel(source, catalog ?? BankCatalog.Shipped);
    }

    /// <summary>One poll of the bank source this frame, then opens or closes the window to follow
    /// the model's open state.</summary>
    public void Tick()
    {
        var model = Model;
        if (model is null || _windows is null || _text is null)
        {
            return;
        }

        // Polling first lets IsOpen reflect this frame's source state before the window is
        // compared with it.
        model.Source.Poll();
        var open = Window?.Frame is { IsOpen: true };
        if (model.IsOpen && !open)
        {
            Open(model);
        }
        else if (!model.IsOpen && open)
        {
            Window!.Frame!.Close();
        }
    }

    private void Open(BankModel model)
    {
        var window = new BankWindow(model, _text!, _input!, ItemIconAtlas.Shipped);
        Window = window;
        _windows!.SpawnContent(window).Closing += () =>
        {
            // A newer window may already be assigned, so only this window clears Window.
            if (ReferenceEquals(Window, window))
            {
                Window = null;
            }

            // A bank still open here means the player dismissed the window; closing the source
            // keeps the next Tick from seeing an open model without a window and reopening it.
            if (model.IsOpen)
            {
                model.Source.Close();
            }
        };
    }
}
