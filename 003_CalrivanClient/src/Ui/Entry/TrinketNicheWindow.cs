/*
 * Shows which trinkets a bitmask marks as found, with one row per entry of DescentTrinkets.Ids and
 * a found-of-total count above the rows. The owned callback is read once in the constructor and
 * then every frame through Sync. Sync rebuilds the rows only on its first call or when the mask
 * differs from the one last drawn. Line builds each row's localized text, and StateText flattens
 * the count and the rows into one string.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Vector2 = Godot.Vector2;

namespace Calrivan.Client.Ui.Entry;

public partial class TrinketNicheWindow : WindowContent
{
    public Button CloseButton { get; }

    private readonly Label _count;
    private readonly VBoxContainer _rows;
    /// <summary>
    /// Bit i set means DescentTrinkets.Ids[i] is found; this is read on every Sync.
    /// </summary>
    private readonly Func<ulong> _owned;
    /// <summary>
    /// _shown also starts at zero, so without _drawn an initially empty mask would match it and the
    /// first Sync would draw nothing.
    /// </summary>
    private ulong _shown;
    private bool _drawn;
    private readonly ILocalizer _text;

    public TrinketNicheWindow(Func<ulong> owned, ILocalizer text)
    {
        _owned = owned;
        _text = text;
        Name = "TrinketNiche";
        WindowTag = "trinket_niche";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(420, 0) };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        _count = new Label { Name = "Count", ThemeTypeVariation = "LabelMuted" };
        column.AddChild(_count);

        _rows = new VBoxContainer { Name = "Rows" };
        _rows.AddThemeConstantOverride("separation", 4);
        column.AddChild(_rows);

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        column.AddChild(buttons);

        CloseButton = new Button { Name = "Close", Text = text.Get("ui.trinket_niche.close") };
        CloseButton.Pressed += () => Frame?.Close();
        buttons.AddChild(CloseButton);

        Sync();
        // The window size follows the column's minimum, so it grows or shrinks as rows are
        // rebuilt.
        CustomMinimumSize = column.GetCombinedMinimumSize();
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

    public override string Title => _text.Get("ui.trinket_niche.title");

    public override void OnShown()
    {
        base.OnShown();
        CloseButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void _Process(double delta) => Sync();

    public string StateText()
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"found={BitOperations.PopCount(_shown)}");
        text.Append(" | ").Append(_count.Text);
        // Every row Sync adds is a Label, including the Empty placeholder, so every row's text is
        // appended.
        foreach (Node row in _rows.GetChildren())
        {
            if (row is Label label)
            {
                text.Append(" | ").Append(label.Text);
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Ids[bit] is read only when found is true; for example, found bit 2 gives the name and line
    /// of Ids[2] joined by ". ".
    /// </summary>
    public static string Line(ILocalizer text, int bit, bool found)
    {
        if (!found)
        {
            return text.Get("ui.trinket_niche.missing");
        }

        var id = DescentTrinkets.Ids[bit];
        return text.Get("trinket." + id + ".name") + ". " + text.Get("trinket." + id + ".line");
    }

    private void Sync()
    {
        static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
        var owned = _owned();
        // An unchanged mask leaves the existing rows alone, so the per-frame poll does not rebuild
        // them.
        if (_drawn && owned == _shown)
        {
            return;
        }

        _drawn = true;
        _shown = owned;
        // RemoveChild detaches each old row at once, while QueueFree frees it only later, so
        // neither the new rows nor StateText see leftovers.
        foreach (Node old in _rows.GetChildren())
        {
            _rows.RemoveChild(old);
            old.QueueFree();
        }

        var found = BitOperations.PopCount(owned);
        _count.Text = _text.Get("ui.trinket_niche.count", Num(found), Num(DescentTrinkets.Ids.Count));
        // With no bits set, a single muted Empty row replaces the per-trinket list.
        if (found == 0)
        {
            _rows.AddChild(RowLabel("Empty", _text.Get("ui.trinket_niche.empty"), "LabelMuted"));
            return;
        }

        for (var i = 0; i < DescentTrinkets.Ids.Count; i += 1)
        {
            // For example, owned 0b101 shows Ids[0] and Ids[2] with their text and every other
            // entry as muted missing text.
            var present = (owned & (1UL << i)) != 0;
            _rows.AddChild(RowLabel(
                "Trinket_" + DescentTrinkets.Ids[i],
                Line(_text, i, present),
                present ? "" : "LabelMuted"));
        }
    }

    private static Label RowLabel(string name, string text, string variation) => new()
    {
        Name = name,
        Text = text,
        ThemeTypeVariation = variation,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(420, 0),
    };
}
