/*
 * Builds the rune bench window from a RuneBenchModel and rebuilds every row each time Show is
 * called. Show clears the column and then adds, in order, the weapon panel with one line per
 * socket and a Remove button for each filled socket, the bag runes with a Socket button for each
 * one that can be placed, the fee, rule and reject lines, and finally the Switch and Close
 * buttons. The buttons never change state themselves; they only raise events, and the caller is
 * expected to answer with a new model through Show. Focus is carried across a rebuild by button
 * name, and StateText reduces the current rows to one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Runes.Model;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.World.Ports;
using ItemSlot = Calrivan.World.Ports.ItemSlot;

namespace Calrivan.Client.Ui.Runes;

/// <summary>
/// The rune bench: slot a rune from the bag into a weapon's sockets, or take
/// one out again for a fee.
/// </summary>
public partial class RuneBenchWindow : WindowContent
{
    /// <summary>
    /// Minimum column width; each label is given this width minus 24 so that wrapped text stays
    /// inside the panel padding.
    /// </summary>
    const int Width = 440;

    public const float PositionY = 0.45f;

    readonly ILocalizer _text;
    readonly VBoxContainer _column;
    readonly List<Button> _buttons = new();
    /// <summary>
    /// This is replaced on every Show, and the button lambdas read _model.Weapon when pressed, so
    /// they report the weapon of the most recently shown model.
    /// </summary>
    RuneBenchModel _model;
    /// <summary>
    /// Localization key of the last rejection; an empty string means none, and StateText prints "-"
    /// for it.
    /// </summary>
    string _reject = "";

    public RuneBenchWindow(RuneBenchModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "RuneBenchWindow";
        WindowTag = "rune_bench";
        Dockable = false;
        CanPin = false;
        _column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(Width, 0) };
        _column.AddThemeConstantOverride("separation", 8);
        AddChild(_column);
        // The rows are built before anything is measured, so the minimum size on the next line
        // comes from real content.
        Show(model, "");
        CustomMinimumSize = _column.GetCombinedMinimumSize();
        // Keeps the window's minimum size following the column as Show adds and removes rows.
        _column.MinimumSizeChanged += () => CustomMinimumSize = _column.GetCombinedMinimumSize();
    }

    /// <summary>(weapon, socket, bag slot).</summary>
    public event Action<ItemSlot, int, int>? Socket;
    /// <summary>
    /// Same argument order as Socket; the bag slot sent is _model.FreeBagSlot, taken at the moment
    /// of the press.
    /// </summary>
    public event Action<ItemSlot, int, int>? Unsocket;
    public event Action? SwitchWeapon;
    public event Action? Closed;

    public RuneBenchModel Model => _model;
    public IReadOnlyList<Button> Buttons => _buttons;

    public override WindowSettings Settings =>
        WindowFit.ContentSized(base.Settings) with { DefaultPositionY = PositionY };

    public override string Title => _text.Get("ui.runes.title");

    public override void OnShown()
    {
        base.OnShown();
        FocusFirst();
    }

    public void Show(RuneBenchModel model, string rejectKey)
    {
        // The row you acted on is about to stop existing, so remember which
        // button took focus and hand it back by name once the rows are rebuilt
        // — otherwise every valid click dumps focus on the window itself and
        // the gamepad has to pick up again from the top.
        var before = GetViewport()?.GuiGetFocusOwner();
        // The focused button is kept only if it is one of this window's buttons, and only its Name
        // is kept, because the Button itself is about to be freed.
        var focused = before is Button held && _buttons.Contains(held) ? (string)held.Name : null;
        _model = model;
        _reject = rejectKey;
        // RemoveChild detaches each row immediately, while QueueFree deletes it later. Without the
        // detach, Godot would rename new siblings that reuse a name, and focus restore by name
        // would then miss.
        foreach (Node c in _column.GetChildren())
        {
            _column.RemoveChild(c);
            c.QueueFree();
        }
        _buttons.Clear();

        string fee = CoinText.Format(RuneBenchModel.Fee);
        string weaponName = _text.Get(model.Weapon == ItemSlot.Ranged ? "ui.runes.ranged" : "ui.runes.main_hand");
        var weapon = new PanelContainer { Name = "Weapon", ThemeTypeVariation = "ReadoutWell" };
        VBoxContainer weaponBox = new() { Name = "Box" };
        weaponBox.AddThemeConstantOverride("separation", 4);
        weapon.AddChild(weaponBox);
        _column.AddChild(weapon);
        weaponBox.AddChild(Text("Slot", weaponName, heading: true));
        if (!model.HasWeapon)
        {
            weaponBox.AddChild(Text("Name", _text.Get("ui.runes.no_weapon"), heading: true));
        }
        else
        {
            weaponBox.AddChild(Text("Name", _text.Get("ui.runes.weapon", _text.Get(model.WeaponNameKey), Number(model.Sockets)), heading: true));
            if (model.Sockets == 0)
            {
                weaponBox.AddChild(Text("NoSlots", _text.Get("ui.runes.no_slots"), dim: true));
            }

            foreach (BenchSocket s in model.Slots)
            {
                // Socket indices are zero-based but are shown one-based: socket 0 is displayed as
                // "1".
                string socketNumber = Number(s.Socket + 1);
                // A rune id of 0 marks an empty socket; empty sockets get a dim line and no Remove
                // button.
                if (s.Rune == 0)
                {
                    weaponBox.AddChild(Text($"Socket{s.Socket}", _text.Get("ui.runes.slot_empty", socketNumber), dim: true));
                    continue;
                }

                weaponBox.AddChild(Text($"Socket{s.Socket}", _text.Get("ui.runes.slot", socketNumber, _text.Get(s.NameKey), Number(s.Cost))));
                // Copied into a local so that each Remove button's lambda reports its own socket.
                int socket = s.Socket;
                AddButton(weaponBox, $"Remove{socket}", _text.Get("ui.runes.remove", socketNumber, fee), () =>
                    Unsocket?.Invoke(_model.Weapon, socket, _model.FreeBagSlot), icon: s.NameKey);
            }
        }

        _column.AddChild(Text("YourRunes", _text.Get("ui.runes.your_runes"), heading: true));
        if (model.Runes.Count == 0)
        {
            _column.AddChild(Text("NoRunes", _text.Get("ui.runes.none"), dim: true));
        }

        // Every fitting rune targets this same socket, and a negative value means no socket is
        // free. For example, if EmptySocket is 1, each enabled button sockets into index 1 and its
        // label says "2".
        int empty = model.EmptySocket;
        foreach (BenchRune r in model.Runes)
        {
            string name = _text.Get(r.NameKey);
            // A button appears only if the rune fits, a socket is free and a weapon is present; in
            // every other case the rune gets a dim line instead.
            if (r.Fits && empty >= 0 && model.HasWeapon)
            {
                var bagSlot = r.BagSlot;
                var socket = empty;
                AddButton(_column, $"Socket{r.BagSlot}", _text.Get("ui.runes.socket", name, Number(empty + 1), fee), () =>
                    Socket?.Invoke(_model.Weapon, socket, bagSlot), icon: r.NameKey);
            }
            else
            {
                // A rune that fits but can't be placed shows its Focus cost; a rune that doesn't
                // fit shows the family text looked up through NeedsKey.
                string why = r.Fits
                    ? $"{name} ({Number(r.Cost)} Focus)"
                    : $"{name}: {_text.Get(RuneBenchModel.NeedsKey(r.NeedsFamily))}";
                _column.AddChild(Text($"Rune{r.BagSlot}", why, dim: true));
            }
        }

        // The fee line is dimmed when the model reports that the coins cannot cover the fee.
        _column.AddChild(Text("Fee", _text.Get("ui.runes.fee", fee, CoinText.Format(model.Coins)), dim: !model.CanPay));
        _column.AddChild(Text("Rule", _text.Get("ui.runes.rule"), dim: true));
        if (rejectKey.Length > 0)
        {
            _column.AddChild(Text("Reject", _text.Get(rejectKey)));
        }

        AddButton(_column, "Switch", _text.Get(model.Weapon == ItemSlot.Ranged ? "ui.runes.show_main" : "ui.runes.show_ranged"),
            () => SwitchWeapon?.Invoke(), secondary: true);
        AddButton(_column, "Close", _text.Get("ui.runes.close"), () => Closed?.Invoke(), secondary: true);
        // When Frame is null the rows are still built, but no focus is grabbed.
        if (Frame is null)
        {
            return;
        }

        // Button names are stable across rebuilds, for example "Remove1" or "Socket5" by bag slot.
        // If the focused button is gone, such as after its rune was socketed, focus falls back to
        // the first button.
        if (focused is not null)
        {
            foreach (Button b in _buttons)
            {
                if (b.Name == focused)
                {
                    // Deferred so the grab happens after the newly added buttons have entered the
                    // tree.
                    b.CallDeferred(Control.MethodName.GrabFocus);
                    return;
                }
            }
        }

        FocusFirst();
    }

    /// <summary>
    /// Invariant culture keeps the digits the same whatever the player's locale is.
    /// </summary>
    static string Number(int n) => n.ToString(CultureInfo.InvariantCulture);

    static Label Text(string name, string text, bool dim = false, bool heading = false) => new()
    {
        Name = name, Text = text,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(Width - 2 * 12, 0),
        ThemeTypeVariation = heading ? "SectionHead" : dim ? "LabelMuted" : "",
    };

    void AddButton(Container box, string name, string text, Action pressed, bool secondary = false, string? icon = null)
    {
        var b = new Button { Name = name, Text = text, Alignment = HorizontalAlignment.Left, ThemeTypeVariation = secondary ? "SecondaryButton" : "", FocusMode = FocusModeEnum.All };
        // An icon is set only when the atlas returns a texture for the key at size 64, and it is
        // drawn no wider than 28 pixels.
        if (icon is not null && ItemIconAtlas.Shipped.ForKey(icon, 64) is { } tex)
        {
            b.Icon = tex;
            b.AddThemeConstantOverride("icon_max_width", 28);
        }

        b.Pressed += pressed;
        box.AddChild(b);
        _buttons.Add(b);
    }

    void FocusFirst()
    {
        if (_buttons.Count > 0)
        {
            _buttons[0].CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    /// <summary>One line the qa prober matches — slots, runes, and the focus.</summary>
    public string StateText()
    {
        var buttons = new List<string>();
        foreach (Button b in _buttons)
        {
            buttons.Add((string)b.Name);
        }

        var sockets = new List<string>();
        foreach (BenchSocket s in _model.Slots)
        {
            sockets.Add(s.Rune == 0 ? "-" : s.NameKey);
        }

        var runes = new List<string>();
        foreach (BenchRune r in _model.Runes)
        {
            // Each rune is written as its bag slot followed by "+" if it fits or "-" if not, for
            // example "3+".
            runes.Add($"{r.BagSlot}{(r.Fits ? "+" : "-")}");
        }

        var focus = GetViewport()?.GuiGetFocusOwner();
        // The focus owner is reported only when it is one of this window's buttons; otherwise "-"
        // is printed.
        string focused = focus is Button held && _buttons.Contains(held) ? (string)held.Name : "-";
        return $"weapon={_model.Weapon} sockets={string.Join(",", sockets)} runes={string.Join(",", runes)} " +
               $"buttons={string.Join(",", buttons)} focus={focused} reject={(_reject.Length > 0 ? _reject : "-")}";
    }
}
