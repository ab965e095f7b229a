using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Character;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.QuickUse;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Dialogs;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Inventory;

/// <summary>
/// The inventory: equipment columns either side of the figure, the bag with its
/// filters, and the character sheet. On the pad the right trigger cycles the panes
/// and Y toggles compare.
/// </summary>
public partial class InventoryWindow : WindowContent
{
    private readonly List<Button> _filterButtons;
    private CheckButton _compareBox = null!;
    /// <summary>
    /// A right-trigger value above 0.6 counts as pulled.
    /// </summary>
    private const float TriggerPull = 0.6f;
    private bool _triggerHeld;
    private readonly ILocalizer _text;
    private readonly WindowController? _windows;
    private readonly Label _status;
    private readonly Label _bagTitle;
    private readonly Label _hint;
    private readonly IActiveInput? _input;
    private bool _quietFocus;
    private ItemSlot? _inspected;
    private readonly List<ItemSlot> _left;
    private readonly List<ItemSlot> _right;

    public InventoryWindow(InventoryViewModel model, ILocalizer text, IEscapeHierarchy? escape,
        WindowController? windows, IActiveInput? input, ICharacterSource sheet)
    {
        Model = model;
        _text = text;
        _windows = windows;
        _input = input;
        Name = "InventoryWindow";
        // One kept window, prepared ahead and reopened as it is.
        WindowTag = "inventory";
        KeepWhenClosed = true;
        Filter = Filters[0].Id;
        _filterButtons = new();
        _left = new();
        _right = new();
        _status = new Label { Name = "Status" };
        _bagTitle = new Label { Name = "BagTitle" };
        _hint = new Label { Name = "Hint", ThemeTypeVariation = "LabelMuted" };
        Host = new SlotHost(model, text, escape) { Icons = ItemIconAtlas.Shipped };
        Host.Inspected += Inspect;
        Host.ContextRequested += OpenMenu;
        Host.Rejected += ShowReject;
        Menu = new UiContextMenu(escape) { Name = "SlotMenu" };
        Tooltip = new ItemTooltipView();
        Sheet = new CharacterSheet(sheet, text);

        // The sheet, the equipment and the bag, left to right: the panes the trigger cycles.
        var panes = new HBoxContainer { Name = "Panes" };
        panes.AddThemeConstantOverride("separation", 12);
        panes.AddChild(Sheet);
        panes.AddChild(EquipmentPane());
        panes.AddChild(BagPane());
        AddChild(panes);
        AddChild(Tooltip);
        AddChild(Menu);
        CustomMinimumSize = panes.GetCombinedMinimumSize();
        panes.MinimumSizeChanged += () => CustomMinimumSize = panes.GetCombinedMinimumSize();
    }

    public CharacterSheet Sheet { get; private set; } = null!;
    public SlotGrid Bag { get; private set; } = null!;

    public InventoryViewModel Model { get; }
    public SlotHost Host { get; }
    /// <summary>Whether the tooltip compares an item with what is worn.</summary>
    public bool Compare { get; private set; }
    /// <summary>Which <see cref="Filters"/> entry is on. "all" by default.</summary>
    public string Filter { get; private set; }
    public UiContextMenu Menu { get; }
    public ItemTooltipView Tooltip { get; }
    /// <summary>
    /// The yes/no asking before a destruction, or null. Held here because the window
    /// is the thing that must know it is swallowing input.
    /// </summary>
    public ConfirmDialog? PendingConfirm { get; private set; }

    public override WindowSettings Settings
        => WindowFit.ContentSized(base.Settings);
    public override string Title
        => _text.Get("ui.inventory.title");

    public static readonly (string Id, ItemKind[] Kinds)[] Filters =
    [
        ("all", []),
        ("gear", [ItemKind.Gear]),
        ("use", [ItemKind.Consumable]),
        ("material", [ItemKind.Material]),
    ];

