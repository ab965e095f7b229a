/*
 * Shows one member's gear in a window that reads its view through a supplied function instead of
 * holding a model. Each frame, Sync pulls the latest view and refills the gear panel only when a
 * different instance arrives, compared by reference. After the first fill it hides the waiting
 * label for good.
 */
using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Party;

/// <summary>
///     One member's gear, as answered by an inspect request. A waiting line is shown
///     until the answer arrives, then the gear panel is filled from it.
/// </summary>
public partial class InspectWindow : WindowContent
{
    private readonly Func<InspectView?> _view;
    private readonly ILocalizer _text;
    private readonly GearPanel _gear;
    private readonly Label _waiting;
    private InspectView? _shownView;
    private const int Width = 360;

    public InspectWindow(Func<InspectView?> view, ILocalizer text)
    {
        _view = view;
        _text = text;

        Name = "InspectWindow";
        WindowTag = "inspect";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(Width, 0) };
        AddChild(column);

        _waiting = new Label { Name = "Waiting" };
        _waiting.Text = text.Get("ui.player.inspect_waiting");
        column.AddChild(_waiting);

        // The gear panel's own close action closes the surrounding frame, if the window has one.
        _gear = new GearPanel(text, () => Frame?.Close());
        column.AddChild(_gear);

        CustomMinimumSize = column.GetCombinedMinimumSize();
        // Keeps the window's minimum size tied to the column as the gear panel grows or shrinks
        // after filling.
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

    public override string Title => _text.Get("ui.party.inspect");

    public Button DoneButton => _gear.DoneButton;

    public override void OnShown()
    {
        base.OnShown();
        Sync();
        _gear.DoneButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void _Process(double delta) => Sync();

    /// <summary>
    /// Reports "waiting" until the first view is shown; a later null view never returns to waiting
    /// because Sync ignores nulls.
    /// </summary>
    public string StateText() => _shownView is null ? "waiting" : _gear.StateText();

    private void Sync()
    {
        var view = _view();
        if (view is null || ReferenceEquals(view, _shownView)) return;
        _shownView = view;
        _gear.Fill(view);
        _waiting.Visible = false;
    }
}
