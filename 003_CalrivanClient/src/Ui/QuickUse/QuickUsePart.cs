using System.Collections.Generic;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.QuickUse;

// Registers the part with the shell's launch catalog.
internal static class QuickUseLaunchParts
{
    /// <summary>
    /// Runs when the module loads, so the part is in the catalog before the shell reads it.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.quickuse", () => new QuickUsePart());
}

/// <summary>
/// The shell Part that puts quick-use on its feet. The radial opens on the radial hotkey, closes on release,
/// and a slot press either assigns the highlighted radial entry, assigns a focused or hovered bag item, or
/// quick-uses the slot. Degrades to nothing when a required service is missing.
///
/// Without a real quick-use source the bar and the radial stand down while a <see cref="NetSimHost"/> is in world.
/// </summary>
public sealed class QuickUsePart : ILaunchPart
{
    private readonly List<Hotkey> _hotkeys = new();
    private Calrivan.Client.Settings.Contracts.IHotkeyDispatcher? _dispatcher;
    private CanvasLayer? _canvas;
    private UiTheme? _theme;
    private CanvasLayer? _radialCanvas;
    private UiTheme? _radialTheme;
    private UiInputMode? _mode;
    private Calrivan.Client.Settings.Contracts.IActiveInput? _input;
    private Calrivan.Client.Shell.Contracts.ILockCounter? _gameInput;
    private bool _realSource;
    private Calrivan.Client.Net.NetSimHost? _host;

    /// <summary>
    /// Must match the key passed to LaunchPartCatalog.Register.
    /// </summary>
    public string Id => "ui.quickuse";
    public int Order => 942;

    /// <summary>The bar's source: the service's when one is provided, else a stand-in.</summary>
    public IQuickUseSource Source { get; private set; } = null!;

    /// <summary>
    /// True with a real item source, or while no host is in world.
    /// </summary>
    public bool Live => _realSource || _host?.State != NetSessionState.InWorld;

    /// <summary>The slot set the bar and the presses work on.</summary>
    public QuickSlotSet Slots { get; private set; } = null!;

    /// <summary>The ring-open wheel — exposed so the seam test holds it open without driving a hotkey.</summary>
    public RadialMenu Radial { get; private set; } = null!;

    public QuickSlotBar Bar { get; private set; } = null!;

