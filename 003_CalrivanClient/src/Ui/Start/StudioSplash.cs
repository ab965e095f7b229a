/*
 * Plays a timed studio splash on a full-screen black layer. A spark rises from below and settles
 * at the left of the centered wordmark, then sweeps right while a shader burns the name in behind
 * it. Embers then burst, the name fades, and finally the black backdrop fades and the node frees
 * itself. _Process picks each phase by comparing one clamped clock against the cumulative end
 * times, and Place sizes everything to the viewport height and reruns on resize. Any key or button
 * press jumps straight to the backdrop fade.
 */
using Godot;

namespace Calrivan.Client.Ui.Start;

public sealed partial class StudioSplash : CanvasLayer
{
    public static readonly Color Ember = new(1.00f, 0.55f, 0.18f, 1f);
    public static readonly Color Hot = new(1.00f, 0.86f, 0.58f, 1f);

    public const string WordmarkPath = "res://studio.png";
    /// <summary>
    /// Cumulative phase ends in seconds, which must ascend: rise 0–1.1, light 1.1–2.3, hold to 3.3,
    /// name fade to 3.9, backdrop fade to 4.3.
    /// </summary>
    public const float RiseEndS = 1.1f;
    public const float LightEndS = 2.3f;
    public const float HoldEndS = 3.3f;
    public const float FadeEndS = 3.9f;
    public const float RevealEndS = 4.3f;
    /// <summary>
    /// Caps each frame's advance, so a one-second stall moves the clock only 0.05 s instead of
    /// skipping whole phases.
    /// </summary>
    public const float MaxStepS = 0.05f;
    /// <summary>
    /// The wordmark texture is drawn at its pixel size on a 1080-high viewport; at 720 high it is
    /// scaled by 0.667.
    /// </summary>
    public const float WordmarkScreenPx = 1080f;
    public const int SplashLayer = 128;
    /// <summary>
    /// Fraction of the screen height below the name's centre where the spark starts.
    /// </summary>
    public const float RiseFromScreen = 0.32f;

    /// <summary>
    /// Reads 0 once the mark is hidden by a skip or the final reveal; otherwise it reads the fade's
    /// alpha.
    /// </summary>
    public float NameAlpha => _mark.Visible ? _mark.Modulate.A : 0f;

    /// <summary>
    /// Trace at reveal 0.5: a pixel at UV.x 0.5 has d 0, so it is lit and fully hot. A pixel at x
    /// 0.05 has d 0.45, so heat is 0 and it shows the texture colour. Pixels right of the edge by
    /// more than edge_width are transparent.
    /// </summary>
    private const string LightShader = """
        shader_type canvas_item;
        // reveal: the burning edge across the name (0 left, 1 right). Lit text just behind the edge is hot, then ember,
        // and cools to the texture's white over cool_width.
        uniform float reveal = 0.0;
        uniform float edge_width = 0.05;
        uniform float cool_width = 0.45;
        uniform vec4 ember : source_color;
        uniform vec4 hot : source_color;
        void fragment() {
            vec4 m = COLOR;
            vec4 t = texture(TEXTURE, UV);
            float d = reveal - UV.x;
            float lit = smoothstep(-edge_width, 0.0, d);
            float heat = 1.0 - clamp(d / cool_width, 0.0, 1.0);
            vec3 col = mix(t.rgb, ember.rgb, heat * heat);
            col = mix(col, hot.rgb, exp(-abs(d) / edge_width) * lit);
            COLOR = vec4(col, t.a * lit) * m;
        }
        """;

    private ColorRect _back;
    private TextureRect _mark;
    private ShaderMaterial _light;
    private Spark _spark;
    private CpuParticles2D _trail;
    private CpuParticles2D _embers;
    private StudioSting _sting;

    // Clock.
    private float _t;
    private bool _skipped;
    /// <summary>
    /// Ensures the one-shot ember burst is started only once during the hold phase.
    /// </summary>
    private bool _embersOut;

    public override void _Ready()
    {
        Layer = SplashLayer;

        // Stop keeps mouse clicks from reaching controls beneath the splash.
        _back = new ColorRect { Color = Colors.Black, MouseFilter = Control.MouseFilterEnum.Stop };
        _back.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_back);

        _light = new ShaderMaterial { Shader = new Shader { Code = LightShader } };
        _light.SetShaderParameter("ember", Ember);
        _light.SetShaderParameter("hot", Hot);

