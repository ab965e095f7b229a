/*
 * Lays out a fixed-width list rail on the left, holding a scroll of rows and an empty-state label,
 * beside a side column. Gaps are given as spacing steps and turned into pixels. The default scale
 * is used first, and theme tokens are reapplied whenever the theme changes, which also restyles
 * the rail panel and the empty text colour.
 */
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Layout;

/// <summary>
/// A scrollable list rail beside a detail column. The rail shows an empty text when
/// there are no rows.
/// </summary>
public partial class ListDetail : HBoxContainer
{
    private readonly float _listWidth;
    private readonly float _rowHeight;
    private readonly int _visibleRows;
    /// <summary>
    /// Spacing steps, not pixels; ApplySpacing converts them.
    /// </summary>
    private readonly (int RowGap, int ColumnGap, int SideGap) _steps;
    private bool _applying;
    private readonly PanelContainer _rail;

    public ListDetail(float listWidth, float rowHeight, int visibleRows,
        float sideWidth, int rowGap = 1, int columnGap = 4, int sideGap = 3)
    {
        _rail = new PanelContainer { Name = "Rail" };
        Scroll = new ScrollContainer { Name = "Scroll" };
        Rows = new VBoxContainer { Name = "Rows" };
        Empty = new Label { Name = "Empty", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        Side = new VBoxContainer { Name = "Side" };

        Name = "Body";
        _listWidth = listWidth;
        _rowHeight = rowHeight;
        _visibleRows = visibleRows;
        _steps = (rowGap, columnGap, sideGap);
        // Theme tokens are not available yet, so the default scale supplies the pixels until a
        // theme change arrives.
        ApplySpacing(Spacing.Default);

        var list = new VBoxContainer { Name = "List" };             // rail/list/rows
        Scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        Scroll.FollowFocus = true;
        Rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        Scroll.AddChild(Rows);
        list.AddChild(Scroll);
        // Gives the word-wrapping label a width to wrap within.
        Empty.CustomMinimumSize = new Vector2(listWidth, 0);
        list.AddChild(Empty);
        _rail.AddChild(list);
        AddChild(_rail);
        Side.CustomMinimumSize = new Vector2(sideWidth, 0);
        AddChild(Side);
    }

    public override void _Notification(int what)
    {
        // Overrides added on this node raise theme-change notifications again, and _applying stops
        // those from re-entering. The token check waits until the theme actually provides spacing.
        if (what != (int)NotificationThemeChanged || _applying
            || !HasThemeConstant("space_1", "Tokens")) return;
        _applying = true;
        var t = new UiTokens(this);
        ApplySpacing(t.Space);
        Dress(UiSkin.Worn(this), t);
        _applying = false;
    }

    private void ApplySpacing(System.Func<int, int> space)
    {
        AddThemeConstantOverride("separation", space(_steps.ColumnGap));
        Rows.AddThemeConstantOverride("separation", space(_steps.RowGap));
        Side.AddThemeConstantOverride("separation", space(_steps.SideGap));
        // With the default scale, rowHeight 40, 5 visible rows and row gap step 1 (4 px), the
        // scroll is 5 × 40 + 4 × 4 = 216 px tall and listWidth + 12 wide.
        Scroll.CustomMinimumSize = new Vector2(_listWidth + space(3),
            _rowHeight * _visibleRows + space(_steps.RowGap) * (_visibleRows - 1));
    }

    private void Dress(bool skinned, UiTokens tokens)
    {
        _rail.AddThemeStyleboxOverride("panel", skinned
            ? UiSkin.Rail
            : new StyleBoxEmpty());
        // Unskinned, the override is removed so the LabelMuted colour from the theme applies
        // again.
        if (skinned)
            Empty.AddThemeColorOverride("font_color", tokens.Colour("on-wood"));
        else
            Empty.RemoveThemeColorOverride("font_color");
    }

    public ScrollContainer Scroll { get; }
    public VBoxContainer Rows { get; }
    public Label Empty { get; }
    public VBoxContainer Side { get; }

    /// <summary>0 shows the empty text in the rail; any row hides it and the scroll appears.</summary>
    public void SetEmpty(int rows, string emptyText)
    {
        Empty.Text = emptyText;
        // Exactly one of the empty label and the scroll is visible.
        Empty.Visible = rows == 0;
        Scroll.Visible = rows > 0;
    }
}