    public override void _Ready()
    {
        // Columns meet across the doll, and each row of the right column meets the
        // bag row beside it.
        for (int r = 0; r < LeftColumn.Length; r++)
        {
            _left[r].SetFocusNeighbor(Side.Right, _left[r].GetPathTo(_right[r]));
            _right[r].SetFocusNeighbor(Side.Left, _right[r].GetPathTo(_left[r]));
            // Row r meets bag slot r * 6. With 24 slots and 4 rows that is 0, 6, 12 and 18. The
            // Min keeps a shorter bag from indexing past its last slot.
            var entry = Bag.Slots[Math.Min(r * BagColumns, Bag.Slots.Count - 1)];
            _right[r].SetFocusNeighbor(Side.Right, _right[r].GetPathTo(entry));
            entry.SetFocusNeighbor(Side.Left, entry.GetPathTo(_right[r]));
            if (r > 0)
            {
                _left[r].SetFocusNeighbor(Side.Top, _left[r].GetPathTo(_left[r - 1]));
                _right[r].SetFocusNeighbor(Side.Top, _right[r].GetPathTo(_right[r - 1]));
            }
            if (r < LeftColumn.Length - 1)
            {
                _left[r].SetFocusNeighbor(Side.Bottom, _left[r].GetPathTo(_left[r + 1]));
                _right[r].SetFocusNeighbor(Side.Bottom, _right[r].GetPathTo(_right[r + 1]));
            }
        }
        // The filters spread over the bag's columns: up from any column lands on the
        // matching filter, down from any filter on the bag's first slot, and down from
        // compare on the last slot of the first row.
        for (int c = 0; c < BagColumns; c++)
        {
            var slot = Bag.Slots[c];
            // Multiplying before dividing spreads the filters across the columns. With 4 filters
            // and 6 columns, columns 0 to 5 map to filters 0, 0, 1, 2, 2, 3. Dividing first would
            // give 0 for every column.
            var filter = _filterButtons[Math.Min(c * _filterButtons.Count / BagColumns,
                _filterButtons.Count - 1)];
            slot.SetFocusNeighbor(Side.Top, slot.GetPathTo(filter));
        }
        foreach (var filter in _filterButtons)
            filter.SetFocusNeighbor(Side.Bottom, filter.GetPathTo(Bag.Slots[0]));
        _compareBox.SetFocusNeighbor(Side.Bottom, _compareBox.GetPathTo(Bag.Slots[BagColumns - 1]));

        var rows = Sheet.Rows();
        foreach (var slot in _left)
            slot.SetFocusNeighbor(Side.Left, slot.GetPathTo(rows[0]));
        foreach (var row in rows)
            row.SetFocusNeighbor(Side.Right, row.GetPathTo(_left[0]));
        // Each end row names itself as its neighbour, so up from the first row and down from the
        // last stay in the sheet.
        rows[0].SetFocusNeighbor(Side.Top, rows[0].GetPathTo(rows[0]));
        rows[^1].SetFocusNeighbor(Side.Bottom, rows[^1].GetPathTo(rows[^1]));

        // Walking off a hovered row should not leave its totals showing.
        foreach (var row in rows)
            row.FocusEntered += Sheet.ClearPreview;
    }

    public override void _Input(InputEvent @event)
    {
        // A menu or a confirm has the focus and the screen. The bag behind them answers nothing.
        if (!IsVisibleInTree() || Menu.IsOpen || PendingConfirm is not null)
            return;
        var focus = GetViewport()?.GuiGetFocusOwner();
        // A focus owner outside this window means the input belongs to another window.
        if (focus is null || !IsAncestorOf(focus))
            return;
        if (@event is InputEventJoypadMotion motion && motion.Axis == JoyAxis.TriggerRight)
        {
            // The trigger is an axis, so it fires once on the rising edge and does not
            // fire again until it comes back down.
            bool hot = motion.AxisValue > TriggerPull;
            if (hot && !_triggerHeld) SwitchPane(1);
            // The held flag is updated on every motion event, so a partial release below 0.6
            // re-arms the trigger.
            _triggerHeld = hot;
            // Every right-trigger motion is consumed, not only the one that switches, so the axis
            // reaches nothing else while this window has focus.
            GetViewport().SetInputAsHandled();
            return;
        }
        if (@event is InputEventJoypadButton button && button.Pressed
            && button.ButtonIndex == JoyButton.Y)
        {
            // The event is handled before toggling.
            GetViewport().SetInputAsHandled();
            SetCompare(!Compare);
        }
    }

