using System;
using Godot;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// <summary>The kept layer of the sheet policy (see RegionSheetRules).</summary>
/// <remarks>
/// An off-screen SubViewport acting as this region's texture store: <see cref="Bake"/> sizes the
/// viewport and renders it once (UpdateMode.Once). The texture is only read in between bakes.
/// </remarks>
public partial class RegionSheetLayer : SubViewport
{
    readonly BakeCanvas _canvas;

    /// <summary>What the last bake drew, and how many bakes have run.</summary>
    public CellRect Area { get; private set; }
    public float TexelsPerCell { get; private set; }
    public int Bakes { get; private set; }

    public RegionSheetLayer()
    {
        Name = "SheetLayer";
        Disable3D = true;
        // Nothing renders until the first Bake switches this to Once.
        RenderTargetUpdateMode = UpdateMode.Disabled;
        _canvas = new BakeCanvas { Name = "Sheet" };
        AddChild(_canvas);
    }

    /// <summary>Renders the sheet <paramref name="area"/> once at <paramref name="texelsPerCell"/>
    /// texels per cell, drawing with the screen's current cell size <paramref name="pxPerCell"/>.</summary>
    public void Bake(CellRect area, float pxPerCell, float texelsPerCell,
        Action<CanvasItem, SheetView> draw)
    {
        var (w, h) = RegionSheetRules.TextureSize(area, texelsPerCell);
        // Scales screen-pixel drawing into texels: 32 texels per cell at 16 px per cell gives zoom
        // 2.
        float zoom = texelsPerCell / pxPerCell;
        Area = area;
        TexelsPerCell = texelsPerCell;
        Size = new Vector2I(w, h);
        CanvasTransform = Transform2D.Identity.Scaled(Vector2.One * zoom);
        // Nearly free at the 1:1 baking point; raises the floor at any other zoom so drawing
        // code needn't know about device pixels.
        OversamplingOverride = zoom;
        // The view covers the area in screen pixels: 10×5 cells at 16 px per cell gives 160×80.
        var view = new SheetView(new Vector2(area.X, area.Y), pxPerCell, new Vector2(area.W, area.H) * pxPerCell);
        _canvas.Size = view.Size;
        _canvas.Show(view, draw);
        // Renders a single frame with the settings above; Area and TexelsPerCell describe that
        // frame until the next bake.
        RenderTargetUpdateMode = UpdateMode.Once;
        Bakes++;
    }

    /// <summary>Runs the bake's draw callback on its next redraw.</summary>
    sealed partial class BakeCanvas : Control
    {
        SheetView _view;
        Action<CanvasItem, SheetView> _draw;

        public void Show(SheetView view, Action<CanvasItem, SheetView> draw)
        {
            _view = view; _draw = draw;
            QueueRedraw();
        }

        /// <summary>
        /// Draws nothing before the first Show.
        /// </summary>
        public override void _Draw() => _draw?.Invoke(this, _view);
    }
}

/// <summary>Shows a region's baked sheet texture behind its parent, snapped to screen pixels
/// when it is drawn at bake resolution.</summary>
public partial class RegionSheetImage : Control
{
    readonly RegionMapCanvas _canvas;

    public RegionSheetImage() : this(null) { }
    public RegionSheetImage(RegionMapCanvas canvas)
    {
        _canvas = canvas;
        ShowBehindParent = true;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        if (_canvas == null) return;
        _canvas.BakeSheet();
        var layer = _canvas.Sheet;
        var area = layer.Area;
        // Nothing has been baked while the area has no width.
        if (area.W <= 0f) return;
        var to = GetViewport().GetFinalTransform() * GetGlobalTransformWithCanvas();
        // Crisp when one texel lands on one screen pixel: 16 px per cell under a 2× final scale
        // needs 32 texels per cell.
        bool crisp = Mathf.IsEqualApprox(layer.TexelsPerCell, _canvas.PxPerCell * to.Scale.X);
        // Nearest at baking resolution, bilinear at any other scale.
        TextureFilter = crisp ? TextureFilterEnum.Nearest : TextureFilterEnum.Linear;
        var local = _canvas.ToPx(new Vector2(area.X, area.Y));
        if (crisp) // snap in screen pixels so the shared edge's texel taps agree exactly
            local = to.AffineInverse() * (to * local).Round();
        DrawTextureRect(layer.GetTexture(), new Rect2(local, new Vector2(area.W, area.H) * _canvas.PxPerCell), false);
    }
}
