using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Bank.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Vendor;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Bank;

/// <summary>
/// The bank window — the vault on the left, the carried bag and the purse on
/// the right.
/// </summary>
/// <remarks>
/// <para>
/// How the pieces change: the vault grid is built for the whole maximum, and
/// the unbought tiles are hidden rather than rebuilt; <see cref="LinkFocus"/>
/// maps each visible tile onto the buy button below it and the bag beside it.
/// </para>
/// <para>
/// Drag and quick-move both go through the shared slot host.
/// </para>
/// </remarks>
public partial class BankWindow : WindowContent
{
    private const int VaultColumns = 8;
    private const int BagColumns = 6;
    private const float SlotSize = 56;
    private readonly ILocalizer _text;
    private readonly IActiveInput _input;
    private ItemSlot _inspected;
    private readonly Label _slotsLine;
    private readonly Label _bagTitle;
    private readonly Label _block;
    private readonly CoinView _purse;
    private readonly Label _status;
    private readonly Label _hint;
    private int _shownCapacity;
    private bool _buyShown;

    public BankWindow(BankModel model, ILocalizer text, IActiveInput input, ItemIconAtlas icons)
    {
        Model = model;
        _text = text;
        _input = input;
        Name = "BankWindow";
        Host = new SlotHost(model, text) { Icons = icons };
        Host.Inspected += Inspect;
        Host.Rejected += ShowReject;
        Tooltip = new ItemTooltipView();
        _slotsLine = new Label { Name = "SlotsLine", ThemeTypeVariation = "LabelMuted" };
        _bagTitle = new Label { Name = "BagTitle", ThemeTypeVariation = "SectionHead" };
        _block = new Label { Name = "Block", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _purse = new CoinView { Name = "Purse" };
        _status = new Label { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };
        _hint = new Label { Name = "Hint", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", Spacing.Default(3));
        var panes = new HBoxContainer { Name = "Panes" };
        panes.AddThemeConstantOverride("separation", Spacing.Default(4));
        panes.AddChild(VaultPane());
        panes.AddChild(BagPane());
        column.AddChild(panes);
        column.AddChild(_status);
        column.AddChild(_hint);
        AddChild(column);
        AddChild(Tooltip);
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();

        // Released with the window's bindings when it closes.
        Bindings.On(h => Model.Changed += h, h => Model.Changed -= h, Sync);
        if (_input is not null)
            Bindings.On(h => _input.Changed += h, h => _input.Changed -= h, ShowHint);
        else
            ShowHint();
    }

    /// <summary>The bank session.</summary>
    public BankModel Model { get; }

    /// <summary>The slot host that routes drag and quick move.</summary>
    public SlotHost Host { get; }

    /// <summary>The vault grid — the whole maximum, unbought tiles hidden.</summary>
    public SlotGrid Vault { get; private set; }

    /// <summary>The carried bag grid.</summary>
    public SlotGrid Bag { get; private set; }

    /// <summary>The hover tip.</summary>
    public ItemTooltipView Tooltip { get; }

    /// <summary>The buy-a-slot choice.</summary>
    public Button BuySlots { get; private set; }

    /// <summary>The last local reaction, for a focused test.</summary>
    public string LastReject { get; private set; }

    /// <summary>Sized to the content.</summary>
    public override WindowSettings Settings =>
        WindowFit.ContentSized(base.Settings);

    /// <summary>The configured name, localised at present-time.</summary>
    public override string Title => _text.Get(Model.Catalog.NameKey);

    /// <summary>The vault column: title, grid, slot count, buy button and block line.</summary>
    private Control VaultPane()
    {
        var pane = new VBoxContainer { Name = "VaultPane" };
        pane.AddThemeConstantOverride("separation", Spacing.Default(2));
        pane.AddChild(new Label
        {
            Name = "VaultTitle",
            Text = _text.Get("ui.bank.vault"),
            ThemeTypeVariation = "SectionHead",
        });
        // Built for the maximum once. Sync and LinkFocus only hide and show tiles.
        Vault = new SlotGrid(Host, "vault", Model.Catalog.MaxCapacity, VaultColumns, SlotSize);
        Vault.AddThemeConstantOverride("h_separation", Spacing.Default(1));
        Vault.AddThemeConstantOverride("v_separation", Spacing.Default(1));
        pane.AddChild(Vault);
        pane.AddChild(_slotsLine);
        BuySlots = new Button
        {
            Name = "BuySlots",
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
        };
        BuySlots.Pressed += Buy;
        pane.AddChild(BuySlots);
        _block.CustomMinimumSize = new Vector2(1, 0);
        pane.AddChild(_block);
        return pane;
    }

    /// <summary>The bag column: title, grid and the purse row.</summary>
    private Control BagPane()
    {
        var pane = new VBoxContainer { Name = "BagPane" };
        pane.AddThemeConstantOverride("separation", Spacing.Default(2));
        pane.AddChild(_bagTitle);
        // The bag size of 24 is repeated in the bag title in Sync, so both must stay equal.
        Bag = new SlotGrid(Host, "bag", 24, BagColumns, SlotSize);
        Bag.AddThemeConstantOverride("h_separation", Spacing.Default(1));
        Bag.AddThemeConstantOverride("v_separation", Spacing.Default(1));
        pane.AddChild(Bag);
        var purseRow = new HBoxContainer { Name = "PurseRow" };
        purseRow.AddChild(new Label
        {
            Name = "PurseLabel",
            Text = _text.Get("ui.vendor.purse"),
            ThemeTypeVariation = "LabelMuted",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        });
        purseRow.AddChild(_purse);
        pane.AddChild(purseRow);
        return pane;
    }

    /// <summary>
    /// Focus enters on the first bag slot when the window opens.
    /// </summary>
    public override void OnShown()
    {
        base.OnShown();
        // Deferred so the focus grab happens after the window has entered the tree. FocusFirst
        // checks again, in case the window closed in between.
        CallDeferred(nameof(FocusFirst));
    }

    /// <summary>Hide the tip and release the drag host.</summary>
    public override void OnClosed()
    {
        Tooltip.HideTip();
        Host.Detach();
        base.OnClosed();
    }

    /// <summary>Put focus on the first bag slot.</summary>
    public void FocusFirst()
    {
        if (!IsInsideTree())
        {
            return;
        }
        Bag.Slots[0].GrabFocus();
    }

    /// <summary>
    /// <c>ui_accept</c> on a focused slot inside the window quick-moves it,
    /// once per press.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!IsVisibleInTree() || !@event.IsActionPressed("ui_accept"))
        {
            return;
        }
        // Only a slot focused inside this window counts. A focused slot in another window keeps
        // its own ui_accept.
        if (GetViewport()?.GuiGetFocusOwner() is not ItemSlot slot
            || !IsAncestorOf(slot))
        {
            return;
        }
        // Handled before the move so the same press does not also reach the slot or another
        // window. IsActionPressed ignores echoes, so holding the button moves only once.
        GetViewport().SetInputAsHandled();
        Use(slot.Slot);
    }

    /// <summary>Quick-move whatever sits in the slot under a tile's index.</summary>
    public void UseSlot(string container, int index) =>
        Use(new SlotRef(container, index));

    private void Use(SlotRef slot)
    {
        MoveResult result = Model.Quick(slot);
        if (result.Ok)
        {
            return;
        }
        // A slot with no tile gets no flash, but the reason is still shown.
        Host.Find(slot)?.FlashRejected();
        ShowReject(result.RejectKey);
    }

    private void Buy()
    {
        string reject = Model.BuySlots();
        // A null or empty key means the purchase went through.
        if (reject is not null && reject.Length > 0)
        {
            ShowReject(reject);
        }
    }

    /// <summary>Redraw the counts, the shown tiles, the buy line and the purse.</summary>
    private void Sync()
    {
        if (!Model.IsOpen)
        {
            return;
        }
        // Never more visible tiles than there are wired ones — the vault is
        // sized for the maximum, and a bank whose state reads past it would
        // index a slot that does not exist.
        int shown = System.Math.Min(Model.Source.Capacity, Vault.Slots.Count);
        _slotsLine.Text = _text.Get("ui.bank.slots", Model.Used, shown);
        _bagTitle.Text = _text.Get("ui.vendor.bag", Model.BagUsed, 24);
        _purse.SetSilver(Model.Source.Coins);

        string block = Model.BuyBlock;
        BuySlots.Visible = Model.CanExpand;
        BuySlots.Text = Model.CanExpand
            ? _text.Get("ui.bank.buy_slots",
                Model.Catalog.ExpansionSlots,
                CoinText.Format(Model.NextPrice))
            : "";
        // Any block key disables the button. Only the ui.bank.poor block colours it and shows a
        // line below it.
        BuySlots.Disabled = block.Length > 0;
        Tint(BuySlots, "font_disabled_color",
            block == "ui.bank.poor" ? "bad" : "");
        _block.Text = block == "ui.bank.poor" ? _text.Get(block) : "";
        // The tint always stays on. The line shows only when it has text.
        Tint(_block, "font_color", "bad");

        // The links depend only on the visible count and the buy button's visibility, so they are
        // rebuilt only when one of those changes. LinkFocus records both values.
        if (shown != _shownCapacity || BuySlots.Visible != _buyShown)
        {
            LinkFocus(shown);
        }
        // The hover tip points at a slot; redraw it for what that slot holds now.
        if (Tooltip.Visible)
        {
            ItemSlot still = _inspected;
            // The slot may have been freed since it was hovered.
            if (still is not null && GodotObject.IsInstanceValid(still))
            {
                Inspect(still);
            }
        }
    }

    /// <summary>
    /// Link each visible vault tile to its neighbour below, the bag to its
    /// left: the bank is two grids and one button, and the spatial hit test
    /// must not guess its way across them.
    /// </summary>
    private void LinkFocus(int capacity)
    {
        _shownCapacity = capacity;
        _buyShown = BuySlots.Visible;
        // Rows in use, rounded up and never below one: a capacity of 20 gives (20 + 7) / 8 = 3
        // rows. A capacity of 0 still gives 1, so the row arithmetic below stays at zero or above.
        int visibleRows = System.Math.Max(
            1, (capacity + VaultColumns - 1) / VaultColumns);
        for (int index = 0; index < Vault.Slots.Count; index++)
        {
            ItemSlot slot = Vault.Slots[index];
            bool shown = index < capacity;
            slot.Visible = shown;
            slot.FocusMode = shown ? FocusModeEnum.All : FocusModeEnum.None;
            if (!shown)
            {
                continue;
            }
            // Down from the bottom row is the buy button; from any other row
            // it is the tile below.
            Control below = index + VaultColumns >= capacity
                ? (BuySlots.Visible ? BuySlots : (Control)slot)
                : Vault.Slots[index + VaultColumns];
            // A tile counts as bottom row when no visible tile sits below it. With a capacity of
            // 20, index 13 is treated this way because index 21 is hidden. With the buy button
            // hidden, the tile points at itself, so pressing down keeps focus in place instead of
            // leaving it to the spatial search.
            slot.SetFocusNeighbor(Side.Bottom, slot.GetPathTo(below));
            // Right from the end of a row, or from the last visible tile,
            // crosses to the bag.
            bool rowEnd = (index % VaultColumns) == VaultColumns - 1
                || index == capacity - 1;
            // Targets the first bag column on the same row number. Vault rows past the bag's last
            // row use that last row: index 23 (row 2) goes to bag slot 12.
            Control across = rowEnd
                ? Bag.Slots[System.Math.Min(index / VaultColumns, Bag.Rows - 1)
                    * BagColumns]
                : Vault.Slots[index + 1];
            slot.SetFocusNeighbor(Side.Right, slot.GetPathTo(across));
        }
        // The bag's left column crosses back to the vault row the player is on.
        for (int row = 0; row < Bag.Rows && capacity > 0; row++)
        {
            ItemSlot slot = Bag.Slots[row * BagColumns];
            // Goes back to the end of the matching vault row, first capped at the last visible row
            // and then at the last visible tile. With a capacity of 20, bag row 3 gives min(3, 2)
            // * 8 + 7 = 23, which is capped to 19.
            int looking = System.Math.Min(
                System.Math.Min(row, visibleRows - 1) * VaultColumns + VaultColumns - 1,
                capacity - 1);
            slot.SetFocusNeighbor(Side.Left, slot.GetPathTo(Vault.Slots[looking]));
        }
        // Up from the buy button is the vault row it answers.
        if (capacity > 0)
        {
            BuySlots.SetFocusNeighbor(Side.Top,
                BuySlots.GetPathTo(Vault.Slots[(visibleRows - 1) * VaultColumns]));
        }
    }

    /// <summary>Show the hover tip for a slot, or hide it for an empty one.</summary>
    private void Inspect(ItemSlot slot)
    {
        // Remembered only for a filled slot, so Sync redraws a tip that is actually showing.
        _inspected = slot?.Item is null ? null : slot;
        ItemView view = slot?.Item;
        if (view is null)
        {
            Tooltip.HideTip();
            return;
        }
        var built = ItemTooltipInfo.Shipped.Add(
            ItemTooltipRows.Build(view, null, _text), view, _text);
        Tooltip.Show(built, slot.GetGlobalRect(),
            Host.Icons?.For(view, 128, out _));
    }

    private void ShowReject(string key)
    {
        LastReject = key;
        _status.Text = _text.Get(key);
        Tint(_status, "font_color", "bad");
    }

    /// <summary>Colour a control from the design token, or drop the tint.</summary>
    private void Tint(Control control, string colour, string token)
    {
        // An empty token drops the override. A token missing from the Tokens theme keeps whatever
        // colour was set before.
        if (token.Length == 0)
        {
            control.RemoveThemeColorOverride(colour);
            return;
        }
        if (HasThemeColor((StringName)token, "Tokens"))
        {
            control.AddThemeColorOverride(colour, GetThemeColor((StringName)token, "Tokens"));
        }
    }

    private void ShowHint()
    {
        _hint.Text = _text.Get(
            _input?.Device == InputDevice.Gamepad ? "ui.bank.hint_pad" : "ui.bank.hint");
    }

    /// <summary>A one-line state summary for a focused test.</summary>
    public string StateText()
    {
        Control focus = GetViewport()?.GuiGetFocusOwner();
        string shown = focus is ItemSlot fs
            ? fs.Slot.ToString()
            : (focus is null ? "-" : focus.Name.ToString());
        string buy = BuySlots.Visible
            ? BuySlots.Text + (BuySlots.Disabled ? "(off)" : "")
            : "-";
        return $"focus={shown} slots={_slotsLine.Text} buy={buy} "
            + $"block={(_block.Text.Length > 0 ? _block.Text : "-")} purse={_purse.Text} "
            + $"status={(_status.Text.Length > 0 ? _status.Text : "-")} "
            + $"| {Model.StateText()}";
    }
}