    /// <summary>
    /// Which pane holds the given control: 0 the equipment, 1 the bag, 2 the sheet,
    /// -1 none of this window.
    /// </summary>
    public int PaneOf(Control? focus)
    {
        if (focus is null || !IsAncestorOf(focus)) return -1;
        // Only the two equipment columns are pane 0. Filters, compare and the bag grid are all
        // pane 1.
        if (focus is ItemSlot s && (_left.Contains(s) || _right.Contains(s))) return 0;
        return Sheet.IsAncestorOf(focus) ? 2 : 1;
    }

    public void SwitchPane(int step)
    {
        // Focus outside the window counts as the equipment pane. The +3 keeps the result
        // non-negative for step -1, since C#'s % keeps the sign: from equipment, (0 - 1 + 3) % 3 =
        // 2, the sheet. Steps below -3 would still go negative.
        int at = (Math.Max(0, PaneOf(GetViewport()?.GuiGetFocusOwner())) + step + 3) % 3;
        Control target = at == 0 ? _left[0] : at == 2 ? Sheet.FirstRow : Bag.Slots[0];
        target.GrabFocus();
    }

    public void SetCompare(bool on)
    {
        Compare = on;
        // Setting the box without its signal keeps Toggled from calling SetCompare again.
        _compareBox.SetPressedNoSignal(on);
        // Re-inspect so the tooltip answers the flip at once rather than on the next focus.
        if (GetViewport()?.GuiGetFocusOwner() is ItemSlot inspected) Inspect(inspected);
    }

    public void SetFilter(string id)
    {
        Filter = id;
        for (int i = 0; i < Filters.Length; i++)
            _filterButtons[i].SetPressedNoSignal(Filters[i].Id == id);
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Array.Find returns a default tuple when no id matches, so Kinds is null. The ?? [] makes
        // an unknown filter id behave like "all".
        var kinds = Array.Find(Filters, f => f.Id == Filter).Kinds ?? [];
        foreach (var slot in Bag.Slots)
            // Dimmed rather than hidden, which keeps the grid from reflowing when a
            // filter goes on and off.
            slot.Dimmed = kinds.Length > 0 && (slot.Item is not { } item
                || Array.IndexOf(kinds, item.Kind) < 0);
    }

    public override void OnShown()
    {
        base.OnShown();
        // This must be set before the deferred focus grab below, so that the first Inspect it
        // causes is the one suppressed.
        _quietFocus = _input?.Device != InputDevice.Gamepad;
        // The grab is deferred so that it runs after OnShown returns.
        Bag.Slots[0].CallDeferred(Control.MethodName.GrabFocus);
        Bind();
        StartFresh();
        Sync();
        ShowHint();
    }

    /// <summary>
    /// Reopening starts clean: the first filter, compare on, no tooltip, menu or
    /// confirm, and the sheet and figure back at rest.
    /// </summary>
    private void StartFresh()
    {
        // The filter is only reset when it differs. SetFilter also updates the buttons and the
        // dimming.
        if (Filter != Filters[0].Id) SetFilter(Filters[0].Id);
        // Compare is set directly rather than through SetCompare, so opening does not re-inspect a
        // slot.
        Compare = true;
        _compareBox.SetPressedNoSignal(true);
        _triggerHeld = false;
        _inspected = null;
        Tooltip.HideTip();
        Menu.Close();
        PendingConfirm = null;
        Host.Attach();
        _status.Text = "";
        _status.RemoveThemeColorOverride("font_color");
        Sheet.ResetView();
        Doll?.ResetPose();
    }

    public override void OnClosed()
    {
        // The cursor belongs to this window's host, so take it back before detaching.
        Host.Cursor.Cancel();
        Menu.Close();
        Tooltip.HideTip();
        PendingConfirm?.Frame?.Close();
        PendingConfirm = null;
        // These undo Bind, so a closed window no longer redraws on model or device changes.
        Model.Changed -= Sync;
        Model.Rejected -= ShowReject;
        if (_input is not null) _input.Changed -= ShowHint;
        Host.Detach();
        base.OnClosed();
    }

    // --- model ----------------------------------------------------------

