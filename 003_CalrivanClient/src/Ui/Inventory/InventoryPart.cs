/*
 * Builds the inventory window and loot toasts for a client screen and wires them to hotkeys and
 * the pause menu. Attach resolves the window, text and hotkey services and gives up if any is
 * missing. It then picks an inventory source: a registered one, else a network-backed one when a
 * played session has a net host, else a fake. The window is built ahead through the prebuild queue
 * and held, so later toggles reuse it. The held window is dropped when the locale changes, the
 * source is swapped or the part detaches. Toggle either closes the open window or spawns the held
 * or a new one, hooking each frame's Closing only once.
 */
using System;
using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Character;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Party;
using Calrivan.Client.Ui.QuickUse;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>Registers <c>ui.inventory</c> with the launch part catalog when the module loads.</summary>
internal static class InventoryLaunchParts
{
    /// <summary>
    /// Runs when the assembly loads, so the part is in the catalog before any launch code asks for
    /// it.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("ui.inventory", new Func<ILaunchPart>(() => new InventoryPart()));
    }
}

/// <summary><c>ui.inventory</c>: owns the window and exposes the one place the item panels on this host poll.</summary>
public sealed class InventoryPart : ILaunchPart
{
    public string Id => "ui.inventory";

    public int Order => 940;

    public InventoryViewModel? Model { get; private set; }

    public LootToasts? Toasts { get; private set; }

    public InventoryWindow? Window { get; private set; }

    private WindowController? _windows;
    private ILocalizer? _text;
    private IEscapeHierarchy? _escape;
    private WindowHotkeys? _keys;
    private IActiveInput? _input;
    private ClientContext _context = null!;
    private ICharacterSource _sheet = new FakeCharacterSource();
    private CanvasLayer? _canvas;
    private Node? _anchor;
    /// <summary>
    /// The prebuilt window reused across toggles while it stays valid and still belongs to the
    /// "inventory" window.
    /// </summary>
    private InventoryWindow? _kept;
    /// <summary>
    /// Frame holding the kept window; DropKept hands it back to the controller.
    /// </summary>
    private WindowFrame? _keptFrame;
    /// <summary>
    /// Frame that already has a Closing handler, so reopening the same frame does not stack
    /// handlers.
    /// </summary>
    private WindowFrame? _hooked;

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        // With any of these missing the part stays inert: Model stays null, so Toggle and
        // BuildAhead return early.
        if (_windows is null || _text is null || _keys is null)
        {
            return;
        }

        _escape = context.Service<IEscapeHierarchy>();
        _input = context.Service<IActiveInput>();
        _context = context;
        _anchor = context.ScreenRoot;

        // A net host is looked up only in a played session; otherwise the fake sources are used.
        NetSimHost? host = context.Played ? context.Service<NetSimHost>() : null;
        IInventorySource source = context.Service<IInventorySource>()
            ?? (host is null ? new FakeInventorySource() : new NetInventorySource(host));
        // When a host exists the sheet is network-backed even if a registered inventory source was
        // found.
        _sheet = host is null
            ? FakeSheetFor(source)
            : new NetCharacterSource(host);
        Model = new InventoryViewModel(source);

        _canvas = new CanvasLayer { Name = "LootHud", Layer = 61 };
        Toasts = new LootToasts(
            _text,
            ItemCatalog.Shipped,
            delegate
            {
                // Each call takes at most one pending loot packet from the game client; null when
                // there is no host, no client or nothing pending.
                GameClient? game = host?.Client;
                return game is not null && game.TryTakeLoot(out LootGrantedPacket loot) ? loot : null;
            },
            delegate { (Model?.Source as IPolledSource)?.Poll(); })
        {
            // Gives the toasts the window rect to keep clear of, plus the dock area under the bag;
            // null while the window is closed or minimized.
            Avoid = delegate
            {
                if (Window is { Frame: WindowFrame { IsOpen: true, Minimized: false } frame } window)
                {
                    return (frame.GetGlobalRect(), ToastDock(window));
                }

                return null;
            },
        };
        _canvas.AddChild(Toasts);
        context.ScreenRoot.AddChild(_canvas);

