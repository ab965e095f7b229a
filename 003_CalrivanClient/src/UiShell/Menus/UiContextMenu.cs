using Godot;
using System;
using System.Collections.Generic;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Menus;

/// Everything you can do to one slot or one stack: one button per action, drawn on a panel
/// beside the control the menu was opened from.
public partial class UiContextMenu : PanelContainer
{
    private readonly IEscapeHierarchy? _escape;
    private readonly VBoxContainer _column;
    private Control? _origin;

    /// Starts closed, with an empty column. `escape` is the host's hierarchy: an open menu is the
    /// first thing Escape closes. Null in unit fixtures.
    public UiContextMenu(IEscapeHierarchy? escape)
    {
        Name = "ContextMenu";
        _escape = escape;
        _column = new VBoxContainer { Name = "Column" };
        AddChild(_column);
        Visible = false;
    }

    public bool IsOpen => Visible;

    /// The ids on screen now, in order.
    public IReadOnlyList<string> ActionIds { get; private set; } = Array.Empty<string>();

    /// Replace whatever was on screen and draw these. Empty closes. `origin` is the control to
    /// restore focus to.
    public void Open(Control origin, IReadOnlyList<ContextAction> actions)
    {
        // Close first so an earlier open's Escape entry is removed and focus returned before this
        // list replaces it. An empty list therefore just closes.
        Close();
        if (actions.Count == 0) return;
        _origin = origin;

        // Removed at once, not only queued, so the new buttons get the exact "Ctx_" names that Run
        // looks up.
        foreach (var c in _column.GetChildren(false))
        {
            _column.RemoveChild(c);
            c.QueueFree();
        }
        Button? first = null;
        foreach (var a in actions)
        {
            var b = new Button
            {
                Name          = "Ctx_" + a.Id,
                Text          = a.Text,
                Disabled      = !a.Enabled,
                Alignment     = HorizontalAlignment.Left,
            };
            // Close before Run: an action may open a menu of its own.
            var run = a.Run;
            b.Pressed += () => { Close(); run(); };
            _column.AddChild(b);
            // Focus goes to the first enabled line. If every line is disabled, nothing is focused.
            first ??= a.Enabled ? b : null;
        }
        ActionIds = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(actions, a => a.Id));
        Visible = true;
        ResetSize();

        // To the right of the origin, clamped to the viewport.
        var rect = origin.GetGlobalRect();
        var viewport = GetViewportRect().Size;
        var size = GetCombinedMinimumSize();
        // Max(0, …) keeps the upper bound from going below zero when the menu is larger than the
        // viewport. E.g. viewport 1280, menu 200 wide, origin ending at 1200: x = clamp(1204, 0,
        // 1080) = 1080.
        GlobalPosition = new Vector2(
            System.Math.Clamp(rect.End.X + 4f, 0f, System.Math.Max(0f, viewport.X - size.X)),
            System.Math.Clamp(rect.Position.Y, 0f, System.Math.Max(0f, viewport.Y - size.Y)));

        _escape?.Push(Close);
        if (first is not null) first.GrabFocus();
    }

    /// Presses the line with this id as a click would. A disabled line stays disabled; returns
    /// whether it ran.
    public bool Run(string id)
    {
        var b = _column.GetNodeOrNull<Button>($"Ctx_{id}");
        if (b is null || b.Disabled) return false;
        b.EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    public void Close()
    {
        if (!Visible) return;
        Visible = false;
        ActionIds = Array.Empty<string>();
        _escape?.Remove(Close);
        // Focus goes back to the control the menu was opened from.
        if (_origin is { } o
            && GodotObject.IsInstanceValid(o) && o.FocusMode != FocusModeEnum.None && o.IsVisibleInTree())
            o.GrabFocus();
        _origin = null;
    }

    public override void _Input(InputEvent @event)
    {
        if (!Visible) return;
        // Outside-click dismisses without consuming.
        if (@event is InputEventMouseButton { Pressed: true } mb && !GetGlobalRect().HasPoint(mb.Position))
            Close();
    }

    /// <summary>
    /// Leaving the tree drops the Escape entry even if the menu is still open.
    /// </summary>
    public override void _ExitTree() => _escape?.Remove(Close);
}
