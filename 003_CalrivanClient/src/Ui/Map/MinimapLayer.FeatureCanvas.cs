using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Ui.Map.Model;

namespace Calrivan.Client.Ui.Map;

public partial class MinimapLayer
{
    /// <summary>Draws the features of one floor into the layer's viewport, in texels relative to the baked area's origin.</summary>
    private sealed partial class FeatureCanvas : Control
    {
        readonly MinimapLayer _layer;
        MapFeatures _f;
        int _floor;
        float _k;
        MapVec _origin;

        /// <summary>
        /// Here _layer is null, and _Draw then draws nothing.
        /// </summary>
        public FeatureCanvas() : this(null!) { }        // Godot needs the parameterless ctor for native load
        public FeatureCanvas(MinimapLayer layer) { _layer = layer; }

        public void Show(MapFeatures f, int floor, float texelsPerM, MapVec origin)
        { _f = f; _floor = floor; _k = texelsPerM; _origin = origin; QueueRedraw(); }

        public override void _Draw()
        {
            if (_layer is null || _f is not { } f) return;
            Vector2 P(MapVec o) => new((o.X - _origin.X) * _k, (o.Y - _origin.Y) * _k);
            // For example, 8 texels/m at 2 face px/m gives px = 4, so a line weight of 1.5 face
            // pixels becomes 6 texels.
            var px = _k / _layer._facePxPerM;       // one face pixel in texels (line weights follow the bake scale)

            // The draw order is shapes, then lines over them, then markers on top.
            foreach (var s in f.Shapes)
            {
                // Outside dungeons, features from every floor are drawn.
                if (f.IsDungeon && s.Floor != _floor) continue;
                var pts = new Vector2[s.Points.Length];
                for (var i = 0; i < pts.Length; i++) pts[i] = P(s.Points[i]);
                DrawShape(pts, s.Kind, px);
            }
            foreach (var l in f.Lines)
            {
                // Lines are placed by their first point only and also show on floor 0, unlike
                // shapes and markers, which need an exact floor match.
                if (f.IsDungeon && !OnFloor(f, l.Points[0])) continue;
                var pts = new Vector2[l.Points.Length];
                for (var i = 0; i < pts.Length; i++) pts[i] = P(l.Points[i]);
                // Each width is at least a fixed number of face pixels, so lines stay visible when
                // zoomed out. Room lines get 2 extra face pixels over their metric width.
                var (color, w) = l.Kind switch
                {
                    MapLineKind.Path => (Minimap.PathInk, Mathf.Max(1.5f * px, l.WidthM * _k)),
                    MapLineKind.Fence => (Minimap.FenceInk, 1f * px),
                    MapLineKind.Wall => (Minimap.WallInk, Mathf.Max(2f * px, l.WidthM * _k)) ,
                    MapLineKind.Water => (Minimap.WaterInk, Mathf.Max(2f * px, l.WidthM * _k)),
                    _ => (Minimap.RoomInk, Mathf.Max(3f * px, l.WidthM * _k + 2f * px)),
                };
                DrawPolyline(pts, color, w, true);
            }
            foreach (var m in f.Markers)
            {
                if (f.IsDungeon && m.Floor != _floor) continue;
                DrawMarker(P(m.At), m.Kind, px);
            }
        }


        /// <summary>One shape, ink per kind; edge weight in screen px.</summary>
        void DrawShape(Vector2[] pts, MapShapeKind kind, float px)
        {
            var (ink, edge) = kind switch
            {
                MapShapeKind.Room => (Minimap.RoomInk, 2f),
                MapShapeKind.Rock => (Minimap.Rock, 1f),
                _ => (Minimap.BuildingInk, 1f),
            };
            DrawColoredPolygon(pts, ink);
            // The fill needs no closing point, but the outline does, so pts[0] is repeated at the
            // end. An empty shape throws here.
            var edgePts = new Vector2[pts.Length + 1];      // the closed outline
            System.Array.Copy(pts, edgePts, pts.Length);
            edgePts[^1] = pts[0];
            DrawPolyline(edgePts, PlayerHud.Outline, edge * px, true);
        }


        /// <summary>One marker: a dot in its kind's ink, ringed in the outline ink; sizes in face px.</summary>
        void DrawMarker(Vector2 at, MapMarkerKind kind, float px)
        {
            var (ink, radius) = kind switch
            {
                MapMarkerKind.Hearth or MapMarkerKind.RestHearth => (Minimap.HearthInk, 4f),
                MapMarkerKind.DungeonDoor or MapMarkerKind.Exit or MapMarkerKind.CaveMouth => (Minimap.DoorInk, 4f),
                MapMarkerKind.Lantern => (Minimap.LanternInk, 3f),
                _ => (Minimap.BuildingInk, 3f),
            };
            DrawCircle(at, radius * px, ink);
            DrawArc(at, radius * px, 0, Mathf.Tau, 16, PlayerHud.Outline, px, true);
        }

        /// <summary>A point shows when it lies on the shared floor 0 or on the current floor.</summary>
        bool OnFloor(MapFeatures f, MapVec p) { var (x, y) = f.ToServer(p); var fl = f.FloorAt(x, y); return fl == 0 || fl == _floor; }

        /// <summary>Map position to canvas texels.</summary>
        Vector2 ToCanvas(MapVec p) => new((p.X - _origin.X) * _k, (p.Y - _origin.Y) * _k);
    }
}
