using Godot;
using System;
using Obririx;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// The one feedback layer: a single <see cref="CanvasLayer"/> at list position 90. It carries screen toasts, UI tags, tooltips
/// and the world-tooltip <see cref="WorldTooltipLayer"/>.
/// <para>
/// The layer's services arrive in one <see cref="FeedbackServices"/> injection, and its tree is built in the constructor. The world-space
/// root is the caller's <c>worldSpace</c> when one is supplied. Otherwise the layer owns a small Node3D of its own and frees it when the
/// layer is deleted, if that root never entered the tree.
/// </para><para>
/// The chrome is themed from the colour-theme setting. The panel theme takes the colour theme directly, and the plate themes take the
/// plate theme that <see cref="FeedbackStyle.PlateTheme"/> picks for it. Both are reapplied when the colour theme changes.
/// </para><para>
/// <see cref="Clock"/> is advanced from _Process, outside the simulation step.
/// </para>
/// </summary>
public partial class FeedbackLayer : CanvasLayer, IOverlayLayers, IUiCueSeam
{
    /// <summary>Our list position (feedback layer, 90).</summary>
    public const int FeedbackCanvasLayer = 90;

    /// <summary>The layer of the canvas that carries the world-space overlay.</summary>
    public const int WorldCanvasLayer = 0;

    private readonly FeedbackServices _services;
    private readonly Control _root;
    private readonly Control _worldRoot;
    private readonly Control _panelTokens;
    private readonly CanvasLayer _worldCanvas;
    /// <summary>
    /// Held once, so the same delegate instances are added in _EnterTree and removed in _ExitTree.
    /// </summary>
    private readonly Action<SettingsChange> _onSettingsChanged;
    private readonly Action<float> _onScaleChanged;
    /// <summary>
    /// True only when the constructor created the world-space root, and only then is that root
    /// freed at predelete.
    /// </summary>
    private readonly bool _ownsWorldSpace;
    private readonly UiTheme _panelTheme, _plateTheme, _worldPlateTheme;
    private IUiCueSink? _cues;