        _mark = new TextureRect
        {
            Texture = GD.Load<Texture2D>(WordmarkPath),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Material = _light,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        AddChild(_mark);

        // World-space, in front of the mark so the embers read against it.
        _trail = Particles(amount: 70, lifetimeS: 0.9f, speed: 45f, gravityY: -35f, scale: 4f);
        _embers = Particles(amount: 36, lifetimeS: 2f, speed: 35f, gravityY: -50f, scale: 4.5f);
        // Embers stay idle until the hold phase; Place sizes their emission rectangle to the name.
        _embers.OneShot = true;
        _embers.Emitting = false;
        _embers.EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle;

        _spark = new Spark();
        AddChild(_spark);

        _sting = new StudioSting();
        AddChild(_sting);

        Place();
        // _ExitTree removes this handler, so the viewport stops calling Place on a freed splash.
        GetViewport().SizeChanged += Place;
    }

    public override void _ExitTree()
    {
        GetViewport().SizeChanged -= Place;
    }

    public override void _Process(double delta)
    {
        _t += Mathf.Min((float)delta, MaxStepS);
        if (_skipped)
        {
            // A skip sets the clock to FadeEndS, so k runs from 0 to 1 over the 0.4 s after the
            // skip.
            Reveal((_t - FadeEndS) / (RevealEndS - FadeEndS));
            return;
        }

        var (left, right, cy) = NameSpan();
        var size = GetViewport().GetVisibleRect().Size;

        if (_t < RiseEndS)
        {
            // Ease-out: at half the rise, k is 1 − 0.5³ = 0.875.
            float k = Ease(_t / RiseEndS);
            // Arcs up out of the exhaust trail before settling onto the left edge.
            var start = new Vector2(size.X * 0.5f, cy + size.Y * RiseFromScreen);
            // The sideways wobble of up to 6 px shrinks to nothing as k reaches 1.
            _spark.Position = start.Lerp(new Vector2(left, cy), k) + new Vector2(Mathf.Sin(_t * 9f) * 6f * (1f - k), 0f);
            _spark.Flare = 0.6f + 0.4f * k;
        }
        else if (_t < LightEndS)
        {
            float k = (_t - RiseEndS) / (LightEndS - RiseEndS);
            _light.SetShaderParameter("reveal", k);
            // The spark crosses the inset name span while the shader edge runs from 0 to 1.
            _spark.Position = new Vector2(Mathf.Lerp(left, right, k), cy);
            // The flare spikes to 2.4 at first light and decays to about 1.19 by k 0.25.
            _spark.Flare = 1f + 1.4f * Mathf.Exp(-k * 8f);
        }
        else if (_t < HoldEndS)
        {
            // Pushes reveal to 1.6, so even the right end gets d 0.6, beyond cool_width, and cools
            // to white.
            _light.SetShaderParameter("reveal", 1f + ((_t - LightEndS) / (HoldEndS - LightEndS)) * 0.6f);
            // Reaches 0 within 0.25 s, after which Spark draws nothing.
            _spark.Flare = Mathf.Max(0f, 1f - ((_t - LightEndS) * 4f));
            _trail.Emitting = false;
            if (!_embersOut)
            {
                _embersOut = true;
                _embers.Emitting = true;
            }
        }
        else if (_t < FadeEndS)
        {
            _mark.Modulate = new Color(1f, 1f, 1f, 1f - ((_t - HoldEndS) / (FadeEndS - HoldEndS)));
        }
        else
        {
            Reveal((_t - FadeEndS) / (RevealEndS - FadeEndS));
        }

        // The trail emits in world space, so moving it leaves already emitted particles behind the
        // spark.
        _trail.Position = _spark.Position;
    }

    public override void _Input(InputEvent e)
    {
        // Reacts only to fresh presses, ignoring releases, echoes, motion and repeats after a
        // skip.
        if (!e.IsPressed() || e.IsEcho() || e is InputEventMouseMotion || _skipped)
        {
            return;
        }
        // Marks the press handled so other nodes do not also react to it.
        GetViewport().SetInputAsHandled();
        _skipped = true;
        _t = FadeEndS;
        _mark.Visible = _spark.Visible = false;
        _trail.Emitting = _embers.Emitting = false;
        _sting?.FadeOut();
    }

