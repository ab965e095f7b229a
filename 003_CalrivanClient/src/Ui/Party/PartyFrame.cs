using System.Collections.Generic;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.Ui.Party;

/// <summary>The member list. It stacks members down and holds its own layout: the container
/// places each row. Every row keeps the member's own name, with the leader as one mark among
/// members rather than a section of their own. An offline member stays in the list rather than
/// leaving it.</summary>
public partial class PartyFrame : VBoxContainer
{
    readonly PartyViewModel _model;
    readonly bool _plated;
    readonly KeyedRows<PartyRow, PartyMemberRow> _rows;

    const float PlatePad = 6f;
    const int PlateRadius = 8;

    public override void _Draw()
    {
        // An empty party draws no plate, so nothing shows where there are no rows.
        if (!_plated || GetChildCount() == 0)
        {
            return;
        }
        var box = new StyleBoxFlat
        {
            BgColor = PlayerHud.Plate with { A = 0.5f },
            BorderColor = PlayerHud.PlateEdge,
        };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(PlateRadius);
        // The plate reaches PlatePad past the frame on every side, so a 200 by 80 frame gets a 212
        // by 92 plate starting at (-6, -6).
        var rect = new Rect2(Vector2.Zero, Size).Grow(PlatePad);
        DrawStyleBox(box, rect);
        if (UiSkin.Worn(this) || UiSkin.Active)
        {
            UiSkin.DrawTrim(this, rect, PlateRadius);
        }
    }

    readonly Bindings _bindings = new();

    public PartyFrame(PartyViewModel model, ILocalizer text, string name, float width,
        bool plated = false)
    {
        _plated = plated;
        _model = model;
        Name = name;
        AddThemeConstantOverride("separation", Spacing.Default(1));
        // One row per member, kept by id. A member added appends, a removed one is freed, and a
        // refreshed member re-reads its own row rather than being torn down and made again.
        _rows = new KeyedRows<PartyRow, PartyMemberRow>(this, r => r.Id,
            r => new PartyMemberRow(r, text, width, plated),
            (row, r) => row.Fill(r));
        // Disposed on leaving the tree, so a stale handler does not run into a freed panel while
        // the model still outlives it.
        _bindings.On(h => _model.Changed += h, h => _model.Changed -= h, Sync, runNow: true);
    }

    /// <summary>How many rows the frame has made.</summary>
    public int RowsCreated => _rows.Created;

    public override void _ExitTree() => _bindings.Dispose();

    /// <summary>Every member's own reading, in order, for the probe.</summary>
    public string StateText()
    {
        var parts = new List<string>();
        // Reads follow child order, which is the order the rows were shown in; children that are
        // not member rows are skipped.
        foreach (var child in GetChildren())
        {
            if (child is PartyMemberRow row)
            {
                parts.Add(row.StateText());
            }
        }
        // An empty list joins to an empty string.
        return string.Join('|', parts);
    }

    /// <summary>Brings the rows to the model's members. Every member keeps its row, and one that
    /// has gone offline has its state changed rather than its row removed.</summary>
    public void Sync()
    {
        _rows.Show(_model.Rows());
        // The plate's size follows the rows, so it is redrawn after every sync, including when
        // members are only added or removed.
        QueueRedraw();
    }
}