        _keys.Bind("interfaceInventory", Toggle);
        _keys.Bind("interfaceCharacter", ToggleCharacter);
        // Registers this part in the context so other code can reach Model, Toasts and Window.
        context.Provide(this);
        context.Service<PauseMenu>()?.AddEntry("Inventory", _text.Get("ui.inventory.title"), delegate
        {
            context.Service<PauseMenu>()?.Close();
            Toggle();
        });
        // Deferred to a later frame so the shipped atlases and catalogs load outside Attach.
        Callable.From(static () => { Warm(); }).CallDeferred();
        PrebuildQueue.Enqueue(context.ScreenRoot, BuildAhead);
    }

    private static void Warm()
    {
        // The discards only force the lazy shipped instances; ItemTooltipInfo.Shipped also pulls
        // in ItemCatalog.Shipped.
        _ = ItemIconAtlas.Shipped;
        _ = ItemTooltipInfo.Shipped;
        DollView.Warm();
    }

    /// <summary>
    /// The open and kept windows are bound to the old model, so both are closed and dropped before
    /// the model is replaced.
    /// </summary>
    public void UseSource(IInventorySource source, ICharacterSource? sheet = null)
    {
        Window?.Frame?.Close();
        Window = null;
        DropKept();
        if (_anchor is not null)
        {
            PrebuildQueue.Enqueue(_anchor, BuildAhead);
        }

        Model = new InventoryViewModel(source);
        // Without a sheet, a fake one is made that reads the new source's equipment.
        _sheet = sheet ?? FakeSheetFor(source);
    }

    /// <summary>
    /// Example: bag at (10,20) sized 200x300 ends at y 320; if its parent ends at y 400 the dock is
    /// (10,320,200,80). A parent ending above the bag, or no Control parent, gives height 0.
    /// </summary>
    internal static Rect2 ToastDock(InventoryWindow window)
    {
        Rect2 pack = window.Bag.GetGlobalRect();
        Rect2 panel = window.Bag.GetParent() is Control parent ? parent.GetGlobalRect() : pack;
        return new Rect2(pack.Position.X, pack.End.Y, pack.Size.X, Math.Max(0f, panel.End.Y - pack.End.Y));
    }

    private static FakeCharacterSource FakeSheetFor(IInventorySource source)
    {
        return new FakeCharacterSource(() => source.Equipment.Values);
    }

    public void Detach()
    {
        _keys?.Unbind("interfaceInventory");
        _keys?.Unbind("interfaceCharacter");
        Window?.Frame?.Close();
        Window = null;
        DropKept();
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas))
        {
            _canvas.QueueFree();
        }

        _canvas = null;
        Toasts = null;
        _windows = null;
    }

    /// <summary>
    /// Null when there is no slot set or model, or when a quick-use part exists but is not live.
    /// </summary>
    private QuickSlotSet? QuickSlotsFor(ClientContext? context)
    {
        QuickSlotSet? slots = context?.Service<QuickSlotSet>();
        InventoryViewModel? model = Model;
        if (slots is null || model is null)
        {
            return null;
        }

        QuickUsePart? part = context!.Service<QuickUsePart>();
        if (part is not null && !part.Live)
        {
            return null;
        }

        // Set only if unset; it reads Model at call time, so it follows later model swaps.
        slots.ItemIdAt ??= slot => Model?.At(slot)?.Id;
        return slots;
    }

    public void Toggle()
    {
        if (_windows is null || Model is null || _text is null)
        {
            return;
        }

        if (Window?.Frame is { IsOpen: true } open)
        {
            open.Close();
            return;
        }

        // The kept window holds text built in the old locale, so it is thrown away.
        if (_keptLocale != _text.Locale)
        {
            DropKept();
        }

        // Kept returns the held window only if it is still valid and still the inventory window's
        // content; otherwise a new one is built and held.
        InventoryWindow window = Kept() ?? Hold(Build(Model, _text));
        Window = window;
        WindowFrame frame = _windows.SpawnContent(window);
        _keptFrame = frame;
        // Same frame as last time means its Closing handler is already attached.
        if (ReferenceEquals(_hooked, frame))
        {
            return;
        }

        _hooked = frame;
        // Clearing Window on close lets the next Toggle spawn again; the kept window stays for
        // reuse.
        frame.Closing += () => { Window = null; };
    }

    private InventoryWindow Build(InventoryViewModel model, ILocalizer text)
    {
        InventoryWindow window = new(model, text, _escape!, _windows!, _input!, _sheet)
        {
            QuickSlots = () => QuickSlotsFor(_context),
            DollLook = delegate
            {
                GameClient? game = _context?.Service<NetSimHost>()?.Client;
                return game is not null && game.Welcomed && game.TryAppearance(game.Self, out Appearance appearance)
                    ? appearance
                    : null;
            },
        };
        if (window.Doll is { } doll)
        {
            // Both doll callbacks read the model and the predicted actions live on each call.
            doll.WornId = index => model.At(InventoryViewModel.Equip(index))?.Id;
            doll.Hand = delegate
            {
                GameClient? game = _context?.Service<NetSimHost>()?.Client;
                return game is null || !game.Welcomed || !game.HasPrediction
                    ? null
                    : new DollHand(game.PredictedActions.Weapon == Calrivan.World.Ports.Weapon.Bow, game.PredictedActions.TwoHanded, game.PredictedActions.Staff);
            };
        }

        return window;
    }

    private void BuildAhead()
    {
        if (_windows is null || Model is null || _text is null || _kept is not null || Window is not null)
        {
            return;
        }

        // An existing inventory window means nothing needs prebuilding.
        if (_windows.Find("inventory") is not null)
        {
            return;
        }

        _keptFrame = _windows.Prepare(Hold(Build(Model, _text)));
    }

    private InventoryWindow Hold(InventoryWindow window)
    {
        _kept = window;
        // Records the locale the held window was built in, checked by Toggle.
        _keptLocale = _text?.Locale ?? "";
        return window;
    }

    private InventoryWindow? Kept()
    {
        InventoryWindow? window = _kept;
        return window is not null && GodotObject.IsInstanceValid(window) && _windows?.Find("inventory")?.Content == window ? window : null;
    }

    private void DropKept()
    {
        _windows?.Discard(_keptFrame);
        _kept = null;
        _keptFrame = null;
        // Clearing _hooked lets the next frame get its own Closing handler.
        _hooked = null;
    }

    private string _keptLocale = "";

    /// <summary>
    /// When the window is open this just closes it; otherwise it opens it and focuses the sheet's
    /// first row.
    /// </summary>
    public void ToggleCharacter()
    {
        if (Window?.Frame is { IsOpen: true })
        {
            Toggle();
            return;
        }

        Toggle();
        InventoryWindow? window = Window;
        if (window is null)
        {
            return;
        }

        // Deferred so focus is grabbed after the spawned window is in the tree.
        window.Sheet.FirstRow.CallDeferred(Control.MethodName.GrabFocus);
    }
}