    private void Reveal(float k)
    {
        _mark.Visible = _spark.Visible = false;
        // The backdrop alpha goes from 1 to 0, then k ≥ 1 frees the whole layer with its children.
        _back.Modulate = new Color(1f, 1f, 1f, 1f - Mathf.Clamp(k, 0f, 1f));
        if (k >= 1f)
        {
            QueueFree();
        }
    }

    private static float Ease(float k) => 1f - Mathf.Pow(1f - Mathf.Clamp(k, 0f, 1f), 3f);

    private (float Left, float Right, float Cy) NameSpan()
    {
        // Trims 3% of the drawn width from each side of the span the spark travels.
        float inset = _mark.Size.X * 0.03f;
        return (_mark.Position.X + inset, _mark.Position.X + _mark.Size.X - inset, _mark.Position.Y + (_mark.Size.Y * 0.5f));
    }

    private void Place()
    {
        var size = GetViewport().GetVisibleRect().Size;
        var marked = _mark.Texture?.GetSize() ?? Vector2.Zero;
        // On a 1440-high viewport, a texture is drawn at 1.333 times its pixel size.
        var drawn = marked * (size.Y / WordmarkScreenPx);
        _mark.Size = drawn;
        _mark.Position = (size - drawn) * 0.5f;
        _embers.Position = size * 0.5f;
        // The ember rectangle covers the centre 90% of the name's width and 40% of its height.
        _embers.EmissionRectExtents = new Vector2(drawn.X * 0.45f, drawn.Y * 0.2f);
    }

    private CpuParticles2D Particles(int amount, float lifetimeS, float speed, float gravityY, float scale)
    {
        var ramp = new Gradient();
        // Each particle fades from opaque hot to transparent ember over its lifetime.
        ramp.SetColor(0, new Color(Hot, 1f));
        ramp.SetColor(1, new Color(Ember, 0f));
        var particles = new CpuParticles2D
        {
            Amount = amount,
            Lifetime = lifetimeS,
            Direction = Vector2.Up,
            Spread = 50f,
            InitialVelocityMin = speed * 0.5f,
            InitialVelocityMax = speed,
            Gravity = new Vector2(0f, gravityY),
            ScaleAmountMin = scale * 0.5f,
            ScaleAmountMax = scale,
            ColorRamp = ramp,
            LocalCoords = false,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
        };
        AddChild(particles);
        return particles;
    }

    private sealed partial class Spark : Node2D
    {
        private const float GlowRadiusPx = 110f;
        private const float GlowAlpha = 0.55f;
        private const float CorePx = 6f;
        private const int GlowTexturePx = 256;

        private GradientTexture2D _glow;

        // 1.0 while travelling, spiking hot at first light, then gone — the edge takes over from here.
        public float Flare
        {
            get => _flare;
            // Redraws on every change so the glow size follows the phase logic.
            set { _flare = value; QueueRedraw(); }
        }
        private float _flare = 1f;

        public override void _Ready()
        {
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
            // A radial fill from the centre to the top-middle makes the gradient end at the
            // texture edge, fading the glow to transparent.
            _glow = new GradientTexture2D
            {
                Gradient = new Gradient
                {
                    Offsets = [0f, 0.25f, 0.6f, 1f],
                    Colors =
                    [
                        new Color(Ember, GlowAlpha),
                        new Color(Ember, GlowAlpha * 0.45f),
                        new Color(Ember, GlowAlpha * 0.1f),
                        new Color(Ember, 0f),
                    ],
                },
                Width = GlowTexturePx,
                Height = GlowTexturePx,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(0.5f, 0f),
            };
        }

        public override void _Draw()
        {
            if (_flare <= 0f)
            {
                return;
            }
            // Uses the same height scale as the wordmark so the glow keeps its size relative to
            // the name.
            float scale = GetViewport().GetVisibleRect().Size.Y / StudioSplash.WordmarkScreenPx;
            float radius = GlowRadiusPx * _flare * scale;

            // A flare above 1 enlarges the radius, but alpha is capped at 1.
            DrawTextureRect(_glow, new Rect2(-radius, -radius, radius * 2f, radius * 2f), false, new Color(1f, 1f, 1f, Mathf.Min(1f, _flare)));
            DrawCircle(Vector2.Zero, CorePx * 1.8f * _flare * scale, new Color(Hot, 0.35f * Mathf.Min(1f, _flare)));
            DrawCircle(Vector2.Zero, CorePx * _flare * scale, new Color(1f, 0.97f, 0.9f, Mathf.Min(1f, _flare)));
        }
    }
}