    public void Attach(ClientContext context)
    {
        _dispatcher = context.Service<Calrivan.Client.Settings.Contracts.IHotkeyDispatcher>();
        ILocalizer? localizer = context.Service<ILocalizer>();
        _mode = context.Service<UiInputMode>();
        // No dispatcher, no strings, or no shell seam: degrade to nothing — never die for a HUD extra.
        if (_dispatcher is null || localizer is null || _mode is null) return;
        _input = context.Service<Calrivan.Client.Settings.Contracts.IActiveInput>();
        _gameInput = context.Locks.GameInput;
        _host = context.Service<NetSimHost>();
        // A provided source wins; a played session otherwise reads its own bag. Checked before the
        // fallback below, because after it Source is never null.
        NetSimHost? played = context.Played ? _host : null;
        IQuickUseSource? real = context.Service<IQuickUseSource>()
            ?? (played is null ? null : new NetQuickUseSource(() => played.Client));
        _realSource = real is not null;
        Source = real ?? new FakeQuickUseSource();
        Slots = new QuickSlotSet(Source);

        IKeyMappingRegistry keys = context.Keys;
        _canvas = new CanvasLayer { Name = "QuickUseHud", Layer = 50 };
        // Ignore lets clicks pass through the full-rect root to what lies underneath. The same
        // applies to the radial root.
        var root = new Control { Name = "QuickUseRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _canvas.AddChild(root);
        _theme = new UiTheme(root, context.Settings);

        Bar = new QuickSlotBar(Slots, _input, keys, ActionIds.QuickSlots);
        Bar.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        Bar.GrowHorizontal = Control.GrowDirection.Both;
        Bar.GrowVertical = Control.GrowDirection.Begin;
        // Centred at the bottom, growing sideways and upward, 16 px above the screen edge.
        Bar.OffsetBottom = -16;
        Bar.AddToGroup("hud_dock_fit");
        root.AddChild(Bar);
        // Polled every frame: the bar shows while Live, and PlayerHud learns whether the quick-slot bar is up.
        root.AddChild(new Calrivan.Client.Ui.Vendor.VendorTicker(() =>
        {
            (Source as NetQuickUseSource)?.Poll();
            // Visible is written only when it differs from Live.
            if (Bar is not null && Bar.Visible != Live) Bar.Visible = Live;
            // After Detach, Bar is null and this reports false.
            PlayerHud.QuickSlotsShown = Bar?.Visible ?? false;
        }) { Name = "QuickUseLive" });

        Radial = new RadialMenu(Source, localizer,
                                context.Service<Calrivan.Client.Settings.Contracts.IEscapeHierarchy>(), _mode)
        {
            // Held = release closes — the action's current key down, one poll, no event subscription.
            Held = () => keys.IsHeld("interfaceRadial"),
        };
        // Layer 61 is above the bar's 50, so the open radial draws over the bar.
        _radialCanvas = new CanvasLayer { Name = "QuickUseRadial", Layer = 61 };
        var radialRoot = new Control { Name = "RadialRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        radialRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _radialCanvas.AddChild(radialRoot);
        _radialTheme = new UiTheme(radialRoot, context.Settings);
        // Full rect, so its centre is the screen centre.
        radialRoot.AddChild(Radial);

        context.ScreenRoot.AddChild(_canvas);
        context.ScreenRoot.AddChild(_radialCanvas);

        Add(new Hotkey("interfaceRadial", () => OpenRadial()));
        // Four slot hotkeys, so ActionIds.QuickSlots needs at least four entries.
        for (int i = 0; i < 4; i++)
        {
            // A C# for loop shares one variable across iterations. Without this copy, every
            // handler would see 4.
            int slot = i;
            Add(new Hotkey(ActionIds.QuickSlots[i], () => QuickSlot(slot)));
        }
        context.Provide(Slots);
        context.Provide(this);
    }

    public void Detach()
    {
        // The dispatcher gets back the same Hotkey instances it was given.
        foreach (Hotkey hotkey in _hotkeys) _dispatcher?.Unregister(hotkey);
        _hotkeys.Clear();
        // Cancelled before its canvas is freed.
        Radial?.Cancel();
        _theme?.Dispose();
        _radialTheme?.Dispose();
        // The screen root may already have freed the canvas. Without the IsInstanceValid check,
        // QueueFree would hit a dead object.
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        if (_radialCanvas is not null && GodotObject.IsInstanceValid(_radialCanvas)) _radialCanvas.QueueFree();
        _radialCanvas = null;
        _canvas = null;
        Radial = null!;
        Bar = null!;
        // The ticker that kept this flag current is gone, so it is reset here.
        PlayerHud.QuickSlotsShown = false;
    }

    /// <summary>Opens the radial unless the part is not live, a pad drives the UI, or game input is
    /// locked.</summary>
    public bool OpenRadial()
    {
        // Radial is null after Detach, which also makes this return false.
        if (!Live || Radial is null || _mode is null || _mode.PadDrivesUi || (_gameInput?.IsLocked ?? false)) return false;
        Radial.Open();
        return true;
    }

    /// <summary>The direct press: into the picked ring slot when the radial is up, else a quick use.</summary>
    /// <remarks>With UI focus or a hovered bag item, the press assigns the focused or hovered item instead of
    /// using the slot — never under a pad.</remarks>
    public bool QuickSlot(int slot)
    {
        if (!Live || Slots is null || _mode is null) return false;
        RadialMenu? radial = Radial;
        // An open radial with a highlighted entry takes precedence over everything else, even
        // GameButtonsOff.
        if (radial?.IsOpen == true && radial.Highlighted is { } entry) return Slots.Assign(slot, entry.Id);
        if (_mode.UiHasFocus || HoveredBagItem() is { } hovered)
        {
            // On a gamepad the press does nothing here and never falls through to a use.
            if (_input?.Device == Calrivan.Client.Settings.Contracts.InputDevice.Gamepad) return false;
            // Focus before hover.
            string? focused = FocusedBagItem() ?? HoveredBagItem();
            return focused is not null && Slots.Assign(slot, focused);
        }
        // This blocks only the use. The assignments above still go through.
        if (_mode.GameButtonsOff) return false;
        return Slots.Use(slot);
    }

    /// <summary>The id of the item in the item slot holding keyboard focus, or null.</summary>
    private string? FocusedBagItem() =>
        (Bar?.GetViewport()?.GuiGetFocusOwner() as ItemSlot)?.Item?.Id;

    /// <summary>The id of the item in the item slot under the mouse, or null.</summary>
    private string? HoveredBagItem() =>
        (Bar?.GetViewport()?.GuiGetHoveredControl() as ItemSlot)?.Item?.Id;

    private void Add(Hotkey hotkey)
    {
        _hotkeys.Add(hotkey);
        // Reached only from Attach, after the null check on the dispatcher.
        _dispatcher!.Register(hotkey);
    }
}
