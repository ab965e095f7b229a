/*
 * Runs the shop window. Four page toggles choose which of the model's source lists (stock, bag,
 * buyback or repairs) is turned into Line records, which a keyed row set shows as ItemRow controls
 * beside a detail panel. Every Changed event from the source runs Sync, which rebuilds the rows
 * and then ShowDetail, while _detailIndex and _countValue carry the selected row and amount across
 * rebuilds. Row presses and the Action button both end in one of the Try methods, which ask the
 * model for a block key first and then either show the refusal or call the source. Purchases that
 * need confirming go through a dialog held in PendingConfirm, which also pauses page turning and
 * is closed with the window.
 */
#nullable enable
#pragma warning disable CS1591

using System;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Dialogs;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Vendor;

/// <summary>The shop: tabs to buy, sell, buy back and repair, a list of gear beside a detail
/// panel that owns the amount and the action. Buying back is the same sale undone at what it
/// fetched. A smith leads with repairs and offers to mend everything at once.</summary>
public partial class VendorWindow : WindowContent
{
    readonly ILocalizer _text;
    readonly WindowController? _windows;
    readonly IActiveInput? _input;
    readonly ItemCatalog _items;
    readonly ItemIconAtlas? _icons;
    readonly Button[] _tabs;
    readonly ListDetail _body;
    readonly KeyedRows<Line, ItemRow> _lines;
    readonly Label _detailName;
    readonly Label _detailNote;
    readonly HBoxContainer _stepper;
    readonly Label _count;
    readonly CoinView _total;
    readonly Label _block;
    readonly Label _bagLine;
    readonly CoinView _purse;
    readonly Label _status;
    readonly Label _hint;
    /// <summary>
    /// Whether the right trigger was past TriggerPull on the last axis event, so one pull turns one
    /// page instead of one page per event while held.
    /// </summary>
    bool _triggerHeld;
    /// <summary>
    /// True between OnShown and OnClosed; deferred focus grabs and the refocus after a confirm only
    /// happen while it is set.
    /// </summary>
    bool _shown;
    /// <summary>
    /// Index into _lines.Rows of the row shown in the detail panel, or -1 for none. Every page
    /// builds its rows in the order of its source list, so the same index also picks the entry in
    /// Bag, Buyback or Repairs.
    /// </summary>
    int _detailIndex;
    /// <summary>
    /// The amount in the stepper, kept within 1..MaxCount() each time ShowDetail runs; buyback and
    /// repair overwrite it with the whole line.
    /// </summary>
    int _countValue;

