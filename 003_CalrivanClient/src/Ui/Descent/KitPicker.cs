using Calrivan.Client.Localization.Contracts;
using Calrivan.Protocol;
using Godot;
using System;
using System.Globalization;
using ProtoKits = Calrivan.Protocol.KitPick;
using Catalog = Calrivan.Client.Ui.Descent.Model.RunCatalog;

namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// The run preparation choice: one family and one weight class, announced with
/// its line. The value is a byte, the number staged into the run entry; this
/// node is the control in front of it.
///
/// A button press and a direct assignment go through the same property, and
/// <see cref="Picked"/> is the one announcement, whoever set it.
///
/// A pick of 0 passed to the constructor is replaced by the catalog's first
/// family and first weight.
/// </summary>
public partial class KitPicker : VBoxContainer
{
    /// <summary>The staged choice — a byte exactly as it travels.</summary>
    public byte Pick
    {
        get => _pick;
        // The announcement fires on every assignment, even when the value is unchanged. Sync runs
        // first, so listeners already see the buttons and line updated.
        set { _pick = value; Sync(); Picked?.Invoke(value); }
    }

    private readonly ILocalizer _text;
    private readonly Button[] _families = new Button[Catalog.Families.Count];
    private readonly Button[] _weights = new Button[Catalog.Weights.Count];
    private readonly Label _line = new Label { Name = "KitLine", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart };
    private byte _pick;

    public KitPicker(ILocalizer text, byte pick)
    {
        _text = text;
        Name = nameof(KitPicker);
        AddThemeConstantOverride("separation", 6);
        AddChild(new Label { Name = "KitTitle", Text = _text.Get("descent.kit.title"), ThemeTypeVariation = "Heading" });
        // A press replaces only its own axis and keeps the other from the current pick.
        AddChild(Row("Families", "Family", "descent.kit.family", _families, Catalog.FamilyKey, k => Pick = Catalog.Pick(k, ProtoKits.Weight(Pick))));
        AddChild(Row("Weights", "Weight", "descent.kit.weight", _weights, Catalog.WeightKey, k => Pick = Catalog.Pick(ProtoKits.Family(Pick), k)));
        _line.CustomMinimumSize = new Vector2(360, 0);
        AddChild(_line);
        AddChild(new Label { Name = "KitRule", Text = _text.Get("descent.kit.line"), ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(360, 0) });
        // This assignment goes through the property, but nothing can have subscribed to Picked
        // yet, so this first announcement reaches no one.
        Pick = pick == 0 ? Catalog.Pick(0, 0) : pick;
    }

    /// <summary>The player moved the line or the weight — the announcement
    /// anything staging the run listens to. Fires on every assignment,
    /// whichever way the value was set: a press, a test, a saved choice.</summary>
    public event Action<byte> Picked;

    private HBoxContainer Row(string name, string prefix, string labelKey, Button[] buttons, Func<int, string> key, Action<int> press)
    {
        var box = new HBoxContainer { Name = name };
        box.AddThemeConstantOverride("separation", 6);
        box.AddChild(new Label { Name = "Label", Text = _text.Get(labelKey), CustomMinimumSize = new Vector2(70, 0), VerticalAlignment = VerticalAlignment.Center });
        var group = new ButtonGroup();
        for (var k = 0; k < buttons.Length; k++)
        {
            // A copy per iteration, because a `for` variable is shared by every lambda that
            // captures it.
            var index = k;
            var button = new Button { Name = prefix + "_" + index.ToString(CultureInfo.InvariantCulture), Text = _text.Get(key(k)), ToggleMode = true, ButtonGroup = group };
            button.Pressed += () => press(index);
            buttons[k] = button;
            box.AddChild(button);
        }
        return box;
    }

    private void Sync()
    {
        var family = ProtoKits.Family(_pick);
        var weight = ProtoKits.Weight(_pick);
        // The no-signal setters keep Sync from firing the press handlers and re-entering the Pick
        // setter. If an index has no button, none in that row is pressed.
        for (var k = 0; k < _families.Length; k++) _families[k].SetPressedNoSignal(k == family);
        for (var k = 0; k < _weights.Length; k++) _weights[k].SetPressedNoSignal(k == weight);
        _line.Text = _text.Get("descent.kit.picked",
                _text.Get(Catalog.FamilyKey(family)),
                _text.Get(Catalog.WeightKey(weight)).ToLowerInvariant())
            + " · " + _text.Get(Catalog.WeightLineKey(weight));
    }

    /// <summary>
    /// The invariant culture keeps this text the same under any locale.
    /// </summary>
    public string StateText()
        => string.Create(CultureInfo.InvariantCulture,
            $"kit={ProtoKits.Family(Pick)},{ProtoKits.Weight(Pick)} family={Catalog.Families[ProtoKits.Family(Pick)]} weight={Catalog.Weights[ProtoKits.Weight(Pick)]}");
}
