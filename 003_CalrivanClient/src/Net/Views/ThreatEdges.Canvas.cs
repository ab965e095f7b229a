/*
 * Turns world-space threats into arrow marks pinned to an inset screen border, plus one downward
 * arrow over a head point, and draws them. Place runs each time the outer class's Set passes in a
 * frame's threats. It rebuilds _marks, _head and _headScale from scratch and queues a redraw, and
 * _Draw then paints only that stored state. Polygon reuses two scratch arrays rather than
 * allocating a new one for every shape.
 */
using System.Collections.Generic;
using System.Text;
using Godot;

namespace Calrivan.Client.Net.Views;

partial class ThreatEdges
{
    /// <summary>
    /// The drawn ring, a full-screen control under the layer that ignores the mouse.
    /// </summary>
    sealed partial class Canvas : Control
    {
        /// <summary>
        /// Mark is the screen point on the border, Angle is the ray direction that rotates the
        /// arrow, and Scale already includes the viewport factor.
        /// </summary>
        readonly List<(Vector2 Mark, float Angle, float Scale, Threat Kind)> _marks = new List<(Vector2 Mark, float Angle, float Scale, Threat Kind)>();
        /// <summary>
        /// Scratch buffers for Polygon, sized to the four-point arrows and the sixteen-point stars.
        /// </summary>
        readonly Vector2[] _points = new Vector2[OutlineShape.Length];
        readonly Vector2[] _starPoints = new Vector2[Star.Length];
        Vector2 _head;
        /// <summary>
        /// Zero means no head mark this frame.
        /// </summary>
        float _headScale;

        public Canvas()
        {
            Name = "Edges";
            // Ignoring the mouse lets clicks pass through to whatever lies underneath.
            MouseFilter = MouseFilterEnum.Ignore;
            FocusMode = FocusModeEnum.None;
            SetAnchorsPreset(LayoutPreset.FullRect);
        }

        public int Count => _marks.Count;
        /// <summary>How many marks wind up — it tells a wind-up from a plain advance without reading colour.</summary>
        public int Winding { get; private set; }
        public bool HeadShown => _headScale > 0;
        public bool HeadUnguardable { get; set; }
        public bool HeadBig { get; set; }
        /// <summary>"x,y,kind;" per mark, in order.</summary>
        public string Describe()
        {
            var sb = new StringBuilder();
            foreach (var mark in _marks)
                sb.Append($"{mark.Mark.X:0},{mark.Mark.Y:0},{mark.Kind};");
            return sb.ToString();
        }

        /// <summary>
        /// Projects the threats onto the screen. A threat whose body is already inside the inset border
        /// gets no mark; the rest get one where the ray from the player meets that border.
        /// </summary>
        public void Place(List<(Vector3 Point, Threat Kind)> threats, Vector3 own, float timeS, Vector3 head, float headSnap)
        {
            // Taken before clearing, so a frame that drops from some marks to none still redraws
            // and erases the old ones.
            var hadAny = _marks.Count > 0 || _headScale > 0;
            _marks.Clear();
            Winding = 0;
            _headScale = 0;
            // Outside the tree there is no viewport, so the marks stay cleared and no redraw is
            // queued.
            if (!IsInsideTree())
                return;

            var camera = threats.Count > 0 || headSnap > 0 ? GetViewport()?.GetCamera3D() : null;
            // A 1080 px tall viewport gives 1080 / 720 = 1.5.
            var scale = GetViewportRect().Size.Y / ReferenceHeightPx;
            // The head mark is placed only when the head point is in front of the camera.
            if (camera != null && headSnap > 0 && !camera.IsPositionBehind(head))
            {
                _head = camera.UnprojectPosition(head);
                // headSnap grows the mark; 0.5 at 1080 px gives 1.5 × 1.25 × 0.5 ≈ 0.94.
                _headScale = scale * HeadScale * headSnap;
            }

            if (threats.Count > 0 && camera != null)
            {
                var size = GetViewportRect().Size;
                var margin = MarginPx * scale;
                var bottom = size.Y - BottomMarginPx * scale;
                // Rays start at the player's screen point, or at the screen centre if the player
                // is behind the camera.
                var from = camera.IsPositionBehind(own) ? size * 0.5f : camera.UnprojectPosition(own);
                foreach (var (point, kind) in threats)
                {
                    var body = point + Vector3.Up * BodyM;
                    var behind = camera.IsPositionBehind(body);
                    var onScreen = behind ? Vector2.Zero : camera.UnprojectPosition(body);
                    // At 720 px this box runs from 40 to 680 across and from 40 to 608 down; a
                    // body inside it is visible and gets no mark.
                    if (!behind && onScreen.X >= margin && onScreen.X <= size.X - margin && onScreen.Y >= margin && onScreen.Y <= bottom)
                        continue;
                    // A point behind the camera has no usable projection, so its direction is
                    // taken on the ground instead.
                    var direction = behind ? GroundDirection(camera, own, point) : onScreen - from;
                    if (!ThreatWatch.EdgePoint(from.X, from.Y, direction.X, direction.Y, margin, margin, size.X - margin, bottom, out var x, out var y))
                        continue;
                    _marks.Add((new Vector2(x, y), direction.Angle(), scale * MarkScale(kind, own.DistanceTo(point), timeS), kind));
                    if (ThreatWatch.WindsUp(kind))
                        Winding++;
                }
            }

            // Redraw only when there was or is something to show.
            if (hadAny || _marks.Count > 0 || _headScale > 0)
                QueueRedraw();
        }

