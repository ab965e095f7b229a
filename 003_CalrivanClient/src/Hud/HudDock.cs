using System;
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.Hud;

/// <summary>
/// The one flat plate behind everything the client draws at its edges.
/// It never wraps the pieces: each one's own bar, totem and card stays
/// whole, with its own corner the plate meets, just as the sockets do.
/// </summary>
public partial class HudDock : Control
{
    /// <summary>Members are the interface regions counted; the plate is hidden while none are visible.</summary>
    public const string Group = "hud_dock";

    /// <summary>Members scale to fit the plate on a narrow screen; their rect is not counted into the plate.</summary>
    public const string FitGroup = "hud_dock_fit";

    public const float Pad = 10f;
    const float EdgeMargin = 12f;
    const float CornerGap = 8f;
    const int Radius = 8;
    const float Opacity = 0.84f;

    static readonly string[] Groups = { Group, FitGroup };
    static float _shownFit = 1f;

    // What the plate is currently sitting behind, in screen coordinates.
    // Drawn members reserve room for the others from here, not from their
    // end-of-tick geometry, or room cancels and grows for as long as they
    // measure against each other.
    static Rect2 _shown;
    static float _screenHeight;

    Rect2 _plate;
    float _fit = 1f;

    /// <summary>Builds the plate in a CanvasLayer that keeps its order whatever else a scene draws.</summary>
    public static CanvasLayer OnLayer()
    {
        var layer = new CanvasLayer { Name = "HudDockLayer", Layer = 49 };
        layer.AddChild(new HudDock());
        return layer;
    }

    public HudDock()
    {
        Name = "HudDock";
        // The plate covers the full rect, so it must let clicks through.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        SelfModulate = new Color(1f, 1f, 1f, Opacity);
    }

    /// <summary>The plate around everything shown, or zero when nothing is showing.</summary>
    public Rect2 Plate => _plate;

    /// <summary>How far the members have shrunk to fit a narrow screen; 1 is their natural size.</summary>
    public float Fit => _fit;

    /// <summary>Sets a piece outside the union's own bounds so it scales inward from its facing corner.</summary>
    public static void ShrinkCorner(Control piece, bool right, bool top = false)
    {
        // The pivot sits on the piece's screen-facing corner, bottom unless top is set, so
        // shrinking pulls it into that corner.
        piece.PivotOffset = new Vector2(right ? piece.Size.X : 0, top ? 0 : piece.Size.Y);
        piece.Scale = new Vector2(_shownFit, _shownFit);
    }

    /// <summary>
    /// How far down a piece huddling one screen corner has to begin so it
    /// clears the plate wherever it sits horizontally. The strip is
    /// centred while the plate may only reach as far as its scrolling
    /// widest piece, so a hit point off the middle at any height can
    /// still stand under the rounded end; anchoring above the plate
    /// instead would still leave its whole rim over the plate's end while
    /// both lay their rects out in the same layout pass.
    /// </summary>
    public static float CornerBottom(Rect2 piece, float margin)
    {
        // Nothing shown, so there is no plate to clear.
        if (_shown.Size.X <= 0)
        {
            return margin;
        }

        // Horizontal overlap, widened by CornerGap on both sides.
        bool passesPlate = piece.Position.X < _shown.End.X + CornerGap &&
                           piece.End.X > _shown.Position.X - CornerGap;
        // Height from the screen bottom to the plate's top plus the gap. With screen height 720
        // and plate top 600 this gives 128.
        return passesPlate ? Math.Max(margin, _screenHeight - _shown.Position.Y + CornerGap) : margin;
    }

    /// <summary>
    /// Fit is taken from last frame's geometry and applied before measuring, so the plate is
    /// measured at the scale just set.
    /// </summary>
    public override void _Process(double delta)
    {
        var screen = GetViewportRect().Size;
        var pivot = new Vector2(screen.X / 2, screen.Y);
        _fit = FitFor(Union(), pivot);
        ShrinkPieces(pivot);
        Rect2 fresh = Measure(screen.Y);
        // Published every frame, even when the plate is unchanged, so ShrinkCorner and
        // CornerBottom read this frame's values.
        _shown = fresh;
        _screenHeight = screen.Y;
        _shownFit = _fit;
        // Redraw only when the plate actually moved.
        if (fresh == _plate)
        {
            return;
        }

        _plate = fresh;
        QueueRedraw();
    }

    public override void _ExitTree()
    {
        // With no dock in the tree, corner pieces fall back to their plain margin and full scale.
        _shown = default;
        _screenHeight = 0;
        _shownFit = 1f;
    }

    public override void _Draw()
    {
        if (_plate.Size.X <= 0 || !UiSkin.Active)
        {
            return;
        }

        DrawStyleBox(UiSkin.Card(0, 0), _plate);
        UiSkin.DrawTrim(this, _plate, Radius);
    }

    /// <summary>The widest scale every member can keep while its union still fits the screen clear of its own corners.</summary>
    float FitFor(Rect2? union, Vector2 pivot)
    {
        if (union is not Rect2 u)
        {
            return 1f;
        }

        // Dividing by the current fit undoes last frame's shrink, so the reach is always measured
        // at natural size and the fit never compounds.
        float left = (pivot.X - u.Position.X) / _fit + Pad;
        float right = (u.End.X - pivot.X) / _fit + Pad;
        float reach = Math.Max(left, right);
        // The half-width left clear of the edge margin over the natural reach. With pivot.X 640
        // and reach 700 the fit is 628 / 700 ≈ 0.897. Min keeps members from growing past 1.
        return reach <= 0 ? 1f : Math.Min(1f, (pivot.X - EdgeMargin) / reach);
    }

    void ShrinkPieces(Vector2 pivot)
    {
        // FitGroup members are scaled here but left out of Union, so they never widen the plate.
        foreach (string groupName in Groups)
        {
            foreach (Node node in GetTree().GetNodesInGroup(groupName))
            {
                if (node is not Control piece)
                {
                    continue;
                }

                Vector2 local = piece.GetParent() is CanvasItem under
                    ? under.GetGlobalTransform().AffineInverse() * pivot
                    : pivot;
                // PivotOffset is local to the piece, so the shared bottom-centre screen point is
                // mapped into its parent's space first. All members then shrink toward one point.
                piece.PivotOffset = local - piece.Position;
                piece.Scale = new Vector2(_fit, _fit);
            }
        }
    }

    Rect2? Union()
    {
        Rect2? union = null;
        foreach (Node node in GetTree().GetNodesInGroup(Group))
        {
            // Hidden and zero-width members are skipped; with none left the union is null and the
            // plate is zero.
            if (node is not Control control || !control.IsVisibleInTree() || control.Size.X <= 0)
            {
                continue;
            }

            Rect2 rect = control.GetGlobalRect();
            union = union is { } held ? held.Merge(rect) : rect;
        }

        return union;
    }

    Rect2 Measure(float screenHeight)
    {
        if (Union() is not Rect2 u)
        {
            return default;
        }

        // Padding shrinks with the members so the rim stays proportional.
        Rect2 grown = u.Grow(Pad * _fit);
        // The plate's bottom rounds off just past the screen's, so any
        // sliver left over the bottom edge still draws rounded.
        return new Rect2(grown.Position, new Vector2(grown.Size.X, screenHeight + Radius * 2 - grown.Position.Y));
    }
}
