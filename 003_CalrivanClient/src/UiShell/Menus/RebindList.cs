using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.KeyInput;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
/// The rebindable key list, shared by Control ▸ Key Bindings and the
/// standalone Rebind-Keys entry (docs/ui.md §3.1). It owns no scrolling:
/// the hosting tab's panel does. It reads the current bindings from
/// <see cref="IKeyMappingRegistry"/> and holds no state of its own beyond the
/// rendering of <see cref="RebindSession"/> — so reopening the page always
/// shows the live bindings (docs/design.md Q22).
/// </summary>
/// <remarks>
/// Keycaps are Buttons: every row must be reachable by keyboard or pad, and
/// the navigation inputs (menu_down, ui_accept, …) are read by the scroller,
/// not by the row, so arrow keys walk the list for free.
/// </remarks>
public partial class RebindList : VBoxContainer
{
    /// <summary>
    /// The lookups, the strings and the escape hierarchy are fixed at construction. Only
    /// _cancelPushed changes afterwards, and it mirrors what has been pushed onto _escape.
    /// </summary>
    private readonly IKeyMappingRegistry _keys;
    private readonly MenuStrings _text;
    private readonly IEscapeHierarchy? _escape;
    /// <summary>
    /// True while _cancel sits on the escape hierarchy, so SyncCancel pushes it at most once and
    /// removes it only after a push.
    /// </summary>
    private bool _cancelPushed;
    /// <summary>
    /// Stored once so that Push and Remove are always handed the same delegate instance.
    /// </summary>
    private readonly Action _cancel;

    /// <param name="escape">
    /// The host's hierarchy, for dialogs that are rows rather than children of
    /// the overlay — Escape then cancels listening before it closes anything
    /// else. Null in unit fixtures.
    /// </param>
    public RebindList(IKeyMappingRegistry keys, MenuStrings text, IEscapeHierarchy? escape)
    {
        Name = "KeyBindings";
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _escape = escape;
        Session = new RebindSession(keys, text.Get);
        _cancel = Session.CancelListening;
        // Every session change rebuilds the whole list. Render also runs here, before the node is
        // in a tree, which is why it tolerates a null viewport.
        Session.RowsChanged += Render;
        Render();
    }

    /// <summary>The logic seam the events below also drive; exposed for tests.</summary>
    public RebindSession Session { get; }

    /// <summary>Puts a row into Listen mode; its keycap reads "Press a key…".</summary>
    public void Listen(string actionId) => Session.StartListening(actionId);

    /// <summary>Confirms the pending swap-or-keep question with the new key taking the slot.</summary>
    public void Swap() => Session.ConfirmSwap();

    /// <summary>Declines the swap; the old binding stays and the key returns to this page.</summary>
    public void Keep() => Session.KeepOld();

    /// <summary>The observable state as one line, for headless scenes to echo back.</summary>
    public string StateText()
    {
        var lines = new List<string> { $"listening={Session.Listening ?? "-"}", $"pending={Session.Pending?.OtherId ?? "-"}", $"notice={Session.Notice ?? "-"}" };
        foreach (var row in Session.Rows)
            lines.Add($"{row.ActionId}={_keys.KeyDisplayName(row.Binding)}");
        return string.Join(' ', lines);
    }

    public override void _Input(InputEvent @event)
    {
        // Capture applies only while a row is listening and this page is visible, so a hidden page
        // never swallows keys.
        if (Session.Listening is null || !IsVisibleInTree())
            return;
        // Escape is left unhandled on purpose. Consuming it here would offer it as a binding and
        // the host could never cancel.
        if (@event is InputEventKey { Keycode: Key.Escape } or InputEventKey { PhysicalKeycode: Key.Escape })
            return; // Escape belongs to the host's hierarchy — it cancels listening first
        if (@event is InputEventMouseButton { Pressed: true })
        {
            Session.CancelListening(); // a click ends capture and is not itself a binding
            // Marking the click handled in _Input keeps it from reaching a GUI control, so it
            // cannot also press a keycap or Reset.
            GetViewport().SetInputAsHandled();
            return;
        }
        // Mouse motion and joypad events pass through. The pad column cannot be rebound here.
        if (@event is not InputEventKey)
            return;
        Session.OfferEvent(@event);
        // Consumed so the captured key does not also navigate the menu or trigger an action.
        GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // Leaving the tree ends capture, so a closed page never resumes listening. SyncCancel can
        // then drop the Escape entry once nothing is pending.
        Session.CancelListening();
        SyncCancel();
    }