        /// <summary>Screen direction of a point behind the camera, read on the ground plane.</summary>
        static Vector2 GroundDirection(Camera3D cam, Vector3 own, Vector3 at)
        {
            var offset = at - own;
            var right = cam.GlobalBasis.X;
            // Forward is flattened to the ground so that camera pitch does not shrink the ahead
            // component.
            var forward = -cam.GlobalBasis.Z;
            forward.Y = 0;
            // The Y value is negated because screen Y grows downward, so a threat ahead of the
            // player points up.
            return new Vector2(offset.Dot(right), -offset.Dot(forward.Normalized()));
        }

        static float MarkScale(Threat kind, float distanceM, float timeS)
        {
            if (ThreatWatch.WindsUp(kind))
                return WindScale * (1 + PulseDepth * Mathf.Sin(timeS * PulseRate));
            if (kind == Threat.HitFrom)
                return HitScale;
            // At 16.5 m, t = (16.5 − 8) / 17 = 0.5, giving 0.825; the size is 1 inside 8 m and
            // 0.65 beyond 25 m.
            return Mathf.Lerp(1f, FarScale, Mathf.Clamp((distanceM - NearM) / (FarM - NearM), 0f, 1f));
        }

        public override void _Draw()
        {
            foreach (var mark in _marks)
            {
                // The rotation turns the shape's +X tip along the ray.
                var t = new Transform2D(mark.Angle, mark.Mark).ScaledLocal(Vector2.One * mark.Scale);
                // The outline goes first so the fill covers its inner part.
                Polygon(t, OutlineShape, Outline);
                Polygon(t, Shape, ColourOf(mark.Kind));
                // The icon sits IconGap scaled units back from the mark, toward the screen centre.
                Icon(mark.Kind, mark.Mark - Vector2.FromAngle(mark.Angle) * IconGap * mark.Scale, mark.Scale);
            }
            if (_headScale <= 0)
                return;

            // A rotation of Pi/2 turns +X to screen-down, so the arrow points down at the head.
            var head = new Transform2D(Mathf.Pi / 2, _head).ScaledLocal(Vector2.One * _headScale);
            Polygon(head, OutlineShape, Outline);
            Polygon(head, Shape, HeadUnguardable ? UnguardableColour : WindColour);
            if (HeadBig)
            {
                // The second arrow is stacked above the first.
                var second = new Transform2D(Mathf.Pi / 2, _head - new Vector2(0, BigStackGap * _headScale)).ScaledLocal(Vector2.One * _headScale);
                Polygon(second, OutlineShape, Outline);
                Polygon(second, Shape, HeadUnguardable ? UnguardableColour : WindColour);
            }
            if (HeadUnguardable)
                Icon(Threat.Unguardable, _head - new Vector2(0, (IconGap + (HeadBig ? BigStackGap : 0)) * _headScale), _headScale);
        }

        /// <summary>
        /// Any other kind uses the chase colour.
        /// </summary>
        static Color ColourOf(Threat kind) => kind switch
        {
            Threat.WindingUp => WindColour,
            Threat.Unguardable => UnguardableColour,
            Threat.HitFrom => HitColour,
            _ => ChaseColour,
        };

        void Icon(Threat kind, Vector2 at, float scale)
        {
            // HitFrom gets a star and Unguardable gets bangs; other kinds get no icon.
            if (kind == Threat.HitFrom)
            {
                var t = new Transform2D(0, at).ScaledLocal(Vector2.One * scale);
                Polygon(t, OutlineStar, Outline);
                Polygon(t, Star, HitColour);
                return;
            }
            if (kind != Threat.Unguardable)
                return;
            // The grown outline pass goes under the fill.
            Bangs(at, scale, IconOutline, Outline);
            Bangs(at, scale, 0, UnguardableColour);
        }

        /// <summary>Two exclamation marks, one either side of <paramref name="at"/>.</summary>
        void Bangs(Vector2 at, float scale, float grow, Color colour)
        {
            foreach (var side in BangSides)
                foreach (var part in BangParts)
                    DrawRect(new Rect2(at + (part.Position + new Vector2(side, 0)) * scale, part.Size * scale).Grow(grow * scale), colour);
        }

        void Polygon(Transform2D t, Vector2[] shape, Color colour)
        {
            // Four-point shapes use _points and any other length uses _starPoints, so every call
            // overwrites the previous contents of the chosen buffer.
            var points = shape.Length == _points.Length ? _points : _starPoints;
            for (var i = 0; i < shape.Length; i++)
                points[i] = t * shape[i];
            DrawColoredPolygon(points, colour);
        }
    }
}
