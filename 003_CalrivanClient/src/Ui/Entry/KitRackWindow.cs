/*
 * Window content for choosing a kit. A KitPicker starts at the model's current kit and sends picks
 * back through PickKit, while a Changed subscription keeps the picker in step when the model
 * changes. That subscription, made in the constructor, is only removed in OnClosed. The window
 * copies its column's combined minimum size, refreshing it whenever the column's minimum changes.
 */
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Descent;

namespace Calrivan.Client.Ui.Entry;

/// <summary>The kit rack window: pick a kit, then close.</summary>
public partial class KitRackWindow : Calrivan.Client.UiShell.Windows.WindowContent
{
    public KitPicker Kit { get; }

    public Button DoneButton { get; }

    public override Calrivan.Client.UiShell.Contracts.WindowSettings Settings =>
        Calrivan.Client.UiShell.Windows.WindowFit.ContentSized(base.Settings);

    public override string Title => _text.Get("ui.kit_rack.title");

    private readonly EntryModel _model;
    private readonly ILocalizer _text;

    public KitRackWindow(EntryModel model, ILocalizer text)
    {
        _model = model;
        _text = text;
        Name = "KitRack";
        WindowTag = "kit_rack";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(360, 0) };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        var line = new Label
        {
            Name = "Line",
            Text = text.Get("ui.kit_rack.line"),
            ThemeTypeVariation = "LabelMuted",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(360, 0),
        };
        column.AddChild(line);

        Kit = new KitPicker(text, model.Kit);
        Kit.Picked += model.PickKit;
        column.AddChild(Kit);

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        column.AddChild(buttons);
        DoneButton = new Button { Name = "Done", Text = text.Get("ui.kit_rack.done") };
        DoneButton.Pressed += () => Frame?.Close();
        buttons.AddChild(DoneButton);

        model.Changed += Sync;
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override void OnShown()
    {
        base.OnShown();
        // Deferred so focus is requested once the current frame's processing has finished and the
        // window is up.
        DoneButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void OnClosed()
    {
        _model.Changed -= Sync;
        base.OnClosed();
    }

    public string StateText() => Kit.StateText();

    // Keeps the picker in step when the kit is picked elsewhere.
    private void Sync()
    {
        // Writes only when the values differ, leaving the picker untouched when the pick came from
        // it.
        if (Kit.Pick != _model.Kit) Kit.Pick = _model.Kit;
    }
}