    public VendorWindow(VendorModel model, ILocalizer text, WindowController? windows, IActiveInput? input,
        ItemCatalog? items = null, ItemIconAtlas? icons = null)
    {
        Model = model;
        _text = text;
        _windows = windows;
        _input = input;
        _items = items ?? ItemCatalog.Shipped;
        _icons = icons;
        Name = "VendorWindow";
        _body = new ListDetail(RowWidth, RowHeight, 7, SideWidth);
        // Line.Key is the key the row set uses; NewRow builds a row's controls and events, and
        // FillRow writes a Line's values into it.
        _lines = new KeyedRows<Line, ItemRow>(_body.Rows, l => l.Key, NewRow, FillRow);
        _detailName = new Label { Name = "DetailName", ThemeTypeVariation = "Heading" };
        _detailNote = new Label { Name = "DetailNote", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };
        _stepper = new HBoxContainer { Name = "Stepper" };
        _count = new Label { Name = "Count", CustomMinimumSize = new Vector2(32, 0), HorizontalAlignment = HorizontalAlignment.Center };
        _total = new CoinView(16) { Name = "Total" };
        _block = new Label { Name = "Block", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _bagLine = new Label { Name = "BagLine", ThemeTypeVariation = "LabelMuted" };
        _purse = new CoinView(16) { Name = "Purse" };
        _status = new Label { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };
        _hint = new Label { Name = "Hint", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", Spacing.Default(3));
        // One toggle per page, in Tab order; a shop that does not repair hides that page.
        var tabRow = new HBoxContainer { Name = "Tabs" };
        var group = new ButtonGroup();
        // The array index is cast to Tab, so the four buttons follow the enum order Buy, Sell,
        // Buyback, Repair, which Rebuild's label assignments by index also rely on.
        _tabs = new Button[4];
        for (var i = 0; i < _tabs.Length; i++)
        {
            var tab = (Tab)i;
            // The shared ButtonGroup keeps one toggle pressed at a time.
            _tabs[i] = new Button { Name = "Tab_" + tab, ToggleMode = true, ButtonGroup = group };
            // tab is a fresh local on each loop pass, so each handler captures its own page rather
            // than the last loop value.
            _tabs[i].Pressed += () => SetTab(tab);
            tabRow.AddChild(_tabs[i]);
        }
        _tabs[(int)Tab.Repair].Visible = Model.IsSmith;
        column.AddChild(tabRow);
        FillSide();
        column.AddChild(_body);
        column.AddChild(_status);
        column.AddChild(_hint);
        AddChild(column);
        // The window's minimum size follows the column's, now and whenever the column's minimum
        // changes, so the content-sized window grows with longer text.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();

        // Opens on the first page of Order: Repair for a smith, Buy otherwise. The guard in SetTab
        // cannot skip this call, since no rows exist yet.
        SetTab(Order[0]);
        // Released with the window's bindings when it closes.
        Bindings.On(h => Model.Source.Changed += h, h => Model.Source.Changed -= h, Sync);
        // Refusals reported by the source land in the status line the same way as refusals found
        // locally.
        Bindings.On<string>(h => Model.Source.Rejected += h, h => Model.Source.Rejected -= h, ShowReject);
        // With an input source the hint follows device changes; without one it is written once
        // with the keyboard text.
        if (_input is not null)
            Bindings.On(h => _input.Changed += h, h => _input.Changed -= h, ShowHint);
        else
            ShowHint();
    }

    /// <summary>
    /// Set while a purchase confirm is open; _Input ignores page turns and OnClosed closes the
    /// dialog while it is set.
    /// </summary>
    public ConfirmDialog? PendingConfirm { get; private set; }

    public VendorModel Model { get; }
    public Tab Current { get; private set; }
    public Button Action { get; private set; } = null!;
    public Button RepairAll { get; private set; } = null!;
    public Button Minus { get; private set; } = null!;
    public Button Plus { get; private set; } = null!;

    /// <summary>The last thing the side refused and why, for tests and the assert line.</summary>
    public string? LastReject { get; private set; }

    public override WindowSettings Settings
        => WindowFit.ContentSized(base.Settings);

    /// <summary>
    /// Falls back to the generic title while the model has no shop open.
    /// </summary>
    public override string Title
        => Model.IsOpen ? _text.Get(Model.TitleKey) : _text.Get("ui.vendor.title");

    /// <summary>
    /// Builds the right-hand side once: the detail well with name, note, amount row, Action,
    /// RepairAll and block text, then the bag line and purse plate. It also assigns the Button
    /// properties, which are null until this runs, so it must come before anything that reads them.
    /// </summary>
    void FillSide()
    {
        var column = _body.Side;
        var detail = new PanelContainer { Name = "Detail", ThemeTypeVariation = "ReadoutWell" };
        var lines = new VBoxContainer { Name = "Lines" };
        lines.AddThemeConstantOverride("separation", Spacing.Default(2));
        detail.AddChild(lines);
        lines.AddChild(_detailName);
        lines.AddChild(_detailNote);

        var amount = new HBoxContainer { Name = "Amount" };
        amount.AddThemeConstantOverride("separation", Spacing.Default(3));
        _stepper.AddThemeConstantOverride("separation", Spacing.Default(2));
        Minus = new Button
        {
            Name = "Minus",
            Text = "−",
            CustomMinimumSize = new Vector2(36, 0),
            ThemeTypeVariation = "SecondaryButton",
        };
        Plus = new Button
        {
            Name = "Plus",
            Text = "+",
            CustomMinimumSize = new Vector2(36, 0),
            ThemeTypeVariation = "SecondaryButton",
        };
        Minus.Pressed += () => Step(-1);
        Plus.Pressed += () => Step(1);
        _stepper.AddChild(Minus);
        _stepper.AddChild(_count);
        _stepper.AddChild(Plus);
        amount.AddChild(_stepper);
        // An expanding spacer pushes the total to the right edge; it ignores the mouse so it
        // doesn't catch clicks or hover.
        amount.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                      MouseFilter = Control.MouseFilterEnum.Ignore });
        _total.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        amount.AddChild(_total);
        lines.AddChild(amount);

        Action = new Button { Name = "Action" };
        Action.Pressed += RunAction;
        lines.AddChild(Action);

        RepairAll = new Button
        {
            Name = "RepairAll",
            ThemeTypeVariation = "SecondaryButton",
        };
        // Passes null, the same value ShowDetail hands RepairBlock to decide whether this button
        // is enabled.
        RepairAll.Pressed += () => TryRepair(null);
        lines.AddChild(RepairAll);
        // Explicit focus links keep pad and arrow navigation inside the detail panel: Action leads
        // down to RepairAll and RepairAll back up.
        Action.FocusNeighborBottom = Action.GetPathTo(RepairAll);
        RepairAll.FocusNeighborTop = RepairAll.GetPathTo(Action);

        _block.CustomMinimumSize = new Vector2(1, 0);
        lines.AddChild(_block);

        // Up from Action goes to Plus, and both stepper buttons go down to Action. The left links
        // of Action and Minus are set per selection in ShowDetail.
        Action.FocusNeighborTop = Action.GetPathTo(Plus);
        Plus.FocusNeighborBottom = Plus.GetPathTo(Action);
        Minus.FocusNeighborBottom = Minus.GetPathTo(Action);
        column.AddChild(detail);

        column.AddChild(_bagLine);
        var purse = new PanelContainer { Name = "PursePlate" };
        purse.AddThemeStyleboxOverride("panel", PurseBox());
        purse.Theme = PurseInk();
        var row = new HBoxContainer { Name = "PurseRow" };
        var faded = new Label { Name = "PurseLabel", Text = _text.Get("ui.vendor.purse") };
        faded.ThemeTypeVariation = "LabelMuted";
        faded.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(faded);
        row.AddChild(_purse);
        purse.AddChild(row);
        column.AddChild(purse);
    }

