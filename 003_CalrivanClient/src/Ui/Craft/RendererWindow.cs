using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft;

/// <summary>
/// Give(s) -> Want: the renderer's ONE action. Two columns — every grade-3
/// part stack you hold, and the hunted parts of its tier it can be turned
/// into — above the box's own message and dismissal.
/// </summary>
public partial class RendererWindow : WindowContent
{
    public Button Done { get; private set; }

    // A named width, not an incidental one: each pane's floor.
    private const float ColumnWidth = 230f;

    private readonly ICraftSource _source;
    private readonly uint _npc;
    private readonly ILocalizer _text;
    private readonly IActiveInput _input;
    private readonly ItemCatalog _items;

    private readonly VBoxContainer _gives = new() { Name = "Gives" };
    private readonly VBoxContainer _wants = new() { Name = "Wants" };
    private readonly Label _empty = new() { Name = "Empty", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(ColumnWidth, 0) };
    private readonly Label _noWant = new() { Name = "NoWant", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(ColumnWidth, 0) };
    private readonly Label _status = new() { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 24) };
    private readonly Label _hint = new() { Name = "Hint", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };
    private readonly List<(Button Row, BagStack Stack)> _giveRows = new();
    private readonly List<(Button Row, uint Def)> _wantRows = new();

    /// Signature of what the columns show: rows are rebuilt only on change,
    /// so an open renderer does not churn while polled.
    private string _shownBag = "";

    /// The give the want column belongs to. Highlighted so the choice made is
    /// always visible.
    private uint _picked;

    /// Reject count already surfaced, so each reject is shown once.
    private int _rejectsSeen;

    /// The last swap that went through, reported once.
    private (uint Given, uint Received)? _sent;

    public RendererWindow(ICraftSource source, uint npc, ILocalizer text, IActiveInput? input = null, ItemCatalog? items = null)
    {
        _source = source;
        _npc = npc;
        _text = text;
        _input = input;
        _items = items ?? ItemCatalog.Shipped;
        // Starting from the source's current count means rejects that happened before this window
        // opened are never shown here.
        _rejectsSeen = source.Rejects;

        Name = "RendererWindow";
        WindowTag = "renderer";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", Spacing.Default(2));
        AddChild(column);

        // The intro, worded after the grade. WordSmart and a floor: a narrow
        // field wraps, never clips word parts.
        column.AddChild(new Label
        {
            Name = "Intro",
            Text = text.Get("ui.render.intro", 3),
            ThemeTypeVariation = "LabelMuted",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(460, 0),
        });

        // Two panes side by side: what is OFFERED and what that offer BUYS.
        var panes = new HBoxContainer { Name = "Panes" };
        panes.AddThemeConstantOverride("separation", Spacing.Default(4));
        column.AddChild(panes);

        panes.AddChild(Pane("GivePane", text.Get("ui.render.give", 3), _gives, _empty));
        panes.AddChild(Pane("WantPane", text.Get("ui.render.want"), _wants, _noWant));

        column.AddChild(_status);

        Done = new Button { Name = "Done", Text = text.Get("ui.render.close"), ThemeTypeVariation = "SecondaryButton", SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
        // Frame may be null when the content is not hosted, and the press then does nothing.
        Done.Pressed += () => Frame?.Close();
        column.AddChild(Done);

        // The hint follows the active input device.
        column.AddChild(_hint);

        Sync();
        ShowHint();
        if (_input is not null)
            Bindings.On(h => _input.Changed += h, h => _input.Changed -= h, ShowHint);

        // The window's minimum follows the column's.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        // Kept in step, so rows added or dropped later still resize the window to fit.
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    /// A header over one relationship's rows and its empty message.
    private static VBoxContainer Pane(string name, string head, VBoxContainer rows, Label empty)
    {
        var pane = new VBoxContainer { Name = name, CustomMinimumSize = new Vector2(ColumnWidth, 0) };
        pane.AddThemeConstantOverride("separation", Spacing.Default(1));
        pane.AddChild(new Label { Name = "Head", Text = head, ThemeTypeVariation = "SectionHead" });
        rows.AddThemeConstantOverride("separation", Spacing.Default(1));
        pane.AddChild(rows);
        if (empty is not null) pane.AddChild(empty); // reused row; rows go via Drop
        return pane;
    }

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);
    public override string Title => _text.Get("ui.render.title");
    public uint Npc => _npc;

    public override void OnShown()
    {
        base.OnShown();
        CallDeferred(nameof(FocusFirst));
    }

    /// Lands on the picked give's row; with nothing to give, on Done.
    public void FocusFirst()
    {
        // FocusFirst runs deferred and from Sync, and the window may already have left the tree by
        // then.
        if (!IsInsideTree()) return;
        int match = _giveRows.FindIndex(r => r.Stack.Def == _picked);
        if (match >= 0) _giveRows[match].Row.GrabFocus();
        else Done.GrabFocus();
    }

    public override void _Process(double delta)
    {
        // Polled every tenth frame. When the signature has not changed, Sync does no row work.
        if (Engine.GetProcessFrames() % 10 == 0) Sync();
    }

    /// Every grade-3 STACK held: an entry per row, not per definition — each
    /// one is a separate Render offer, and the player picks the one they mean
    /// to give.
    private List<BagStack> Givable()
    {
        var result = new List<BagStack>();
        foreach (BagStack stack in _source.Bag)
        {
            if (stack.ItemId != 0) continue;
            // A stack of two is never listed, because the intro and give header are worded with
            // the same 3.
            if (stack.Count < 3) continue;   // three or more required
            if (_items.TryGet(stack.Def, out ItemDef def) && def.Grade == MaterialGrade.Rare) result.Add(stack);
        }
        return result;
    }

    /// What a given part can become: every OTHER rare part of its PartTier
    /// the player hunts.
    private List<uint> Wanted(uint give)
    {
        var result = new List<uint>();
        if (!_items.TryGet(give, out ItemDef itemGiven)) return result;
        foreach (ItemDef part in _items.RareParts)
            if (part.Hash != give && part.PartTier == itemGiven.PartTier && _source.IsHunted(part.Hash))
                result.Add(part.Hash);
        return result;
    }

    private void Sync()
    {
        var gives = Givable();
        // The key joins each givable stack's slot, def and count with the hunted rare hashes, e.g.
        // "4:17x5|21,33". A change in what is hunted therefore rebuilds the want column too.
        string signature = string.Join(",", gives.Select(s => $"{s.Slot}:{s.Def}x{s.Count}"))
            + "|" + string.Join(",", _items.RareParts.Where(d => _source.IsHunted(d.Hash)).Select(d => d.Hash));

        // A new reject is surfaced once, and drops any pending done-line.
        if (_source.Rejects != _rejectsSeen) { _rejectsSeen = _source.Rejects; if (_source.LastReject.Length > 0) _status.Text = _text.Get(_source.LastReject); _sent = null; }

        // The reject check runs before this early return, so a reject still surfaces when the bag
        // has not changed.
        if (signature == _shownBag) return;
        // Read before the rebuild, because Drop frees the focused row and focus would be lost.
        bool wantFocused = _wantRows.Any(r => r.Row.HasFocus());
        _shownBag = signature;

        // The done-line is reported once, with the rebuild the swap causes.
        if (_sent is { } sent)
        {
            // Shown in the Sync whose signature changed after the send. If the bag never changes,
            // the line never appears.
            _status.Text = _text.Get("ui.render.done", 3, PartName(sent.Given), PartName(sent.Received));
            _sent = null;
        }

        // Re-anchor the selection to a row that still exists.
        if (gives.All(s => s.Def != _picked)) _picked = gives.Count > 0 ? gives[0].Def : 0u;

        // The re-anchor above must come first, since ShowGives presses rows by _picked. ShowGives
        // must come before ShowWants, because LinkColumns indexes the new give rows.
        ShowGives(gives);
        ShowWants();

        // Cleared as well as hidden, so StateText and layout never carry a stale message.
        _empty.Text = gives.Count == 0 ? _text.Get("ui.render.none", 3) : "";
        _empty.Visible = gives.Count == 0;

        // The focused row was just dropped — re-home focus in the pane it
        // was in.
        if (!IsInsideTree()) return;
        if (wantFocused && _wantRows.Count > 0) _wantRows[0].Row.GrabFocus();
        else FocusFirst();
    }

    /// Drops a row: removed from its parent at once, so a fresh row can take
    /// its name in the same frame, then freed.
    private static void Drop(Node parent, Node row)
    {
        parent.RemoveChild(row);
        row.QueueFree();
    }

    private string PartName(uint def) => _text.Get(_items.NameKeyOf(def));

    private void ShowGives(List<BagStack> gives)
    {
        foreach ((Button row, _) in _giveRows) Drop(_gives, row);

        _giveRows.Clear();
        foreach (BagStack stack in gives)
        {
            // The invariant index keeps names as Give0, Give1 and so on in every culture.
            // StateText and focus lookups report these names.
            var row = new Button { Name = $"Give{_giveRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}", ToggleMode = true, Alignment = HorizontalAlignment.Left, Text = _text.Get("ui.render.stack", PartName(stack.Def), stack.Count), ButtonPressed = stack.Def == _picked };
            BagStack sent = stack;
            row.Pressed += () => Pick(sent);
            _gives.AddChild(row);
            _giveRows.Add((row, sent));
        }
        for (int i = 0; i < _giveRows.Count; i++)
        {
            // The modulo wraps the column. With 3 rows, row 0's top is (0+3-1)%3 = 2 and row 2's
            // bottom is 0. A single row points to itself. An empty list skips the loop, so there
            // is no modulo by zero.
            _giveRows[i].Row.FocusNeighborTop = _giveRows[i].Row.GetPathTo(_giveRows[(i + _giveRows.Count - 1) % _giveRows.Count].Row);
            _giveRows[i].Row.FocusNeighborBottom = _giveRows[i].Row.GetPathTo(_giveRows[(i + 1) % _giveRows.Count].Row);
            // Left points back at the row itself, so focus never leaves the give column on that
            // side.
            _giveRows[i].Row.FocusNeighborLeft = _giveRows[i].Row.GetPathTo(_giveRows[i].Row);
        }
    }

    private void ShowWants()
    {
        foreach ((Button row, _) in _wantRows) Drop(_wants, row);

        _wantRows.Clear();
        // A _picked of 0 means nothing is givable. The want pane stays empty and its message is
        // blank, leaving the give pane's message to explain.
        var wants = _picked != 0 ? Wanted(_picked) : new List<uint>();
        _noWant.Text = _picked != 0 && wants.Count == 0 ? _text.Get("ui.render.none_hunted") : "";
        _noWant.Visible = _noWant.Text.Length > 0;
        foreach (uint def in wants)
        {
            var row = new Button { Name = $"Want{_wantRows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}", Alignment = HorizontalAlignment.Left, Text = PartName(def) };
            uint want = def;
            row.Pressed += () => Send(want);
            _wants.AddChild(row);
            _wantRows.Add((row, def));
        }
        LinkColumns();
    }

    /// Wants wrap up and down among themselves; Left from any want goes to
    /// the picked give; Right from every give goes to the first want.
    private void LinkColumns()
    {
        // This is -1 when _picked is 0 or has no row. Left then stays on the want row itself.
        int picked = _giveRows.FindIndex(r => r.Stack.Def == _picked);
        for (int i = 0; i < _wantRows.Count; i++)
        {
            _wantRows[i].Row.FocusNeighborTop = _wantRows[i].Row.GetPathTo(_wantRows[(i + _wantRows.Count - 1) % _wantRows.Count].Row);
            _wantRows[i].Row.FocusNeighborBottom = _wantRows[i].Row.GetPathTo(_wantRows[(i + 1) % _wantRows.Count].Row);
            _wantRows[i].Row.FocusNeighborLeft = _wantRows[i].Row.GetPathTo(picked >= 0 ? _giveRows[picked].Row : _wantRows[i].Row);
            // Right is held on the row, because the want column is the rightmost pane.
            _wantRows[i].Row.FocusNeighborRight = _wantRows[i].Row.GetPathTo(_wantRows[i].Row);
        }
        // With no wants, Right from a give stays put instead of jumping elsewhere.
        foreach ((Button row, _) in _giveRows) row.FocusNeighborRight = row.GetPathTo(_wantRows.Count > 0 ? _wantRows[0].Row : row);
    }

    private void Pick(BagStack stack)
    {
        // Selection is by Def, so every stack of that Def shows pressed and they share one want
        // column.
        _picked = stack.Def;
        // Only the picked give stays pressed.
        foreach ((Button row, BagStack s) in _giveRows) row.SetPressedNoSignal(s.Def == _picked);
        ShowWants();
        _status.Text = "";
        // Hop into the want column.
        if (_wantRows.Count > 0) _wantRows[0].Row.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// Gives the presenter/test a stable read of the open state.
    public string StateText()
    {
        var f = GetViewport()?.GuiGetFocusOwner() as Button;
        // Only this window's own buttons are reported. Focus anywhere else reads as "-".
        string focus = f is not null && (f == Done || _giveRows.Any(r => r.Row == f) || _wantRows.Any(r => r.Row == f)) ? f.Name : "-";
        int picked = _giveRows.FindIndex(r => r.Stack.Def == _picked);
        string gives = string.Join(",", _giveRows.Select(r => $"{r.Row.Name}:{r.Row.Text}"));
        string wants = string.Join(",", _wantRows.Select(r => $"{r.Row.Name}:{r.Row.Text}"));
        return $"focus={focus} gives=[{gives}] picked={(picked >= 0 ? "Give" + picked.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-")} wants=[{wants}] "
            + $"status={(_status.Text.Length > 0 ? _status.Text : "-")} empty={(_empty.Visible ? _empty.Text : "-")} nowant={(_noWant.Visible ? _noWant.Text : "-")}";
    }

    private void Send(uint want)
    {
        // The first row holding the picked Def supplies the slot that is sent.
        int picked = _giveRows.FindIndex(r => r.Stack.Def == _picked);
        if (picked < 0) return;

        BagStack give = _giveRows[picked].Stack;
        // _sent is set only when Render accepts. A reject seen by a later Sync clears it, so the
        // done-line never follows a refusal.
        _status.Text = "";
        // Reported once the bag shows the swap.
        if (_source.Render(_npc, give.Slot, give.Def, want)) _sent = (give.Def, want);
        Sync(); // show the new bag state without waiting for the 10-frame poll
    }

    private void ShowHint()
    {
        _hint.Text = _text.Get(_input?.Device == InputDevice.Gamepad ? "ui.render.hint_pad" : "ui.render.hint");
    }
}
