using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Video;

/// <summary>
/// Carries every video setting the user chose onto the running game: edge smoothing
/// (TAA, FXAA or SMAA) on the viewport, the preset's shadow atlas and filter quality on
/// the rendering server, MSAA, the grass and sun PCSS hints on the root window, per-sun
/// shadows, the FSR render scale and the scene Environment's SSAO and SSIL. Also mutes
/// Master while the window is unfocused when the audio setting asks for it.
/// </summary>
public partial class VideoNode : Node
{
  public string AppliedPreset => _applied?.ToString() ?? "";
  public string AppliedShadows => _shadows?.ToString() ?? "";
  public float AppliedRenderScale => GetViewport()?.Scaling3DScale ?? 1f;

  private readonly ISettingsStore _settings;
  private readonly float? _scaleOverride;

  /// <summary>Window meta each confined scene's grass fog follows.</summary>
  public const string GrassPresetMeta = "graphics_preset";

  /// <summary>Meta that carries the shadow flag authored on a sun.</summary>
  public const string SunShadowMeta = "hg_scene_shadow";

  /// <summary>Window meta that tells whether the preset spends Contact Hardening Shadows on suns.</summary>
  public const string SunPcssMeta = "sun_pcss";

  /// <summary>Meta that carries the angular distance a sun is authored with.</summary>
  public const string SunAngularMeta = "hg_sun_angular";

  private GraphicsPreset? _applied;
  private AntiAliasing? _smoothing;
  private ShadowLevel? _shadows;
  private int _lampAtlas = -1;
  private Environment? _env;
  private bool _sceneSsao;
  private bool _sceneSsil;
  private bool _focused = true;

  public VideoNode(ISettingsStore settings, float? scaleOverride = null)
  {
    _settings = settings;
    _scaleOverride = scaleOverride;
    // Keep processing while the tree is paused.
    ProcessMode = ProcessModeEnum.Always;
  }

  /// <summary>
  /// Follow window resizes and lights entering the tree, then apply the current settings.
  /// </summary>
  public override void _Ready()
  {
    GetWindow().SizeChanged += ApplyRenderScale;
    GetTree().NodeAdded += OnNodeAdded;
    Apply();
  }

  public override void _ExitTree()
  {
    GetWindow()?.SizeChanged -= ApplyRenderScale;
    GetTree().NodeAdded -= OnNodeAdded;
  }

  /// <summary>Apply the current Video settings to this viewport and the window's lamps.</summary>
  public void Apply()
  {
    if (!IsInsideTree()) return;
    var graphics = _settings.Current.Graphics;
    var preset = graphics.Preset;
    // Rendering-server and window-meta work runs only when the preset or shadow level changed; the
    // steps after the block guard their own changes, so Apply can be called repeatedly.
    if (_applied != preset || _shadows != graphics.Shadows)
    {
      var budget = GraphicsPresetValues.Of(preset);
      RenderingServer.DirectionalShadowAtlasSetSize(budget.SunAtlas(graphics.Shadows), true);
      RenderingServer.DirectionalSoftShadowFilterSetQuality(budget.ShadowFilter);
      RenderingServer.PositionalSoftShadowFilterSetQuality(budget.LampShadowFilter);
      GetViewport().Msaa3D = budget.Msaa;
      // The grass may follow another preset's tier; without GrassAs it follows the chosen preset,
      // stored as its int value.
      GetTree().Root.SetMeta(GrassPresetMeta, (int)(budget.GrassAs ?? preset));
      GetTree().Root.SetMeta(SunPcssMeta, budget.SunPcss);
      // Both fields must be set before ApplyShadows: FitSun returns early while _shadows is null
      // and reads _applied for the PCSS choice, so setting them after would fit suns to the
      // previous preset.
      _applied = preset;
      _shadows = graphics.Shadows;
      ApplyShadows(graphics.Shadows);
      GD.Print($"video: preset {preset}, shadows {graphics.Shadows}");
    }
    ApplySmoothing(graphics.AntiAliasing);
    ApplyRenderScale();
    AssertEnvironment();
    ApplyMute();
  }

  private void ApplySmoothing(AntiAliasing smoothing)
  {
    if (_smoothing == smoothing) return;
    var viewport = GetViewport();
    viewport.UseTaa = smoothing == AntiAliasing.Temporal;
    viewport.ScreenSpaceAA = smoothing switch
    {
      AntiAliasing.FastApproximate => Viewport.ScreenSpaceAAEnum.Fxaa,
      AntiAliasing.Subpixel => Viewport.ScreenSpaceAAEnum.Smaa,
      _ => Viewport.ScreenSpaceAAEnum.Disabled,
    };
    _smoothing = smoothing;
    GD.Print($"video: edge smoothing {smoothing}");
  }

  /// <summary>
  /// Size the positional shadow atlas: High keeps the viewport's authored atlas, lower
  /// levels turn lamp shadows off. Every sun in the tree is refitted afterwards.
  /// </summary>
  private void ApplyShadows(ShadowLevel shadows)
  {
    var viewport = GetViewport();
    // The authored atlas size is captured once, before any level can set it to 0; reading it later
    // could capture 0, and High would then never bring lamp shadows back.
    if (_lampAtlas < 0) _lampAtlas = viewport.PositionalShadowAtlasSize;
    var size = shadows == ShadowLevel.High ? _lampAtlas : 0;
    if (viewport.PositionalShadowAtlasSize != size) viewport.PositionalShadowAtlasSize = size;
    // Owned is false so suns inside instanced scenes are found too.
    foreach (var sun in GetTree().Root.FindChildren("*", "DirectionalLight3D", true, false))
    {
      FitSun((DirectionalLight3D)sun);
    }
  }

