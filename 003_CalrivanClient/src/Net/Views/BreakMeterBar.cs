using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The break bar: a floating bar above the boss. It rides as a child of the boss body,
/// billboarded to face the camera, with a prompt label above it.
///
/// Two unshaded quads: a dark back plate, and the fill, scaled in X and shifted so its
/// left edge stays pinned as it empties.
/// Both carry <c>BillboardKeepScale</c>, so the bar faces the camera while the fill keeps
/// its own X scale.
/// </summary>
public partial class BreakMeterBar : Node3D
{
    /// <summary>Full bar width.</summary>
    private const float Width = 1.6f;
    private const float Height = 0.16f;

    private readonly MeshInstance3D _fill;
    private readonly Label3D _label;

    /// <param name="bossHeight">Where above the body origin to ride, so the boss decides the
    /// clearance.</param>
    public BreakMeterBar(Node3D boss, float bossHeight)
    {
        Name = "BreakMeter";
        // The bar rides half a unit above the given height, and the label sits another 0.28 above
        // the bar.
        Position = new Vector3(0f, bossHeight + 0.5f, 0f);

        // 64-point text, 14-point outline, drawn over everything and facing the camera.
        _label = new Label3D
        {
            FontSize = 64,
            OutlineSize = 14,
            PixelSize = 0.006f,
            NoDepthTest = true,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            Modulate = new Color(0.92f, 0.78f, 1f, 1f),
            OutlineModulate = new Color(0.12f, 0.05f, 0.16f, 1f),
            Position = new Vector3(0f, 0.28f, 0f),
        };
        // Bit 2 is render layer 3, the same layer both quads use, so a camera cull mask treats
        // label and bar alike.
        _label.Layers = 1u << 2;

        // Back plate first at priority 0, fill above it at priority 1.
        AddChild(Quad(Width + 0.08f, Height + 0.08f, new Color(0.1f, 0.05f, 0.12f, 0.9f), priority: 0));
        _fill = Quad(Width, Height, new Color(0.83f, 0.49f, 1f, 1f), priority: 1);
        AddChild(_fill);
        AddChild(_label);
        // The bar parents itself to the boss and follows it from then on, so callers must not add
        // it to another node.
        boss.AddChild(this);
    }

    /// <summary>Show <paramref name="fill"/> (0..1) with the prompt text above it.</summary>
    public void Set(float fill, string label)
    {
        // Out-of-range input is clamped. An empty bar keeps a 0.001 X scale, since a zero scale
        // would make the transform singular.
        var clamped = Mathf.Clamp(fill, 0f, 1f);
        // Quad is centred; shifting by half the lost width keeps the left edge pinned.
        _fill.Scale = new Vector3(Mathf.Max(clamped, 0.001f), 1f, 1f);
        // At fill 0.25 the fill is 0.4 wide and shifted by −0.6, so its left edge stays at −0.8,
        // as on a full bar.
        _fill.Position = new Vector3(-0.5f * Width * (1f - clamped), 0f, 0f);
        _label.Text = label;
    }

    /// <summary>
    /// Each quad gets its own material, so the plate and fill keep separate colours and priorities.
    /// </summary>
    private static MeshInstance3D Quad(float w, float h, Color c, int priority) => new()
    {
        Mesh = new QuadMesh { Size = new Vector2(w, h) },
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        Layers = 1u << 2,
        MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = c,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            // Keep the bar's width constant while the fill's X scale drains.
            BillboardKeepScale = true,
            NoDepthTest = true,
            RenderPriority = priority,
            // Fog would wash the colours out; the bar stays flat through it.
            DisableFog = true,
        },
    };
}
