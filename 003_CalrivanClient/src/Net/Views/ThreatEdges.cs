using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The ring that points out what is about to land on the player. Reads
/// <see cref="ThreatWatch.EdgePoint"/> straight, so the glyph sits exactly where the ray meets the
/// border.
/// </summary>
public partial class ThreatEdges : CanvasLayer
{
    /// <summary>
    /// CanvasLayer draws layers in ascending order, so this ring covers every layer with a lower
    /// number.
    /// </summary>
    public const int EdgeLayer = 49;
    /// <summary>Inset from the left, right and top borders.</summary>
    public const float MarginPx = 40f;
    /// <summary>Inset from the bottom border.</summary>
    public const float BottomMarginPx = 112f;
    /// <summary>
    /// Distances over which a chasing mark shrinks from full size to <see cref="FarScale"/>.
    /// </summary>
    public const float NearM = 8f, FarM = 25f;
    /// <summary>
    /// At 16.5 m, halfway from NearM to FarM, a chasing mark draws at lerp(1, .65, .5) = .825 of
    /// full size.
    /// </summary>
    public const float FarScale = .65f;
    /// <summary>Size of a winding-up mark, pulsed by <see cref="PulseDepth"/> at <see cref="PulseRate"/>.</summary>
    public const float WindScale = 1.4f;
    /// <summary>
    /// A wind-up mark swings between 1.4 × .88 ≈ 1.23 and 1.4 × 1.12 ≈ 1.57, once every 2π / 18 ≈
    /// .35 s of timeS.
    /// </summary>
    public const float PulseDepth = .12f, PulseRate = 18f;
    public const float HeadScale = 1.25f;
    /// <summary>
    /// Height above a threat's point used for the on-screen test, so the test reads the body rather
    /// than the feet.
    /// </summary>
    public const float BodyM = .6f;
    /// <summary>Mark size is authored for 720 px of height, so a 1080 viewport renders everything 1.5x.</summary>
    const float ReferenceHeightPx = 720f;
    /// <summary>
    /// How far an icon sits behind its mark.
    /// </summary>
    public const float IconGap = 30f;
    /// <summary>
    /// Offset of the second head mark when the head mark is big.
    /// </summary>
    public const float BigStackGap = 16f;
    /// <summary>Size of a mark for where a hit came from.</summary>
    public const float HitScale = 1.2f;
    /// <summary>
    /// Horizontal offset in reference pixels of each exclamation mark from the icon centre, before
    /// scaling.
    /// </summary>
    const float BangApart = 5.5f;
    const float IconOutline = 1.5f;

    /// <summary>A threat that closes on the player — red.</summary>
    public static readonly Color ChaseColour = new Color(1f, .36f, .14f, .8f);
    /// <summary>An attack still winding up.</summary>
    public static readonly Color WindColour = new Color(1f, .84f, .32f, 1f);
    /// <summary>A winding attack the player has no answer to.</summary>
    public static readonly Color UnguardableColour = new Color(1f, .1f, .06f, 1f);
    /// <summary>Where a hit came from.</summary>
    public static readonly Color HitColour = new Color(1f, .93f, .8f, 1f);
    public static readonly Color Outline = new Color(.16f, .05f, .02f, .9f);
    /// <summary>
    /// Shape must keep the same point count as OutlineShape, because Polygon picks its scratch
    /// buffer by length alone.
    /// </summary>
    static readonly Vector2[] Shape = { new Vector2(14, 0), new Vector2(-9, -13), new Vector2(-3, 0), new Vector2(-9, 13) };
    static readonly Vector2[] OutlineShape = { new Vector2(18, 0), new Vector2(-12, -17), new Vector2(-5, 0), new Vector2(-12, 17) };
    /// <summary>
    /// Star must keep the same point count as OutlineStar, for the same scratch-buffer reason.
    /// </summary>
    static readonly Vector2[] Star = StarShape(11, 4.5f);
    static readonly Vector2[] OutlineStar = StarShape(14, 7);
    static readonly Rect2 Bar = new Rect2(-2.5f, -12, 5, 12);
    static readonly Rect2 Dot = new Rect2(-2.5f, 4, 5, 5);
    static readonly Rect2[] BangParts = { Bar, Dot };
    static readonly float[] BangSides = { -BangApart, BangApart };
    readonly Canvas _canvas = new Canvas();
    /// <summary>
    /// Reused each frame and cleared in Set, so the caller's list is never handed to the canvas.
    /// </summary>
    readonly List<(Vector3 Point, Threat Kind)> _threats = new List<(Vector3 Point, Threat Kind)>();

    public ThreatEdges()
    {
        Name = "ThreatEdges";
        Layer = EdgeLayer;
        AddChild(_canvas);
    }

    public int Shown => _canvas.Count;
    public int ShownWinding => _canvas.Winding;

    public string Describe() => _canvas.Describe();

    public override void _Process(double delta)
    {
        // The ring shows only while the node it hangs under is visible in the tree.
        var root = GetParent() as Node3D;
        // With no Node3D parent the ring stays visible.
        _canvas.Visible = root == null || root.IsVisibleInTree();
    }

    public bool HeadShown => _canvas.HeadShown;
    public bool HeadBig => _canvas.HeadShown && _canvas.HeadBig;

    /// <summary>
    /// Hands this frame's threats to the ring. <paramref name="edges"/> is the player's setting: off,
    /// only the edge marks go dark and the head mark stays. <paramref name="own"/> is the player's
    /// position and <paramref name="timeS"/> is the wind-up pulse's clock.
    /// </summary>
    public void Set(List<(Vector3 Point, Threat Kind)> threats, Vector3 own, float timeS,
        bool edges, Vector3 head, float headSnap, bool headUnguardable = false, bool headBig = false)
    {
        // With edges off the list stays empty, yet Place still runs so the head mark can show.
        _threats.Clear();
        if (edges)
            _threats.AddRange(threats);
        _canvas.HeadUnguardable = headUnguardable;
        _canvas.HeadBig = headBig;
        _canvas.Place(_threats, own, timeS, head, headSnap);
    }

    /// <summary>Alternating points between the two radii, starting along +X.</summary>
    static Vector2[] StarShape(float outer, float inner)
    {
        // Eight tips and eight notches, 22.5° apart; even indices sit on the outer radius.
        var points = new Vector2[8 * 2];
        for (var i = 0; i < points.Length; i++)
            points[i] = Vector2.FromAngle(i * Mathf.Pi / 8) * (i % 2 == 0 ? outer : inner);
        return points;
    }
}