    private void Bind()
    {
        // Each handler is removed before being added, so showing the window again never subscribes
        // twice. Removing a handler that is not attached does nothing.
        Model.Rejected -= ShowReject;
        Model.Rejected += ShowReject;
        Model.Changed -= Sync;
        Model.Changed += Sync;
        if (_input is null) return;
        _input.Changed -= ShowHint;
        _input.Changed += ShowHint;
    }

    public void RunAction(SlotRef slot, string id)
    {
        var result = id switch
        {
            "split" => Model.SplitHalf(slot),
            "equip" => Model.EquipFrom(slot),
            "unequip" => Model.Unequip(slot),
            "destroy" => ConfirmDestroy(slot),
            "use_kit" => Model.UseRepairKit(slot),
            _ when id.StartsWith("give:", StringComparison.Ordinal) => Model.Give(slot, id),
            _ => MoveResult.Accepted,
        };
        if (result.Ok) return;
        // A refused action shakes the source and says why, the same as a refused drag.
        if (Host.Find(slot) is { } source) { source.FlashRejected(); ShowReject(result.RejectKey); }
    }

    public string StateText()
    {
        string focused = GetViewport()?.GuiGetFocusOwner() is ItemSlot s ? $"{s.Slot}" : "-";
        string carry = Host.Cursor.From?.ToString() ?? "-";
        string menu = Menu.IsOpen ? string.Join(",", Menu.ActionIds) : "-";
        string dimmed = string.Join(",", Bag.Slots.Where(s => s.Dimmed).Select(s => s.Slot.Index));
        int pane = PaneOf(GetViewport()?.GuiGetFocusOwner());
        return $"{Model.StateText()} | focus={focused} pane={pane} carry={carry} reject={(Host.LastReject.Length > 0 ? Host.LastReject : "-")} menu={menu} "
            + $"compare={(Compare ? "on" : "off")} filter={Filter} dimmed={(dimmed.Length > 0 ? dimmed : "-")} tooltip={Tooltip.StateText()}";
    }

    // --- layout ---------------------------------------------------------

    /// <summary>Equipment indices reading top to bottom down each side.</summary>
    private static readonly int[] LeftColumn = [0, 1, 2, 4];
    private static readonly int[] RightColumn = [5, 3, 6, 7, 8];
    public const float SlotSize = 72f;
    /// <summary>
    /// The bag's column count, and <em>fixed</em> across widths. Divides every inventory
    /// size there is (24), which keeps the last row full at each.
    /// </summary>
    private const int BagColumns = 6;

    public DollView? Doll { get; private set; }
    /// <summary>The local player's current look, or null before it is spawned.</summary>
    public Func<Appearance?>? DollLook { get; set; }

    /// <summary>The equipment title over two slot columns with the figure between them.</summary>
    private Control EquipmentPane()
    {
        var pane = new VBoxContainer { Name = "Equipment" };
        pane.AddChild(new Label
        {
            Name = "EquipmentTitle",
            Text = _text.Get("ui.inventory.equipment"),
            ThemeTypeVariation = "SectionHead",
        });
        var doll = new HBoxContainer { Name = "Doll" };
        doll.AddThemeConstantOverride("separation", 6);
        pane.AddChild(doll);
        doll.AddChild(EquipColumn("Left", LeftColumn, _left));
        // The figure stands in the well between the columns.
        var well = new PanelContainer
        {
            Name = "DollWell",
            CustomMinimumSize = new Vector2(132, 0),
            ThemeTypeVariation = "ReadoutWell",
        };
        Doll = new DollView(() => DollLook?.Invoke(), _text.Get("ui.inventory.doll"));
        well.AddChild(Doll);
        doll.AddChild(well);
        doll.AddChild(EquipColumn("Right", RightColumn, _right));
        return pane;
    }

    private VBoxContainer EquipColumn(string name, int[] indices, List<ItemSlot> into)
    {
        var column = new VBoxContainer { Name = name };
        column.AddThemeConstantOverride("separation", 4);
        foreach (int eq in indices)
        {
            var slot = new ItemSlot(Host, InventoryViewModel.Equip(eq))
            {
                CustomMinimumSize = new Vector2(SlotSize, SlotSize),
            };
            into.Add(slot);
            column.AddChild(slot);
        }
        return column;
    }