    public override void OnShown()
    {
        base.OnShown();
        _shown = true;
        // Deferred so focus is taken after the current call finishes; FocusFirst itself returns if
        // the window has left the tree by then.
        CallDeferred(MethodName.FocusFirst);
    }

    public override void OnClosed()
    {
        // Cleared first, so an answer handler running during or after the close skips its deferred
        // refocus.
        _shown = false;
        // The merchant's line dies with his window — a confirm left behind would buy from the
        // pane that replaced him.
        PendingConfirm?.Frame?.Close();
        base.OnClosed();
    }

    /// <summary>The right trigger and Tab turn the page forward, Shift-Tab turns it back, while
    /// focus is inside the shop and no confirm is open.</summary>
    public override void _Input(InputEvent @event)
    {
        // Page turns only apply while the shop is visible, no confirm is up and the focused
        // control is one of the shop's descendants.
        if (!IsVisibleInTree() || PendingConfirm is not null) return;
        var focus = GetViewport()?.GuiGetFocusOwner();
        if (focus is null || !IsAncestorOf(focus)) return;
        if (@event is InputEventJoypadMotion axis && axis.Axis == JoyAxis.TriggerRight)
        {
            // Example: a reading of 0.7 after 0.2 counts as a new pull and turns once; further
            // readings above 0.6 only keep _triggerHeld true until the trigger falls back to 0.6
            // or below.
            var pulled = axis.AxisValue > TriggerPull;
            if (pulled && !_triggerHeld) StepTab(1);
            _triggerHeld = pulled;
            // Every right-trigger event is consumed, pulled or not, so nothing else acts on it
            // while focus is in the shop.
            GetViewport().SetInputAsHandled();
            return;
        }
        // Echo repeats are ignored, so holding Tab turns a single page.
        if (@event is InputEventKey { Pressed: true, Echo: false } key
            && key.Keycode == Key.Tab)
        {
            // Marked handled before turning, so the viewport's own Tab focus traversal doesn't
            // also move focus.
            GetViewport().SetInputAsHandled();
            StepTab(key.ShiftPressed ? -1 : 1);
        }
    }

    public void SetTab(Tab tab)
    {
        // Reselecting the current page does nothing unless the page has no rows, in which case it
        // still rebuilds; this lets the constructor's first call and an empty page refresh.
        if (tab == Current && _lines.Rows.Count > 0) return;
        Current = tab;
        // Without the signal, so pressing the toggle here does not fire Pressed and call SetTab
        // again.
        _tabs[(int)tab].SetPressedNoSignal(true);
        // The active page keeps the default button style; the others take the secondary style.
        for (var i = 0; i < _tabs.Length; i++)
            _tabs[i].ThemeTypeVariation = i == (int)tab ? "" : "SecondaryButton";
        // A page change drops the selection and amount; Rebuild then picks row 0, and -1 tells it
        // no row had focus before.
        _detailIndex = -1;
        _countValue = 1;
        Rebuild(-1);
    }

    public void FocusFirst()
    {
        if (!IsInsideTree()) return;
        // Falls back to the current page's toggle when the page has no rows, so focus still lands
        // inside the shop.
        if (_lines.Rows.Count > 0) _lines.Rows[0].GrabFocus();
        else _tabs[(int)Current].GrabFocus();
    }

    void Sync()
    {
        // Changes that arrive while no shop is open leave the rows as they are.
        if (!Model.IsOpen) return;
        // Read before rebuilding, while the old row still holds focus; Rebuild uses it only to
        // tell whether a row had focus.
        var focus = FocusedRow();
        Rebuild(focus);
    }