    private void Render()
    {
        var focused = GetViewport()?.GuiGetFocusOwner();
        // Focus is remembered by node name, which stays stable per action id ("Key_jump",
        // "Reset_jump"), because the node itself is about to be freed.
        var focusedRow = focused is not null && IsAncestorOf(focused) ? focused.Name.ToString() : null;
        foreach (var child in GetChildren())
        {
            // Detached before QueueFree so the old rows leave at once. Otherwise the new rows'
            // names would collide, be auto-renamed, and the focus lookup below would miss them.
            RemoveChild(child);
            child.QueueFree();
        }

        string? group = null;
        foreach (var row in Session.Rows)
        {
            // A heading is emitted on every change of GroupId. Rows must arrive grouped, or a
            // group's heading repeats. An empty id is headed "Other", and a missing group name
            // falls back to the id.
            if (row.GroupId != group)
            {
                group = row.GroupId;
                AddChild(new Label
                {
                    Name = $"Group_{(group.Length == 0 ? "other" : group)}",
                    Text = group.Length == 0 ? _text.Get("Other") : _keys.GroupName(group) ?? group,
                    ThemeTypeVariation = "Heading",
                });
            }
            AddRow(row);
        }
        SyncCancel(); // a re-render (a pending swap appearing) can change it
        // owned is false because nodes built in code have no Owner and would never match. The grab
        // is deferred until the rebuilt rows are ready.
        if (focusedRow is not null && FindChild(focusedRow, true, false) is Control back)
            back.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void AddRow(RebindRow row)
    {
        var mapping = _keys.Mapping(row.ActionId);
        var line = new HBoxContainer { Name = $"Row_{row.ActionId}" };
        line.AddChild(new Label
        {
            Name = "Action",
            Text = _keys.ActionDisplayName(row.ActionId),
            TooltipText = mapping is null ? "" : _text.Get(mapping.Description),
            MouseFilter = Control.MouseFilterEnum.Pass,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        });
        var listening = Session.Listening == row.ActionId;
        var pad = _keys.PadBinding(row.ActionId);
        // A fixed action with no key but a pad button reads "Gamepad only" instead of an empty
        // keycap name.
        var lockedPad = !row.Rebindable && row.Binding.Kind == BindingKind.None && pad.Kind != BindingKind.None;
        var key = new Button
        {
            Name = $"Key_{row.ActionId}",
            Text = listening ? _text.Get("Press a key...")
                : lockedPad ? _text.Get("Gamepad only")
                : _keys.KeyDisplayName(row.Binding),
            Disabled = !row.Rebindable,
            // The listening keycap lifts primary — the one immediate cue that
            // the game is waiting on a key (docs/ui.md §1 on input origin).
            ThemeTypeVariation = listening ? "" : "SecondaryButton",
            CustomMinimumSize = new Vector2(160, 0),
            TooltipText = row.Clashes.Count == 0 ? "" : _text.Get("Also bound to {0}", string.Join(", ", row.Clashes)),
        };
        // The handlers capture the action id, not the row record.
        var id = row.ActionId;
        key.Pressed += () => Session.StartListening(id);
        line.AddChild(key);
        // The pad column is informative only — the gamepad is one static
        // Action → Button table the game shares with no menu.
        line.AddChild(new Label
        {
            Name = "Pad",
            Text = pad.Kind == BindingKind.None ? "" : _keys.KeyDisplayName(pad),
            CustomMinimumSize = new Vector2(120, 0),
        });
        // Reset is disabled on defaults AND on unrebindable rows — the unified
        // MenuScroller would otherwise stop at it, trapping the keyboard thumb
        // on a dead cell with no escape except Back.
        var reset = new Button
        {
            Name = $"Reset_{row.ActionId}",
            Text = _text.Get("Reset"),
            ThemeTypeVariation = "SecondaryButton",
            Disabled = !row.Rebindable || row.IsDefault,
        };
        reset.Pressed += () => Session.Reset(id);
        line.AddChild(reset);
        AddChild(line);
        // Only the row currently capturing is scrolled into view.
        if (listening)
            ShowInScroll(line);
        // On the listening row the session notice replaces the clash line. The two never show
        // together.
        if (listening && Session.Notice is { } notice)
            AddChild(new Label { Name = $"Notice_{id}", Text = _text.Get(notice), ThemeTypeVariation = "LabelMuted" });
        else if (row.Clashes.Count > 0)
            AddChild(new Label { Name = $"Clash_{id}", Text = _text.Get("Also bound to {0}", string.Join(", ", row.Clashes)), ThemeTypeVariation = "LabelMuted" });
        // The swap question sits directly under the row being rebound.
        if (Session.Pending is { } pending && pending.ActionId == id)
            AddSwap(pending);
    }

    private void AddSwap(PendingSwap pending)
    {
        var line = new HBoxContainer { Name = $"Swap_{pending.ActionId}" };
        line.AddChild(new Label
        {
            Name = "Question",
            Text = _text.Get("{0} is already bound to {1}.", _keys.KeyDisplayName(pending.Binding), _keys.ActionDisplayName(pending.OtherId)),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        });
        var swap = new Button { Name = "SwapThem", Text = _text.Get("Swap them") };
        swap.Pressed += Session.ConfirmSwap;
        var keep = new Button { Name = "KeepOld", Text = _text.Get("Keep the old binding"), ThemeTypeVariation = "SecondaryButton" };
        keep.Pressed += Session.KeepOld;
        // Keep is added first and so sits left, but focus goes to Swap.
        line.AddChild(keep);
        line.AddChild(swap);
        AddChild(line);
        swap.CallDeferred(Control.MethodName.GrabFocus);
        ShowInScroll(line);
    }

    /// <summary>
    /// Keeps a freshly opened capture and its question inside the tab's
    /// scrolling panel — a mid-list row would otherwise sit below the viewport
    /// while the left column stays in place. Deferred, because the panel
    /// re-measures this host during the same-frame layout pass and a
    /// synchronous scroll would be reset by it.
    /// </summary>
    private async Task ShowInScroll(Control line)
    {
        // Scrolling applies only when the direct parent is a ScrollContainer that is in the tree.
        if (GetParent() is not ScrollContainer scroll || !IsInsideTree())
            return;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // A re-render during the awaited frame may have freed the line or the panel, so both are
        // rechecked.
        if (GodotObject.IsInstanceValid(scroll) && GodotObject.IsInstanceValid(line) && line.IsInsideTree())
            scroll.EnsureControlVisible(line);
    }

    /// <summary>Escape's last priority: cancel listening instead of closing the page.</summary>
    private void SyncCancel()
    {
        // The cancel entry is wanted while a capture or a swap question is open, and only while in
        // the tree.
        var want = (Session.Listening is not null || Session.Pending is not null) && IsInsideTree();
        // Only a change of state touches the hierarchy. With no hierarchy this is a no-op, and
        // _cancelPushed stays false.
        if (want == _cancelPushed || _escape is null)
            return;
        if (want) _escape.Push(_cancel);
        else _escape.Remove(_cancel);
        _cancelPushed = want;
    }
}