    private Control BagPane()
    {
        var pane = new VBoxContainer { Name = "BagPane" };
        _bagTitle.ThemeTypeVariation = "SectionHead";
        pane.AddChild(_bagTitle);
        var filters = new HBoxContainer { Name = "Filters" };
        filters.AddThemeConstantOverride("separation", 4);
        var group = new ButtonGroup();
        foreach (var (id, _) in Filters)
        {
            var b = new Button
            {
                Name = $"Filter_{id}",
                Text = _text.Get($"ui.inventory.filter.{id}"),
                ToggleMode = true,
                ButtonGroup = group,
                ButtonPressed = id == "all",
            };
            // The chosen filter is drawn with the chrome's own chosen plate.
            ChosenPlate.Apply(b);
            b.Pressed += () => SetFilter(id);
            _filterButtons.Add(b);
            filters.AddChild(b);
        }
        // The spacer pushes the compare box to the far end of the filter row.
        filters.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        _compareBox = new CheckButton
        {
            Name = "Compare",
            Text = _text.Get("ui.inventory.compare"),
            ButtonPressed = true,
        };
        _compareBox.Toggled += SetCompare;
        filters.AddChild(_compareBox);
        pane.AddChild(filters);
        // The 24 and the 6 must stay in step with BagColumns and with the 24 shown in the title in
        // Sync. The focus wiring in _Ready indexes the grid by BagColumns.
        Bag = new SlotGrid(Host, "bag", 24, 6, SlotSize);
        Bag.AddThemeConstantOverride("h_separation", 4);
        Bag.AddThemeConstantOverride("v_separation", 4);
        pane.AddChild(Bag);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A tiny minimum width lets the hint wrap instead of widening the pane.
        _hint.CustomMinimumSize = new Vector2(1, 0);
        pane.AddChild(_status);
        pane.AddChild(_hint);
        return pane;
    }

    // --- refresh --------------------------------------------------------

    private void Sync()
    {
        _bagTitle.Text = _text.Get("ui.inventory.bag", Model.BagUsed, 24);
        // A reject message stays up until the host's LastReject is empty.
        if (Host.LastReject.Length == 0) _status.Text = "";
        ApplyFilter();
        // An open tooltip is rebuilt so it follows the change.
        if (Tooltip.Visible && _inspected is { } shown && GodotObject.IsInstanceValid(shown))
            Inspect(shown);
    }

    /// <summary>
    /// Raises the tooltip for a hovered or focused slot and, for a bag row, the totals
    /// the ghost would have if it were worn.
    /// </summary>
    private void Inspect(ItemSlot? slot)
    {
        // Suppressed once, on the focus the window gives itself on opening when not on
        // the pad. It is consumed in place, so the next inspection reads normally.
        bool suppressed = _quietFocus;
        _quietFocus = false;
        // The inspected slot is cleared first, so Sync does not rebuild a tip that this call
        // hides.
        _inspected = null;
        var item = slot?.Item;
        // No tooltip is shown while the context menu is open.
        if (item is null || Menu.IsOpen || suppressed)
        {
            Tooltip.HideTip();
            Sheet.ClearPreview();
            return;
        }
        _inspected = slot;
        var worn = Model.EquippedFor(item);
        var rows = ItemTooltipInfo.Shipped.Add(
            ItemTooltipRows.Build(item, worn, _text, Compare), item, _text);
        bool placeholder;
        Tooltip.Show(rows, TipAnchor(slot!), Host.Icons?.For(item, 128,
            out placeholder));
        // The stat preview is only for bag items that can be worn (non-empty EquipSlot). Equipment
        // slots and plain items clear it.
        if (slot!.Slot.Container == "bag" && item.EquipSlot.Length > 0)
            Sheet.Preview(_text.Get(item.NameKey), StatDeltas.Between(item, worn));
        else Sheet.ClearPreview();
    }

    /// <summary>Equipment slots anchor on themselves, bag slots on their row across the whole window.</summary>
    private Rect2 TipAnchor(ItemSlot slot)
    {
        var rect = slot.GetGlobalRect();
        if (slot.Slot.Container != "bag") return rect;
        var window = GetGlobalRect();
        // Example: a window at x 100 and 800 wide, with a bag slot at y 300 and 72 high, gives the
        // rect (100, 300, 800, 72).
        return new Rect2(window.Position.X, rect.Position.Y, window.Size.X, rect.Size.Y);
    }