  private void OnNodeAdded(Node node)
  {
    if (node is DirectionalLight3D sun) FitSun(sun);
  }

  /// <summary>
  /// Fit a sun of this viewport to the shadow level: its authored shadow flag is recorded
  /// once, Off turns its shadows off and every other level restores the authored flag.
  /// A preset without sun PCSS zeroes the angular distance; otherwise the authored
  /// angular distance is restored when the sun carries one.
  /// </summary>
  private void FitSun(DirectionalLight3D sun)
  {
    // Does nothing before the first Apply, and leaves suns that render into another viewport
    // alone.
    if (_shadows is not { } shadows || sun.GetViewport() != GetViewport()) return;
    // The authored flag is stored once, before anything changes it, so going Off and back restores
    // the scene's own choice rather than the last applied one.
    if (!sun.HasMeta(SunShadowMeta)) sun.SetMeta(SunShadowMeta, sun.ShadowEnabled);
    var enabled = shadows != ShadowLevel.Off && (bool)sun.GetMeta(SunShadowMeta);
    if (sun.ShadowEnabled != enabled) sun.ShadowEnabled = enabled;
    if (!GraphicsPresetValues.Of(_applied ?? GraphicsPreset.High).SunPcss)
    {
      sun.LightAngularDistance = 0f;
    }
    else if (sun.HasMeta(SunAngularMeta)) sun.LightAngularDistance = (float)sun.GetMeta(SunAngularMeta);
  }

  /// <summary>
  /// Match the 3D scene's internal resolution to the window's size and display scale
  /// through the preset's budget, or to the startup scale override when one was given.
  /// Below full scale the scene is upscaled with FSR.
  /// </summary>
  private void ApplyRenderScale()
  {
    var window = GetWindow();
    if (window is null) return;
    // Before any preset is applied, the High budget decides.
    var budget = GraphicsPresetValues.Of(_applied ?? GraphicsPreset.High);
    float scale;
    if (_scaleOverride is { } chosen)
    {
      scale = chosen;
    }
    else
    {
      var ratio = DisplayServer.ScreenGetScale(window.CurrentScreen);
      scale = budget.SceneScale(window.Size, ratio);
    }
    var viewport = GetViewport();
    // The approximate comparison skips repeated resize events that land on the same scale, which
    // also keeps the log quiet.
    if (Mathf.IsEqualApprox(viewport.Scaling3DScale, scale)) return;
    // At exactly 1.0 no upscaling happens, so Bilinear leaves the scene at native resolution.
    viewport.Scaling3DMode = scale < 1f ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
    viewport.FsrSharpness = 1f;
    viewport.Scaling3DScale = scale;
    // Invariant formatting keeps a period as the decimal separator in every locale.
    GD.Print(System.FormattableString.Invariant($"video: render scale {scale:0.00} of {window.Size.X}x{window.Size.Y}"));
  }

  /// <summary>
  /// Re-check the scene Environment every frame, so a newly loaded Environment is fitted
  /// to the preset as soon as it appears.
  /// </summary>
  public override void _Process(double delta)
  {
    AssertEnvironment();
  }

  /// <summary>
  /// Keep SSAO and SSIL on only where the scene's Environment authored them and the
  /// preset affords them.
  /// </summary>
  private void AssertEnvironment()
  {
    if (_applied is not { } preset) return;
    var env = GetViewport()?.FindWorld3D()?.Environment;
    if (env is null) return;
    // The SSAO and SSIL flags are captured only when a new Environment is first seen. Reading them
    // on later frames would see values this node already switched off, so a better preset could
    // not turn them back on.
    if (env != _env)
    {
      _env = env;
      _sceneSsao = env.SsaoEnabled;
      _sceneSsil = env.SsilEnabled;
    }
    var budget = GraphicsPresetValues.Of(preset);
    var ssao = _sceneSsao && budget.Ssao;
    var ssil = _sceneSsil && budget.Ssil;
    // Writes only on a difference, so the per-frame check leaves the Environment untouched while
    // nothing changes.
    if (env.SsaoEnabled != ssao) env.SsaoEnabled = ssao;
    if (env.SsilEnabled != ssil) env.SsilEnabled = ssil;
  }

  /// <summary>
  /// Mute Master when the setting asks for background muting and the window has no input
  /// focus.
  /// </summary>
  public override void _Notification(int what)
  {
    // These are application-level focus notifications, so muting follows the whole app losing
    // focus.
    if (what == NotificationApplicationFocusOut) { _focused = false; ApplyMute(); }
    else if (what == NotificationApplicationFocusIn) { _focused = true; ApplyMute(); }
  }

  private void ApplyMute()
  {
    var master = AudioServer.GetBusIndex("Master");
    // A missing bus gives a negative index and is skipped. The setting is read on every call, so
    // changing it takes effect on the next Apply or focus change.
    if (master >= 0) AudioServer.SetBusMute(master, !_focused && _settings.Current.Audio.MuteInBackground);
  }
}
