using Godot;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

/// <summary>The map's static half: the features (shapes, lines, markers) baked once into this layer's transparent viewport texture,
/// re-baked only when the features, the floor or the on-screen scale change.</summary>
public partial class MinimapLayer : SubViewport
{
    readonly FeatureCanvas _canvas;
    MapFeatures? _features;
    float _screenPxPerM;
    float _facePxPerM;
    int _floor = -1;

    public MinimapLayer()
    {
        // The viewport renders nothing until a bake switches the update mode to Once. The
        // transparent background lets the texture lie over whatever is under it.
        Name = "FeatureLayer"; Disable3D = true; TransparentBg = true; RenderTargetUpdateMode = UpdateMode.Disabled;
        _canvas = new FeatureCanvas(this) { Name = "Features" };
        AddChild(_canvas);
    }

    /// <summary>The map-space rectangle the baked texture covers.</summary>
    public Rect2 Area { get; private set; }

    /// <summary>How many times the features were actually baked.</summary>
    public int Bakes { get; private set; }

    /// <summary>Bakes the features for the floor at the given scale; does nothing when nothing relevant changed.</summary>
    public void Bake(MapFeatures f, int floor, float facePxPerM, float screenScale)
    {
        var screenPxPerM = facePxPerM * screenScale;
        // The first call always bakes because _features starts null. Features are compared by
        // reference, so a new instance with equal contents still re-bakes.
        if (ReferenceEquals(f, _features) && floor == _floor && !MinimapLayerRules.ScaleChanged(_screenPxPerM, screenPxPerM)) return;
        _features = f; _floor = floor; _screenPxPerM = screenPxPerM; _facePxPerM = facePxPerM;

        var box = MinimapLayerRules.Bounds(f);
        var texelsPerM = MinimapLayerRules.TexelsPerM(box, screenPxPerM);
        var (w, h) = MinimapLayerRules.TextureSize(box, texelsPerM);
        // The 16-texel margin is converted to metres, e.g. 4 texels/m gives 4 m. The area starts
        // one margin above and left of the feature bounds.
        var pad = 16f / texelsPerM;
        Area = new Rect2(box.Min.X - pad, box.Min.Y - pad, w / texelsPerM, h / texelsPerM);
        Size = new Vector2I(w, h);
        _canvas.Size = new Vector2(w, h);
        _canvas.Show(f, floor, texelsPerM, new MapVec(Area.Position.X, Area.Position.Y));
        // Once renders a single frame and then stops, so the canvas draws once per bake.
        RenderTargetUpdateMode = UpdateMode.Once;
        Bakes++;
    }
}
