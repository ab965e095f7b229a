using System;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Trade.Model;
using Calrivan.Client.Ui.Vendor;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Trade;

internal static class TradeLaunchParts
{
    /// <summary>
    /// Runs once when the assembly loads, so the catalog knows the "ui.trade" part before any
    /// launch step asks for it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register(
        "ui.trade", new Func<ILaunchPart>[] { static () => new TradePart() });
}

/// <summary>The item-trading slice: its own CanvasLayer under the shell root, the
/// ask/answer toast, the trade window, and the <see cref="TradeModel"/> behind
/// both.</summary>
public sealed class TradePart : ILaunchPart
{
    public string Id => "ui.trade";
    public int Order => 945;

    private WindowController? _windows;
    private ILocalizer? _text;
    private IActiveInput? _input;
    private ISettingsStore? _settings;
    private CanvasLayer? _canvas;

    /// <summary>The session view. Null offline.</summary>
    public TradeModel? Model { get; private set; }

    public TradeWindow? Window { get; private set; }

    /// <summary>The ask/answer prompt.</summary>
    public TradeToast? Toast { get; private set; }

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();

        // Without a window controller or localizer nothing is built or provided. Model and the
        // canvas stay null, so Open, UseSource, RequestWith and Tick all return early.
        if (_windows is null || _text is null)
        {
            return;
        }

        _input = context.Service<IActiveInput>();
        _settings = context.Settings;

        _canvas = new CanvasLayer { Name = "TradeHud", Layer = 50 };
        _canvas.AddChild(new VendorTicker(Tick) { Name = "TradeTicker" });
        context.ScreenRoot.AddChild(_canvas);

        // Only a played session with a network host gets a source. Offline, Model stays null and
        // the part shows nothing.
        if (context.Played && context.Service<NetSimHost>() is { } host)
        {
            UseSource(new NetTradeSource(() => host.Client, _text.Get("ui.party.no_name")));
        }

        // A pause-menu row opens the window like any other.
        context.Service<PauseMenu>()?.AddEntry("Trade", _text.Get("ui.trade.title"),
            () => { context.Service<PauseMenu>()?.Close(); Open(); }, null);

        context.Provide(this);
    }

    public void Detach()
    {
        Window?.Frame?.Close();
        Window = null;

        if (_canvas is { } gone && GodotObject.IsInstanceValid(gone))
        {
            gone.QueueFree();
        }

        _canvas = null;
        Toast = null;
        Model = null;
        _windows = null;
    }

    /// <summary>Point the window at another source. Closes a window still open on
    /// the old one and rebuilds the toast.</summary>
    public void UseSource(ITradeSource source)
    {
        if (_canvas is null || _text is null)
        {
            return;
        }

        Window?.Frame?.Close();
        Window = null;

        if (Toast is { } gone)
        {
            // RemoveChild takes the old toast out of the tree now, so its _ExitTree drops its
            // bindings to the old source. QueueFree alone would wait until the end of the frame.
            _canvas.RemoveChild(gone);
            gone.QueueFree();
        }

        Model = new TradeModel(source);
        // Seeding with the new model's stage keeps the next Tick from opening the window for a
        // stage the source already had.
        _lastStage = Model.Stage;
        Toast = new TradeToast(Model, _text, _settings);
        _canvas.AddChild(Toast);
    }

    /// <summary>Open the trade window — from a pause row, or when a trade is asked
    /// or opened (<see cref="Tick"/>).</summary>
    public void Open()
    {
        if (Model is not { } model || _windows is null || _text is null)
        {
            return;
        }

        // Only one trade window at a time; a second Open while one shows does nothing.
        if (Window?.Frame is { IsOpen: true })
        {
            return;
        }

        TradeWindow window = new(model, _text, _input, null, ItemIconAtlas.Shipped, null);
        Window = window;

        // Escape and dismiss cancel: closing the window must never leave the
        // partner mid-trade with a side nobody can see. Only the window's own
        // frame is watched.
        _windows.SpawnContent(window).Closing += () =>
        {
            // A newer window may already have replaced this one. Closing the old frame must not
            // clear the newer reference.
            if (ReferenceEquals(Window, window))
            {
                Window = null;
            }

            // Only a trade still being asked or open is cancelled. Closing after it ended sends
            // nothing.
            if (model.Stage is TradeStage.Asking or TradeStage.Open)
            {
                model.Source.Cancel();
            }
        };
    }

    /// <summary>Open the window and request a trade with the given entity.</summary>
    public void RequestWith(uint entity)
    {
        if (Model is null)
        {
            return;
        }

        Open();
        Model.Source.Request(entity);
    }

    /// <summary>One frame: poll the source and open the window when the trade
    /// newly reaches the asking or open stage.</summary>
    public void Tick()
    {
        if (Model is not { } model)
        {
            return;
        }

        model.Source.Poll();
        TradeStage now = model.Stage;

        // New state, not a repaint: a window the player closed stays closed unless
        // the state moved on.
        if (now != _lastStage && now is TradeStage.Asking or TradeStage.Open)
        {
            Open();
        }

        // This is recorded even when nothing opens, so leaving a stage and later returning to it
        // opens the window again.
        _lastStage = now;
    }

    private TradeStage _lastStage;
}
