using Godot;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>
/// Blurs whatever the layers below it drew, on screen, in two Gaussian
/// passes: a viewport back-buffer copy feeds the horizontal pass, and a
/// second copy feeds the vertical pass with the horizontal result.
/// </summary>
public partial class WorldBackdrop : CanvasLayer
{
    /// <summary>Below every UI layer, so the blur samples only what is drawn
    /// beneath the UI.</summary>
    public const int BelowAllUiLayers = -128;
    /// <summary>
    /// This path is loaded here and also compared against a material's resource path, so both must
    /// name the same file.
    /// </summary>
    private const string ShaderPath = "res://src/ui-shell/Windows/WorldBlur.gdshader";
    private static readonly StringName SigmaParameter = "sigma_px";
    private static readonly StringName DirectionParameter = "direction";

    private readonly ColorRect _horizontal;
    private readonly ColorRect _vertical;

    public WorldBackdrop()
    {
        Name = "WorldBackdrop";
        // The lowest canvas layer, so the copies capture what is drawn before any UI layer.
        Layer = BelowAllUiLayers;
        // Starts hidden with a sigma of 0.
        Visible = false;
        var shader = GD.Load<Shader>(ShaderPath);
        // Child order matters: each copy snapshots the viewport as drawn so far, so the second
        // copy holds the horizontal pass's output.
        AddChild(new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport });
        _horizontal = Pass(shader, Vector2.Right);
        AddChild(_horizontal);
        AddChild(new BackBufferCopy { CopyMode = BackBufferCopy.CopyModeEnum.Viewport });
        _vertical = Pass(shader, Vector2.Down);
        AddChild(_vertical);
    }

    /// <summary>The Gaussian sigma, in screen pixels; 0 = off.</summary>
    public float SigmaPx { get; private set; }

    /// <summary>
    /// Both passes always take the same sigma, so the blur is equal in both directions.
    /// </summary>
    public void SetSigma(float sigmaPx)
    {
        SigmaPx = sigmaPx;
        SetPassSigma(_horizontal, sigmaPx);
        SetPassSigma(_vertical, sigmaPx);
    }

    private static ColorRect Pass(Shader shader, Vector2 direction)
    {
        var material = new ShaderMaterial { Shader = shader };
        material.SetShaderParameter(DirectionParameter, direction);
        // Ignored by the mouse so the full-screen rects do not swallow input meant for anything
        // beneath them.
        var pass = new ColorRect { Material = material, MouseFilter = Control.MouseFilterEnum.Ignore };
        // Full-rect anchors keep each pass covering the whole layer when the viewport resizes.
        pass.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return pass;
    }

    /// <summary>
    /// The cast holds for passes built by Pass, which always assigns a ShaderMaterial.
    /// </summary>
    private static void SetPassSigma(ColorRect pass, float sigmaPx) =>
        ((ShaderMaterial)pass.Material).SetShaderParameter(SigmaParameter, sigmaPx);

    /// True when the pass's material is the blur shader with the current
    /// sigma, and that sigma is above zero.
    private bool PassBlurs(ColorRect pass) =>
        pass.Material is ShaderMaterial stack
            && stack.Shader?.ResourcePath == ShaderPath
            && stack.GetShaderParameter(SigmaParameter).AsSingle() == SigmaPx
            && SigmaPx > 0f;
}