    /// <summary>
    /// A negative result means focus is not on one of the rows.
    /// </summary>
    int FocusedRow()
        => _lines.IndexOf(GetViewport()?.GuiGetFocusOwner());

    /// <summary>
    /// Rebuilds the whole page from the source: tab labels with counts, purse, bag line, one Line
    /// per entry on the current page, empty message, selection, focus links and detail. focus is
    /// the row that had focus before the change, or -1.
    /// </summary>
    void Rebuild(int focus)
    {
        _tabs[0].Text = _text.Get("ui.vendor.buy");
        _tabs[1].Text = _text.Get("ui.vendor.sell");
        _tabs[2].Text = _text.Get("ui.vendor.buyback", Model.Source.Buyback.Count);
        _tabs[3].Text = _text.Get("ui.vendor.repair_tab", Model.Source.Repairs.Count);
        _purse.SetSilver(Model.Source.Coins);
        // Shows used bag slots out of 24: with BagFree at 5, the text gets 19 and 24.
        _bagLine.Text = _text.Get("ui.vendor.bag", 24 - Model.Source.BagFree, 24);

        // Keys carry a page prefix (b:, s:, r:, bb:), so entries from different pages never share
        // a key when the page switches.
        var lines = new System.Collections.Generic.List<Line>();
        switch (Current)
        {
            case Tab.Buy:
                // Buy rows are Poor when a single unit would be refused for lack of coin and Off
                // once the stock is sold out; Count stays 0, so no x suffix is shown.
                foreach (var line in Model.Source.Stock)
                    lines.Add(new Line($"b:{line.Index}", line.Def, 0, LeftText(line), line.Price,
                                       Model.BuyBlock(line, 1) == "ui.vendor.poor", line.Left == 0));
                break;
            case Tab.Sell:
                // Sell rows show the stack count; items the shop won't buy are marked Off with a
                // note, and every price is clamped to at least 0.
                foreach (var offer in Model.Source.Bag)
                    lines.Add(new Line($"s:{offer.ItemId}", offer.Def, offer.Count,
                                       offer.Sellable ? "" : _text.Get("ui.vendor.will_not_buy"),
                                       Math.Max(0, offer.Price), false, !offer.Sellable));
                break;
            case Tab.Repair:
                // Repair rows carry the RepairLine itself as Wear, which FillRow draws as
                // durability pips; they are Poor when the cost exceeds the purse.
                foreach (var repair in Model.Source.Repairs)
                    lines.Add(new Line($"r:{repair.ItemId}", repair.Def, 0,
                                       _text.Get(repair.Worn ? "ui.vendor.worn" : "ui.vendor.in_bag"),
                                       repair.Cost, repair.Cost > Model.Source.Coins, false, repair));
                break;
            default:
                // The default branch is the Buyback page.
                foreach (var sale in Model.Source.Buyback)
                    lines.Add(new Line($"bb:{sale.ItemId}", sale.Def, sale.Count, "",
                                       sale.Price, sale.Price > Model.Source.Coins, false));
                break;
        }
        _lines.Show(lines);
        var rows = _lines.Rows;
        _body.SetEmpty(rows.Count, Current switch
        {
            Tab.Sell => _text.Get("ui.vendor.empty_sell"),
            Tab.Buyback => _text.Get("ui.vendor.empty_buyback"),
            Tab.Repair => _text.Get("ui.vendor.empty_repair"),
            _ => _text.Get("ui.vendor.empty_buy"),
        });
        // If the rebuilt rows hold focus, the detail follows the focused row rather than the
        // previous index.
        var owner = _lines.IndexOf(GetViewport()?.GuiGetFocusOwner());
        if (owner >= 0) _detailIndex = owner;
        LinkFocus();

        // Keeps the selection inside the new row count; on an empty page this leaves -1.
        if (_detailIndex >= rows.Count) _detailIndex = rows.Count - 1;
        // With rows but no selection, the first row is selected with its default amount, for
        // example the whole stack on the Sell page.
        if (_detailIndex < 0 && rows.Count > 0) { _detailIndex = 0; _countValue = DefaultCount(0); }
        ShowDetail();

        // A sale that left nothing leaves the focused gear to free. The tab itself takes it.
        if (focus >= 0 && rows.Count == 0 && _shown)
            _tabs[(int)Current].CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// -1 gives no note, 0 shows sold out, and any other value shows how many are left.
    /// </summary>
    string LeftText(VendorLine line)
        => line.Left == -1 ? "" : line.Left == 0 ? _text.Get("ui.vendor.sold_out")
                                                 : _text.Get("ui.vendor.left", line.Left);

    /// <summary>A row of gear with its price at the end; focus and hover show it in the detail
    /// panel, a press acts on it.</summary>
    ItemRow NewRow(Line line)
    {
        var row = new ItemRow(RowWidth, RowHeight, IconSize);
        row.AddEnd(new CoinView(16)
        {
            Name = "Price",
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        // Each handler looks up the row's index when it fires rather than capturing one, so the
        // index stays right after rows are added or removed around it.
        row.FocusEntered += () => Inspect(_lines.IndexOf(row));
        row.MouseEntered += () => Inspect(_lines.IndexOf(row));
        row.Pressed += () => Press(_lines.IndexOf(row));
        return row;
    }

    /// <summary>Fills a row with the ware's icon, name, note, wear pips and price.</summary>
    void FillRow(ItemRow row, Line line)
    {
        // The count passed to the catalog is at least 1, since buy and repair lines carry 0.
        var presented = _items.View(line.Def, Math.Max(1, line.Count));
        // Only stacks above one get an " xN" suffix, written with invariant digits.
        var name = _text.Get(presented.NameKey)
                 + (line.Count > 1 ? " x" + line.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        row.Fill(_icons?.For(presented, 40, out _), name, line.Note, line.Off);
        // Old trailing children are removed from the row at once and freed later, so a refreshed
        // row does not show both old and new pips.
        foreach (var old in row.Trailing.GetChildren(false))
        {
            row.Trailing.RemoveChild(old);
            old.QueueFree();
        }
        if (line.Wear is { } wear)
            row.Trailing.AddChild(new DurabilityPips(wear.Durability, wear.Max));
        // The price CoinView added in NewRow is found under Line/Price; StateText reads the same
        // path.
        var price = row.GetNode<CoinView>("Line/Price");
        price.Poor = line.Poor;
        // The price hides only for items the shop refuses on the Sell page; Off rows on other
        // pages keep theirs.
        price.Visible = !line.Off || Current != Tab.Sell;
        price.SetSilver(line.Price);
    }

    void LinkFocus()
    {
        // With no rows, down from any tab goes straight to Action.
        if (_lines.Rows.Count == 0)
        {
            foreach (var t in _tabs) t.FocusNeighborBottom = t.GetPathTo(Action);
            return;
        }
        // Old links are cleared first, so rows moved by a rebuild don't keep a path to a former
        // first or last row.
        foreach (var l in _lines.Rows) l.FocusNeighborTop = l.FocusNeighborBottom = new NodePath();
        var first = _lines.Rows[0];
        foreach (var tab in _tabs) tab.FocusNeighborBottom = tab.GetPathTo(first);
        // Up from the first row returns to the current page's tab.
        first.FocusNeighborTop = first.GetPathTo(_tabs[(int)Current]);
        var last = _lines.Rows[^1];
        // The last row points down to itself, so pressing down there stays on the list.
        last.FocusNeighborBottom = _lines.Rows[^1].GetPathTo(_lines.Rows[^1]);
        // Right goes to Plus when the stepper shows, else to Action; ShowDetail rewrites this
        // after it updates the stepper.
        foreach (var l in _lines.Rows) l.FocusNeighborRight = l.GetPathTo(_stepper.Visible ? Plus : Action);
    }

    void Inspect(int index)
    {
        // Returning on the same index keeps the amount already stepped to when the row is
        // refocused or hovered again.
        if (index == _detailIndex || index < 0 || index >= _lines.Rows.Count) return;
        _detailIndex = index;
        // A different row resets the amount, so moving the mouse over another row resets it too.
        _countValue = DefaultCount(index);
        ShowDetail();
    }

    /// <summary>Selling starts at the whole stack; everything else at one.</summary>
    int DefaultCount(int index)
        => Current == Tab.Sell && index < Model.Source.Bag.Count
            ? Model.Source.Bag[index].Count : 1;

    void Press(int index)
    {
        Inspect(index);
        // On Buy a press only selects the row and moves to the panel; Sell, Repair and Buyback act
        // at once, and Sell takes the whole stack, not the stepped amount.
        switch (Current)
        {
            // Focus goes to Action, or to Plus when Action is disabled; this is skipped while the
            // window is not shown.
            case Tab.Buy when _shown:
                // The amount is beside it.
                (Action.Disabled ? (Control)Plus : Action).GrabFocus();
                break;
            case Tab.Sell when index < Model.Source.Bag.Count:
                TrySell(Model.Source.Bag[index], Model.Source.Bag[index].Count);
                break;
            case Tab.Repair when index < Model.Source.Repairs.Count:
                TryRepair(Model.Source.Repairs[index]);
                break;
            case Tab.Buyback when index < Model.Source.Buyback.Count:
                TryBuyback(Model.Source.Buyback[index]);
                break;
        }
    }

    // ---- the amount -------------------------------------------------------

    void Step(int by)
    {
        // Example: with a stack of 3 on the Sell page, stepping up from 3 stays at 3 and stepping
        // down from 1 stays at 1.
        _countValue = Math.Clamp(_countValue + by, 1, MaxCount());
        ShowDetail();
    }

    /// <summary>
    /// Buy uses what the model allows for that line; Sell uses the size of that bag stack; any
    /// other page, or no selection, gives 1.
    /// </summary>
    int MaxCount()
        => Current == Tab.Buy && Model.Line(_detailIndex) is { } buys ? Model.MaxBuy(buys)
         : Current == Tab.Sell && _detailIndex is >= 0 && _detailIndex < Model.Source.Bag.Count
         ? Model.Source.Bag[_detailIndex].Count : 1;

    void ShowDetail()
    {
        // Clamped again here because a rebuild can shrink the maximum, for example after part of a
        // stack was sold.
        _countValue = Math.Clamp(_countValue, 1, MaxCount());
        var block = "";
        long total = 0;
        uint shown = 0;
        var note = "";
        var verb = "";

        switch (Current)
        {
            // Each case fills the name id, total, block key, note and verb; when no row matches,
            // shown stays 0 and the panel shows nothing chosen.
            case Tab.Buy when Model.Line(_detailIndex) is { } line:
                shown = line.Def;
                total = VendorModel.Total(line, _countValue);
                block = Model.BuyBlock(line, _countValue);
                var left = LeftText(line);
                // The note shows the stock left when it is limited, otherwise the price of one.
                note = left.Length > 0 ? left : _text.Get("ui.vendor.each_price", CoinText.Format(line.Price));
                verb = _text.Get("ui.vendor.buy_n", _countValue);
                break;
            case Tab.Sell when _detailIndex >= 0 && _detailIndex < Model.Source.Bag.Count:
                var offer = Model.Source.Bag[_detailIndex];
                shown = offer.Def;
                block = VendorModel.SellBlock(offer);
                // The sell total comes from the catalog for the chosen amount, and is 0 when the
                // item can't be sold or the vendor is not in the catalog.
                total = offer.Sellable && Model.Catalog.TryVendor(Model.Source.Vendor, out var def)
                    ? Model.Catalog.SellPrice(def, offer.Def, _countValue) : 0;
                if (total < 0) total = 0;
                note = _text.Get("ui.vendor.sell_note", Model.SellBackPercent);
                verb = _text.Get("ui.vendor.sell_n", _countValue);
                break;
            case Tab.Buyback when _detailIndex >= 0 && _detailIndex < Model.Source.Buyback.Count:
                var sale = Model.Source.Buyback[_detailIndex];
                shown = sale.Def;
                total = sale.Price;
                // Buyback takes the sale whole, so the amount is forced to the count that was sold
                // and the total to what it fetched.
                _countValue = sale.Count;
                block = Model.BuybackBlock(sale);
                note = _text.Get("ui.vendor.buyback_note");
                verb = _text.Get("ui.vendor.buy_back");
                break;
            case Tab.Repair when _detailIndex >= 0 && _detailIndex < Model.Source.Repairs.Count:
                var repair = Model.Source.Repairs[_detailIndex];
                shown = repair.Def;
                total = repair.Cost;
                // A repair always covers a single item.
                _countValue = 1;
                block = Model.RepairBlock(repair);
                note = _text.Get(repair.Broken ? "ui.vendor.broken_note" : "ui.vendor.durability_note",
                                 repair.Durability, repair.Max);
                verb = _text.Get("ui.vendor.repair");
                break;
        }

        // The amount only steps for buying and selling; buyback and repair take the line whole.
        var chosen = shown != 0;
        _detailName.Text = chosen ? _text.Get(_items.NameKeyOf(shown)) : _text.Get("ui.vendor.nothing");
        _detailNote.Text = note;
        // "is Tab.Buy or Tab.Sell" is one pattern, so this reads as chosen and (Buy or Sell).
        _stepper.Visible = chosen && Current is Tab.Buy or Tab.Sell;
        RepairAll.Visible = Current == Tab.Repair;
        RepairAll.Text = _text.Get("ui.vendor.repair_all", CoinText.Format(Model.RepairAllCost));
        // RepairAll is enabled only when RepairBlock(null) returns an empty key.
        RepairAll.Disabled = Model.RepairBlock(null).Length > 0;
        _count.Text = _countValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Minus.Disabled = _countValue <= 1;
        Plus.Disabled = _countValue >= MaxCount();
        _total.Visible = chosen;
        _total.SetSilver(total);
        // The total takes the poor style only for a lack-of-coin block; other blocks just disable
        // Action and show their text.
        _total.Poor = block == "ui.vendor.poor";
        Action.Visible = chosen;
        Action.Text = verb;
        Action.Disabled = block.Length > 0;
        _block.Text = block.Length > 0 ? _text.Get(block) : "";
        Tint(_block, "bad");

        // Refreshed here because the stepper's visibility may have just changed.
        foreach (var t in _lines.Rows) t.FocusNeighborRight = t.GetPathTo(_stepper.Visible ? Plus : Action);
        // Left from Action and Minus returns to the selected row, or to the current tab when
        // nothing is selected.
        Action.FocusNeighborLeft = Action.GetPathTo(
            _detailIndex >= 0 && _detailIndex < _lines.Rows.Count
            ? (Control)_lines.Rows[_detailIndex] : _tabs[(int)Current]);
        Minus.FocusNeighborLeft = Minus.GetPathTo(
            _detailIndex >= 0 && _detailIndex < _lines.Rows.Count
            ? (Control)_lines.Rows[_detailIndex] : _tabs[(int)Current]);
    }

    /// <summary>
    /// The Action button's path: unlike a row press, Buy and Sell use the stepped amount.
    /// </summary>
    void RunAction()
    {
        switch (Current)
        {
            case Tab.Buy when Model.Line(_detailIndex) is { } line:
                TryBuy(line, _countValue);
                break;
            case Tab.Sell when _detailIndex >= 0 && _detailIndex < Model.Source.Bag.Count:
                TrySell(Model.Source.Bag[_detailIndex], _countValue);
                break;
            case Tab.Buyback when _detailIndex >= 0 && _detailIndex < Model.Source.Buyback.Count:
                TryBuyback(Model.Source.Buyback[_detailIndex]);
                break;
            case Tab.Repair when _detailIndex >= 0 && _detailIndex < Model.Source.Repairs.Count:
                TryRepair(Model.Source.Repairs[_detailIndex]);
                break;
        }
    }

    void TryBuy(Calrivan.Client.Ui.Vendor.Model.VendorLine line, int count)
    {
        var block = Model.BuyBlock(line, count);
        // A block key is shown in the status line and nothing is sent.
        if (block is { Length: > 0 }) { ShowReject(block); return; }
        var price = VendorModel.Total(line, count);
        // Totals the model doesn't ask about, and hosts with no window controller, buy straight
        // away without a dialog.
        if (!VendorModel.AsksFirst(price) || _windows is null)
        {
            Model.Source.Buy(line.Index, count);
            return;
        }
        var body = _text.Get("ui.vendor.confirm_body",
            _text.Get(_items.NameKeyOf(line.Def)), count, CoinText.Format(price));
        var confirm = new ConfirmDialog(_text, "ui.vendor.confirm_title",
                                        body, "ui.vendor.buy", "ui.cancel");
        // line and count are captured when the dialog opens, so a yes buys what was asked even if
        // the selection has changed since.
        confirm.Answered += yes =>
        {
            PendingConfirm = null;
            if (yes) Model.Source.Buy(line.Index, count);
            // Deferred so focus returns once the answer has been handled, and only while the shop
            // is still shown.
            if (_shown) CallDeferred(MethodName.RefocusAction);
        };
        // Set before spawning, so page turns stop while the dialog is up.
        PendingConfirm = confirm;
        _windows.SpawnContent(confirm, null, true);
    }

    /// <summary>Puts the shop's hand back on the action button, or on the first row when the
    /// button is hidden or off.</summary>
    void RefocusAction()
    {
        if (Action.IsVisibleInTree() && !Action.Disabled) Action.GrabFocus();
        else FocusFirst();
    }

    void TrySell(BagOffer offer, int count)
    {
        // Selling is checked only against the offer itself; the amount goes to the source as
        // given.
        var block = VendorModel.SellBlock(offer);
        if (block is { Length: > 0 }) { ShowReject(block); return; }
        Model.Source.Sell(offer.Slot, count);
    }

    void TryBuyback(VendorSale sale)
    {
        var block = Model.BuybackBlock(sale);
        if (block is { Length: > 0 }) { ShowReject(block); return; }
        Model.Source.BuyBack(sale.Index);
    }

    void ShowReject(string key)
    {
        // The raw key is kept for tests; the status line shows its localized text.
        LastReject = key;        _status.Text = _text.Get(key);
        Tint(_status, "bad");
    }

    void Tint(Label label, string token)
    {
        // Colours the label only when the theme defines the token under the Tokens type; otherwise
        // the label keeps its colour.
        if (HasThemeColor(token, "Tokens"))
            label.AddThemeColorOverride("font_color", GetThemeColor(token, "Tokens"));
    }

    void ShowHint()
    {
        // The pad hint shows only when the active device is a gamepad; with no input source the
        // keyboard hint is used.
        _hint.Text = _text.Get(_input?.Device == InputDevice.Gamepad
            ? "ui.vendor.hint_pad" : "ui.vendor.hint");
    }

    // ---- seam for the bench ----------------------------------------------

    public string StateText()
    {
        // Builds a one-line text of the visible state for tests, ending with the model's own state
        // text.
        var owner = GetViewport()?.GuiGetFocusOwner();
        // Focus reads as row:N for a row, - for none, or the focused node's name.
        var where = _lines.IndexOf(owner) is >= 0 and var at ? "row:" + at
            : owner is null ? "-" : owner.Name.ToString();
        // Each row reads name@price, with ! when the price is marked poor and #n for the pip count
        // of a repair row.
        var rows = string.Join(",", _lines.Rows.Select(r =>
            r.GetNode<Label>("Line/Name").Text + "@"
            + r.GetNode<CoinView>("Line/Price").Text
            + (r.GetNode<CoinView>("Line/Price").Poor ? "!" : "")
            + (r.GetNodeOrNull<DurabilityPips>("Line/Trailing/Pips") is { } p ? "#" + p.Count : "")));
        return $"tab={Current.ToString().ToLowerInvariant()} focus={where}"
            + $" detail={_detailIndex} name={_detailName.Text} count={_countValue}"
            + $" total={_total.Text} action={(Action.Visible ? Action.Text : "-")}"
            + $"{(Action.Disabled ? "(off)" : "")} block={(_block.Text.Length > 0 ? _block.Text : "-")}"
            + $" all={(RepairAll.Visible ? RepairAll.Text + (RepairAll.Disabled ? "(off)" : "") : "-")}"
            + $" purse={_purse.Text} status={(_status.Text.Length > 0 ? _status.Text : "-")}"
            + $" confirm={(PendingConfirm is null ? "-" : "open")}"
            + $" tabs={string.Join("|", _tabs.Where(t => t.Visible).Select(t => t.Text))}"
            + $" rows=[{rows}] | {Model.StateText()}";
    }

    // ---- a smith repairs; everyone else sells -----------------------------

    /// <summary>The tabs the caller sees, in turning order. A smith leads with repairs; every
    /// other shop has no repair tab.</summary>
    public Tab[] Order => Model.IsSmith
        ? new[] { Tab.Repair, Tab.Buy, Tab.Sell, Tab.Buyback }
        : new[] { Tab.Buy, Tab.Sell, Tab.Buyback };

    /// <summary>Turns through the shop's pages in <see cref="Order"/>, wrapping at either end,
    /// and puts focus on the new page.</summary>
    public void StepTab(int step)
    {
        var order = Order;
        // If Current is not in Order, at is -1, so a step forward lands on the first page.
        var at = Array.IndexOf(order, Current);
        // The double modulo wraps negative steps: with three pages, at 0 and step -1 gives (-1 % 3
        // + 3) % 3 = 2, the Buyback page.
        SetTab(order[((at + step) % order.Length + order.Length) % order.Length]);
        FocusFirst();
    }

    /// <summary>The purse plate's well, in the linen the purse is in.</summary>
    static StyleBoxFlat PurseBox()
    {
        var box = new StyleBoxFlat { BgColor = new Color("4a3a22") };
        box.SetCornerRadiusAll(12);
        box.ContentMarginLeft = box.ContentMarginRight = 12;
        box.ContentMarginTop = box.ContentMarginBottom = 10;
        return box;
    }

    /// <summary>Ink for the purse plate, set on parchment.</summary>
    static Theme PurseInk()
        => UiSkin.InkOn(Color.Color8(0xfb, 0xf1, 0xdc)); // PARCH

    void TryRepair(Calrivan.Client.Ui.Vendor.Model.RepairLine? line)
    {
        var block = Model.RepairBlock(line);
        if (block is { Length: > 0 }) { ShowReject(block); return; }
        Model.Source.Repair(line);
    }

    /// <summary>
    /// The numeric values index _tabs and must stay in this order to match the labels Rebuild sets
    /// by index.
    /// </summary>
    public enum Tab { Buy, Sell, Buyback, Repair }

    const float RowWidth = 470;
    const float RowHeight = 52;
    const float IconSize = 40;
    const float SideWidth = 290;
    /// <summary>
    /// The trigger axis value above which _Input counts the right trigger as pulled.
    /// </summary>
    const float TriggerPull = 0.6f;

    /// <summary>
    /// One displayed row. Count 0 means no stack suffix, Poor styles the price for lack of coin,
    /// Off is passed to the row's Fill and hides the price on the Sell page, and Wear adds
    /// durability pips.
    /// </summary>
    sealed record Line(string Key, uint Def, int Count, string Note, long Price, bool Poor,
                       bool Off, RepairLine? Wear = null);
}