    /// <summary>
    /// Opens the slot's actions, with a quick-slot bind where the HUD takes the item.
    /// </summary>
    private void OpenMenu(ItemSlot slot)
    {
        Tooltip.HideTip();
        var actions = Model.Actions(slot.Slot).Select(a => new ContextAction(
            a.Id,
            // Recipient names for a give, which the view model cannot look up itself.
            a.Id.StartsWith("give:", StringComparison.Ordinal)
                ? _text.Get(a.LabelKey, Model.GiveName(slot.Slot, a.Id))
                : _text.Get(a.LabelKey),
            () => RunAction(slot.Slot, a.Id),
            a.Enabled)).ToList();
        // The bind goes second, after the first action.
        var quick = QuickSlots?.Invoke();
        if (quick is not null && slot.Item is { } binding && quick.CanAssign(binding.Id))
            actions.Insert(Math.Min(1, actions.Count), new ContextAction("quickslot",
                _text.Get("ui.inventory.quickslot"),
                () => OpenQuickSlotMenu(slot, quick, binding.Id)));
        Menu.Open(slot, actions);
    }

    /// <summary>Off until the HUD publishes a set and hands it over.</summary>
    public Func<QuickSlotSet?>? QuickSlots { get; set; }

    /// <summary>The second column of the bind menu: four labelled slots, each overwriting.</summary>
    private void OpenQuickSlotMenu(ItemSlot slot, QuickSlotSet quick, string itemId)
    {
        var actions = new ContextAction[4];
        for (int i = 0; i < 4; i++)
        {
            // A for loop shares one variable across iterations, so the lambda needs its own copy.
            // Capturing i would assign every entry to slot 4.
            int index = i;
            var current = quick.EntryAt(i);
            string held = current is null ? _text.Get("ui.inventory.quickslot_empty")
                : _text.Get(current.LabelKey);
            actions[i] = new ContextAction($"quick{i + 1}",
                _text.Get("ui.inventory.quickslot_n", i + 1, held), () => quick.Assign(index, itemId));
        }
        Menu.Open(slot, actions);
    }

    /// <summary>
    /// Asks before destroying, naming the count for a stack. Without a window
    /// controller to show the dialog it destroys at once.
    /// </summary>
    private MoveResult ConfirmDestroy(SlotRef slot)
    {
        var item = Model.At(slot);
        if (item is null) return MoveResult.Reject("ui.reject.empty");
        // Without a window controller there is nowhere to show the dialog, so the item goes at
        // once.
        if (_windows is null) return Model.Destroy(slot, item.Id);
        string name = _text.Get(item.NameKey);
        string body = item.Count > 1
            ? _text.Get("ui.inventory.destroy_many", item.Count, name)
            : _text.Get("ui.inventory.destroy_one", name);
        var dialog = new ConfirmDialog(_text, "ui.inventory.destroy_title", body,
            "ui.inventory.destroy");
        dialog.Answered += yes =>
        {
            // The pending confirm is cleared on either answer, which lets _Input answer again.
            PendingConfirm = null;
            // The item's id is taken from when the dialog opened, so the destroy targets the item
            // that was named.
            if (yes) Model.Destroy(slot, item.Id);
        };
        PendingConfirm = dialog;
        _windows.SpawnContent(dialog, null);
        // Accepted only means the question is up. No shake or reject message is shown for the
        // destroy itself.
        return MoveResult.Accepted;
    }

    private void ShowHint()
        => _hint.Text = _text.Get(_input?.Device == InputDevice.Gamepad
            ? "ui.inventory.hint_pad" : "ui.inventory.hint");

    /// <summary>The hint as shown, for tests.</summary>
    public string HintText => _hint.Text;

    private void ShowReject(string key)
    {
        _status.Text = _text.Get(key);
        const string bad = "bad";
        // The colour is only applied when the theme defines "bad" under "Tokens". StartFresh
        // removes the override.
        if (HasThemeColor(bad, "Tokens")) _status.AddThemeColorOverride(
            "font_color", GetThemeColor(bad, "Tokens"));
    }
}
