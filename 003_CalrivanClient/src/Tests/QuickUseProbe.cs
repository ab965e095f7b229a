using System;
using System.Linq;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.QuickUse;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Tests;

/// <summary>The e2e door to the quick-use part. Drives it through its real PUBLIC surface — the radial
/// opener, the bar's own <c>Use</c>/<c>Assign</c>, the menu path — never by poking its innards.</summary>
[GlobalClass]
public partial class QuickUseProbe : Node
{
    /// <summary>
    /// Each part field stays null until Attach succeeds; every other member dereferences them with
    /// ! and throws if Attach has not returned true.
    /// </summary>
    QuickUsePart? _quick;
    InventoryPart? _inventory;
    UiInputMode? _mode;
    WindowController? _windows;
    IKeyMappingRegistry? _keys;
    Func<bool>? _held;
    /// <summary>
    /// The test clock in milliseconds; only Advance moves it, and it matters only after ManualClock
    /// installs it.
    /// </summary>
    long _now = 1_000_000;

    /// <summary>Attach to a live <c>ClientShell</c>: the probe resolves the REAL parts off its context —
    /// nothing mocked, nothing aliased. False until the shell/parts exist.</summary>
    public bool Attach(Node shell)
    {
        if (shell is not ClientShell clientShell) return false;
        var ctx = clientShell.Context;
        _quick = ctx.Service<QuickUsePart>();
        _inventory = ctx.Service<InventoryPart>();
        _mode = ctx.Service<UiInputMode>();
        // The as-cast yields null when the registered controller is another IWindowController
        // implementation, and Attach then returns false.
        _windows = ctx.Service<IWindowController>() as WindowController;
        _keys = ctx.Keys;
        // True only when the radial, inventory, mode and window controller all resolved; the key
        // registry is not part of this check.
        return _quick?.Radial != null && _inventory != null && _mode != null && _windows != null;
    }

    /// <summary>Swap the source's clock for a test-owned one: the radial keeps its manual <c>Highlighted</c>
    /// (so Confirm commits exactly where the stick points), while the source's <c>Ready</c> checks run off
    /// a clock the probe controls — deterministic to the millisecond. False if the source isn't fake.</summary>
    public bool ManualClock()
    {
        if (_quick!.Source is not FakeQuickUseSource fake) return false;
        // The lambda reads the field on every call, so later Advance calls reach the source's
        // Ready checks without reinstalling the clock.
        fake.Clock = () => _now;
        return true;
    }

    /// <summary>Move the test clock forward — the radial's cooldown spin is R seconds of simulated time.</summary>
    public void Advance(int ms) => _now += ms;

    /// <summary>
    /// lit shows "-" while no segment is highlighted.
    /// </summary>
    public string Radial() => $"open={_quick!.Radial.IsOpen} ring={_quick.Radial.CurrentRing} lit={_quick.Radial.Highlighted?.Id ?? "-"} segments={_quick.Radial.Segments.Count}";

    public string Slots() => _quick!.Bar.StateText();

    /// <summary>
    /// Empty when the source is not the fake one, because only the fake records uses.
    /// </summary>
    public string Uses() => _quick!.Source is FakeQuickUseSource fake ? string.Join(",", fake.Uses) : "";

    public string Prompt(int slot) => _quick!.Bar.Prompt(slot);

    /// <summary>The mode flags the parts stamped every tick: radial open ⇒ pad drives UI, the quick-bar key
    /// is suppressed — one radial, one source of truth (the plan's exclusivity contract).</summary>
    public string Mode() => $"pad_ui={_mode!.PadDrivesUi} buttons_off={_mode.GameButtonsOff} move_off={_mode.MovementOff}";

    /// <summary>Which node holds a real keyboard focus owner right now — the truth beat 9a checks (a bind
    /// item or a close button): the reactive pattern keeps the owner across a reconcile.</summary>
    public string Focused()
    {
        var owner = GetViewport().GuiGetFocusOwner();
        // Item slots report container:index, other controls their node name, and "-" means nothing
        // holds focus.
        var label = owner is Calrivan.Client.Ui.Items.ItemSlot slot ? $"{slot.Slot.Container}:{slot.Slot.Index}" : owner != null ? owner.Name.ToString() : "-";
        return label;
    }

    /// <summary>The foreground window's root name — digit 2 retargets items LIVE because the source resolves
    /// through the registry at use time, so "foregrounding the queue" is what drives this seam.</summary>
    public string Foremost() => _windows!.Foremost?.Content.Root.Name.ToString() ?? "-";

    /// <summary>Every window the registry still considers OPEN, in order — the seam the settings/encyclopedia
    /// e2e checks raise/close through (foreground, reopen-foremost, and the close-am-button fallback).</summary>
    public string OpenWindows() => string.Join(",", _windows!.Open.Where(f => f.IsOpen).Select(f => f.Content.Root.Name.ToString()));

    /// <summary>Override the radial's hold-provider BEFORE Open so <c>Open</c> snapshots it — the keyboard
    /// test's seam: a real QM press can't easily hold a Godot action across frames, so the probe scripts
    /// the hold the way a test owns any clock (the part keeps its real path otherwise).</summary>
    public bool OpenRadial()
    {
        // ??= keeps the first real provider, so a second OpenRadial without a Cancel cannot save
        // the scripted always-held override as the original.
        _held ??= _quick!.Radial.Held;
        _quick!.Radial.Held = () => true;
        return _quick!.OpenRadial();
    }

    public void PointRadial(float x, float y) => _quick!.Radial.Point(x, y);

    public void CancelRadial()
    {
        _quick!.Radial.Cancel();
        // The saved provider is kept after restoring, so the next OpenRadial still finds the real
        // one.
        if (_held != null) _quick!.Radial.Held = _held;
    }

    /// <summary>Assign/use through the BAR's own methods — the exact public calls a player's key press
    /// and the registry's invalidation reconcile reach, not a poke of Slots directly.</summary>
    public bool Assign(int slot, string id) => _quick!.Slots.Assign(slot, id);
    public bool UseSlot(int slot) => _quick!.Slots.Use(slot);

    /// <summary>The row menu's action list, labels dropped — what beat 16 asserts per item kind.</summary>
    public string MenuActions()
    {
        // Empty both when no inventory window exists and when its menu is closed.
        if (_inventory!.Window is { Menu:{ IsOpen: true } } window) return string.Join(",", window.Menu.ActionIds);
        return "";
    }

    /// <summary>The SETTINGS window's current binding display for one action — keyboard ‖ pad, ‖ group. The
    /// keys.json e2e asserts this reads the probe's OWN scratch file, never the player's real config, and
    /// that a rebind persists there with the default left untouched.</summary>
    public string Binding(string actionId) =>
        $"{_keys!.KeyDisplayName(_keys.Binding(actionId))}|{_keys.KeyDisplayName(_keys.PadBinding(actionId))}|{_keys.Mapping(actionId)?.GroupId}";
}