    public FeedbackLayer(
        FeedbackServices services, Func<Camera3D?> camera,
        Node3D? worldSpace = null, FeedbackClock? clock = null)
    {
        _root = new Control { Name = "FeedbackRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        _worldRoot = new Control { Name = "WorldRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        _panelTokens = new Control { Name = "PanelTokens", Visible = false };
        _worldCanvas = new CanvasLayer { Name = "WorldOverlayCanvas", Layer = WorldCanvasLayer };
        Clock = clock;
        // Must be set before ApplyThemes below, which reads the settings store during
        // construction.
        _services = services ?? throw new ArgumentNullException(nameof(services));
        Name = "Feedback";
        Layer = FeedbackCanvasLayer;
        // Keeps _Process running while the tree is paused, so the clock ticks and the layout keeps
        // up during a pause.
        ProcessMode = ProcessModeEnum.Always;
        _ownsWorldSpace = worldSpace is null;
        WorldSpace = worldSpace ?? new Node3D { Name = "FeedbackWorldSpace" };

        _onSettingsChanged = OnSettingsChanged;
        _onScaleChanged = OnScaleChanged;

        ScreenOverlay = new Control { Name = "ScreenOverlay", MouseFilter = Control.MouseFilterEnum.Ignore };
        WorldOverlay  = new Control { Name = "WorldOverlay",  MouseFilter = Control.MouseFilterEnum.Ignore };

        World   = new WorldTooltipLayer(camera);
        System  = new SystemToastsView(services);
        Tags    = new UiTagsView();
        Tooltip = new TooltipView(services);

        // The panel theme sits on the hidden PanelTokens node, so it holds its palette without
        // drawing anything.
        _panelTheme = new UiTheme(_panelTokens);
        _plateTheme = new UiTheme(_root);
        _worldPlateTheme = new UiTheme(_worldRoot);
        // Widgets are themed before they enter the tree. Sizing waits for _Ready, because
        // ApplyScale needs a viewport.
        ApplyThemes();
        Build();
    }

    // ===================================================================
    // Inspector-visible state
    // ===================================================================

    public FeedbackClock? Clock { get; }

    public Control ScreenOverlay { get; }

    public Control WorldOverlay { get; }

    public Node3D WorldSpace { get; }

    public SystemToastsView System { get; }

    public UiTagsView Tags { get; }

    public TooltipView Tooltip { get; }

    public WorldTooltipLayer World { get; }

    public IUiCueSink? Cues
    {
        get => _cues;
        set => _cues = value;
    }

    /// <summary>The chrome host every widget is a child of, exposed so a test can reach a panel or a label's theme.</summary>
    public Control Root => _root;

    /// <summary>The status colours of the panel theme.</summary>
    public StatusColours StatusColours => _panelTheme.StatusColours;

    // ===================================================================
    // Lifecycle
    // ===================================================================

    public override void _EnterTree()
    {
        // Reapplied on entry, because a colour-theme change made while the layer was outside the
        // tree raised no callback here.
        ApplyThemes();

        // Subscriptions live only while the layer is in the tree. Without UiScale the scale stays
        // 1 and nothing is subscribed.
        _services.Settings.Changed += _onSettingsChanged;
        if (_services.UiScale is { } scale)
            scale.Changed += _onScaleChanged;
    }

    public override void _ExitTree()
    {
        _services.Settings.Changed -= _onSettingsChanged;
        if (_services.UiScale is { } scale)
            scale.Changed -= _onScaleChanged;
    }

    public override void _Ready() => ApplyScale();

    public override void _Notification(int what)
    {
        // When the layer is deleted, free an owned world-space root that is not inside the tree.
        // The validity check keeps an already freed root from being freed twice.
        if (what != NotificationPredelete || !_ownsWorldSpace)
            return;

        // A root that has been added to the tree is left to its new parent.
        if (GodotObject.IsInstanceValid(WorldSpace) && !WorldSpace.IsInsideTree())
            WorldSpace.Free();
    }

    public override void _Process(double delta)
    {
        // Outside the sim: the menu raises tags while the sim is paused, so the clock must tick.
        Clock?.Advance(delta);

        // Hide the world-space root while there is nothing in it, and show it as soon as something is added.
        WorldSpace.Visible = WorldSpace.GetChildCount() > 0;

        // The viewport size can change without a scale change reaching us first. Reapply before the frame draws, so a panel, a
        // toast column and a tooltip never sit a frame behind the viewport.
        if (_root.Size != LayoutSize())
            ApplyScale();
    }

    // ===================================================================
    // Tree
    // ===================================================================

    private void Build()
    {
        // The world-space overlay rides under its own CanvasLayer, together with the world tooltip.
        AddChild(_worldCanvas);
        // The world canvas sits at layer 0, below this layer's 90, so world tooltips always draw
        // beneath toasts and tooltips.
        _worldCanvas.AddChild(_worldRoot);
        _worldRoot.AddChild(WorldOverlay);
        _worldRoot.AddChild(World);

        // The hidden palette holder is added before the chrome root.
        AddChild(_panelTokens);
        AddChild(_root);
        // Sibling order sets draw order: later children draw on top, so tooltips cover tags, tags
        // cover toasts, and toasts cover the screen overlay.
        foreach (var overlay in new Control[] { ScreenOverlay, System, Tags, Tooltip })
        {
            _root.AddChild(overlay);
            overlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        }
        WorldOverlay.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }

    /// <remarks>
    /// Only a colour-theme change reapplies the themes.
    /// </remarks>
    private void OnSettingsChanged(SettingsChange change)
    {
        // Every other settings change is ignored here; scale changes arrive through
        // UiScale.Changed.
        if (change == SettingsChange.ColourTheme)
            ApplyThemes();
    }

    /// <remarks>
    /// The panel theme takes the selected colour theme. Both plate themes, on the screen root and on the world root, take the
    /// plate theme that <see cref="FeedbackStyle.PlateTheme"/> picks for that colour theme.
    /// </remarks>
    private void ApplyThemes()
    {
        var accessibility = _services.Settings.Current.Interface;
        var theme = accessibility.ColourTheme;
        _panelTheme.Apply(theme);

        var plateTheme = FeedbackStyle.PlateTheme(theme);
        _plateTheme.Apply(plateTheme);
        _worldPlateTheme.Apply(plateTheme);
    }

    // --- scale ------------------------------------------------------

    private void OnScaleChanged(float scale) => ApplyScale();

    /// <summary>
    /// The draw surface's logical size: the viewport's visible size divided by the applied scale, so a widget positioned in
    /// logical pixels keeps a constant physical size. Zero while the layer is outside the tree.
    /// </summary>
    private Vector2 LayoutSize()
    {
        if (!IsInsideTree())
            return Vector2.Zero;

        // For example, a 1920×1080 visible rect at scale 1.5 gives a layout size of 1280×720.
        return Calrivan.Client.UiShell.Model.UiScale.LayoutSize(GetViewport().GetVisibleRect().Size, _services.Scale);
    }

    /// <summary>
    /// Applies the wall-selectable scale: the screen root and the world root are both scaled and sized in logical pixels.
    /// </summary>
    private void ApplyScale()
    {
        if (!IsInsideTree())
            return;

        var scale = _services.Scale;
        foreach (var root in new[] { _root, _worldRoot })
        {
            // The anchors are pinned to the top-left with offsets reset, so anchor layout does not
            // rework the explicit position and size below.
            root.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
            root.Position = Vector2.Zero;
            // The scale brings the root back to physical size: a 1280×720 logical root at scale
            // 1.5 covers 1920×1080.
            root.Scale = new Vector2(scale, scale);
            root.Size = LayoutSize();
        }
    }
}
