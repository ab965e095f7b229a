using System;
using System.Globalization;
using System.Linq;
using Godot;

namespace Calrivan.Client.DevPanel;

/// <summary>
/// Builds the GUI row for one setting: its type decides which editor it gets. Sliders carry a
/// readout beside them.
/// </summary>
internal static class DevSettingControls
{
    /// <summary>one row: the tab's own setting, its editor, a Reset - or, for a readout / button, just the thing itself</summary>
    public static Control Row(DevSetting setting, DeveloperPanel.OpenTab open, DeveloperPanel panel)
    {
        var row = new HBoxContainer { Name = setting.Id };
        // Fixed width so editors line up across rows; long labels are clipped, with the full text
        // in the tooltip.
        row.AddChild(new Label { Text = setting.Label, CustomMinimumSize = new Vector2(150, 0), ClipText = true, TooltipText = setting.Label });

        // Nothing to store and nothing to reset: it is just the thing.
        if (setting is ButtonSetting button)
        {
            var pressable = new Button { Text = button.Label, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            pressable.Pressed += button.Press;
            row.AddChild(pressable);
            return row;
        }

        // Read live, so the readout follows what is there now rather than what was there when
        // the tab opened.
        if (setting is ReadoutSetting readout)
        {
            row.AddChild(new LiveReadout(readout.Read) { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            return row;
        }

        var editor = Editor(setting, open, panel);

        editor.Control.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(editor.Control);

        var reset = new Button { Text = "Reset", TooltipText = "Back to the merged default" };
        reset.Pressed += () => panel.Reset(open.Tab.Id, setting.Id);
        row.AddChild(reset);

        // Kept by setting id so the panel can make this editor re-read its value later.
        open.RefreshControl[setting.Id] = editor.Refresh;
        // Fills the editor from the current values before it is shown.
        editor.Refresh();
        return row;
    }

#pragma warning disable IDE0017
    private static (Control Control, Action Refresh) Editor(DevSetting setting, DeveloperPanel.OpenTab open, DeveloperPanel panel)
    {
        // Read here, once, so the handlers below close over the tab id and values.
        var tab = open.Tab.Id;
        var values = open.Values;

        void Set(object value) => panel.SetValue(tab, setting.Id, value);

        switch (setting)
        {
            case FloatSetting number:
                return FloatEditor(number, open, panel);

            case BoolSetting:
                var check = new CheckBox();
                check.Toggled += on => Set(on);
                // No signal, so a refresh shows the value without writing it back through Toggled.
                return (check, () => check.SetPressedNoSignal(values.Bool(setting.Id)));

            case ChoiceSetting choice:
                var options = new OptionButton();
                foreach (var option in choice.Options)
                    options.AddItem(option);
                // The selected index arrives as a long and indexes the same options list in the
                // same order.
                options.ItemSelected += index => Set(choice.Options[(int)index]);
                // A stored text that is not one of the options gives index -1.
                return (options, () => options.Select(choice.Options.ToList().IndexOf(values.Text(setting.Id))));

            case ColourSetting:
                var picker = new ColorPickerButton { EditAlpha = false, CustomMinimumSize = new Vector2(60, 0) };
                // Alpha can't be edited and is left out, so the value is always "#" plus six hex
                // digits.
                picker.ColorChanged += colour => Set("#" + colour.ToHtml(false));
                return (picker, () => picker.Color = Godot.Color.FromHtml(values.Text(setting.Id)));

            default:
                // Buttons and readouts never get here: Row returns for them first.
                throw new ArgumentException($"no editor for {setting.GetType().Name}", nameof(setting));
        }
    }

    private static (Control Control, Action Refresh) FloatEditor(FloatSetting number, DeveloperPanel.OpenTab open, DeveloperPanel panel)
    {
        var row = new HBoxContainer();
        var slider = new HSlider
        {
            MinValue = number.Min,
            MaxValue = number.Max,
            Step = number.Step,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };

        var readout = new Label { CustomMinimumSize = new Vector2(48, 0), HorizontalAlignment = HorizontalAlignment.Right };
        slider.ValueChanged += value =>
        {
            // The slider reports a double; settings hold floats.
            panel.SetValue(open.Tab.Id, number.Id, (float)value);
            // Shows what the panel stored, not the raw slider position, so the two agree even if
            // the value was changed on the way in.
            readout.Text = Format(open.Values.Float(number.Id));
        };

        row.AddChild(slider);
        row.AddChild(readout);
        return (row, () =>
        {
            // No signal, so a refresh doesn't call SetValue and write the same value back.
            slider.SetValueNoSignal(open.Values.Float(number.Id));
            readout.Text = Format(open.Values.Float(number.Id));
        });
    }
#pragma warning restore IDE0017

    /// <summary>
    /// Invariant culture keeps the point a '.'; at most three decimals, so 0.5 shows as "0.5" and
    /// 1.23456 as "1.235".
    /// </summary>
    private static string Format(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// A label kept in step with something that changes on its own, re-read once a frame whilst it
/// is visible in the tree.
/// </summary>
internal sealed partial class LiveReadout : Label
{
    private readonly Func<string> _read;

    public LiveReadout(Func<string> read) => _read = read;

    public override void _Process(double delta)
    {
        // Hidden readouts skip the read, so a tab that isn't shown costs nothing each frame.
        if (IsVisibleInTree())
            Text = _read();
    }
}
