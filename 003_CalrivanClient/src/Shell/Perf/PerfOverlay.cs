using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Host;

namespace Calrivan.Client.Shell.Perf;

/// <summary>
/// The F10 readout (epic #1039). A plain <see cref="CanvasLayer"/> rather than a screen — one that is
/// its own autoload and stacks above every screen — because it must survive screen changes. Screen
/// swaps in this game free (queue_free) and build the next synchronously, so parenting under a screen
/// would reset the averages every time one opened or closed.
/// </summary>
public partial class PerfOverlay : CanvasLayer
{
    public const Key ToggleKey = Key.F10;

    // Refresh the text this often. The samples are gathered every frame regardless — only the glyph
    // rebuilding is throttled, so the overlay's own draw cost does not sit inside the numbers it reports.
    public const double RefreshesPerSecond = 4.0;

    // Above the screen layer (0) so nothing paints over it, below the top-most layer (128) so the OS
    // cursor — and any other deliberate always-on-top surface — wins.
    public const int OverlayLayer = 100;

    /// <summary>
    /// At four refreshes a second this is 0.25 s between glyph rebuilds.
    /// </summary>
    private const double RefreshInterval = 1.0 / RefreshesPerSecond;

    private readonly IPerfWorldSource _host;
    private double _stepMark;
    private double _sinceRefresh;
    private PanelContainer _panel;
    private StyleBoxFlat _panelStyle;
    private PerfStyle? _appliedStyle;
    private float _appliedInset;
    private readonly PerfSampler _sampler = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<Func<IReadOnlyList<string>>> _sections = new();

    public PerfOverlay(IPerfWorldSource host, bool startVisible)
    {
        _host = host;
        Name = "PerfOverlay";
        Layer = OverlayLayer;
        // Keeps reading and refreshing with the tree paused.
        ProcessMode = ProcessModeEnum.Always;
        // Kept for _Ready, which picks the launch size only when the overlay starts visible and
        // otherwise starts at Hidden.
        _startVisible = startVisible;
        Visible = startVisible;
    }

    /// <summary>
    /// The size haul mode (#1312) forces over the persisted one for ROADWAY_*_capture, so a whole
    /// haul photographs the same layout without touching the user's own preference on disk. Null
    /// outside that mode, so every other launch keeps the persisted size.
    /// </summary>
    public double? ScaleOverride { get; set; }

    /// <summary>
    /// Pixels the panel must clear at the top, for a surface — Discord's sign-in view, for one — that
    /// paints over the top-left corner after this overlay. Read again every refresh, so the panel drops
    /// back the moment that surface closes.
    /// </summary>
    public Func<float>? TopInset { get; set; }

    /// <summary>
    /// The argument is not read; the new scale is picked up from the viewport when the style is
    /// rebuilt. While hidden nothing is redrawn, and showing the panel rebuilds it anyway.
    /// </summary>
    public void OnUiScaleChanged(float a)
    {
        if (!Visible)
            return;

        RefreshNow();
    }

    /// <summary>
    /// Add a labelled diagnostic block to the readout, for a system that owns richer measurements than
    /// a frame rate — the chat surface's voice levels and connection state (#1159) are the first. The
    /// overlay calls <paramref name="lines"/> on every refresh and appends what it returns under the
    /// fixed lines, so the section is live without the overlay knowing anything about the system.
    /// </summary>
    public void AddSection(Func<IReadOnlyList<string>> lines)
    {
        // A null is refused here so SectionsText can call every entry without checking.
        _sections.Add(lines ?? throw new ArgumentNullException(nameof(lines)));
    }

    /// <summary>
    /// Remove a section a system had registered — a closing chat session must not leave a dead block
    /// reading "Login required".
    /// </summary>
    public void RemoveSection(Func<IReadOnlyList<string>> lines)
    {
        // Matches by delegate equality and removes only the first match, so a caller must pass the
        // delegate it registered. One registered twice needs two removals. An unknown delegate is
        // ignored.
        _sections.Remove(lines);
    }

    public PerfSize Size { get; private set; }

    public Label Text { get; private set; }

    private readonly bool _startVisible;

    public override void _Ready()
    {
        LaunchArguments args = new LaunchArgumentParser().Parse(OS.GetCmdlineUserArgs());
        // ??= lets an override assigned before the node enters the tree win over the launch
        // arguments.
        ScaleOverride ??= PerfLaunch.ScaleOverride(args.Values);

        _panel = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _panelStyle = new StyleBoxFlat { BgColor = new Color(0.0f, 0.0f, 0.0f, 0.6f) };
        _panel.AddThemeStyleboxOverride("panel", _panelStyle);

        Text = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        Text.AddThemeFontOverride("font", new SystemFont
        {
            FontNames = ["monospace"],
        });
        _panel.AddChild(Text);
        AddChild(_panel);

        SetSize(_startVisible ? PerfLaunch.StartSize(args.Values) : PerfSize.Hidden);
    }

    public override void _EnterTree()
    {
        // Null host → no telemetry at all (the headless test seam).
        if (_host == null)
            return;

        // Paired with the unsubscribe in _ExitTree, so leaving and re-entering the tree never
        // doubles the handlers.
        _host.FrameStarting += OnFrameStarting;
        _host.FrameUpdated += OnStepped;
    }

    public override void _ExitTree()
    {
        if (_host == null)
            return;

        _host.FrameStarting -= OnFrameStarting;
        _host.FrameUpdated -= OnStepped;
    }

    public override void _Input(InputEvent @event)
    {
        if (!IsTogglePress(@event))
            return;

        // A text-editor field on the focused Godot control owns this key while it has focus. The
        // overlay lives on its own layer-100 CanvasLayer and shares the focused Control with every
        // screen, so without this it steals F10 from any typing (#1159 Phase 3).
        if (Calrivan.Client.Settings.KeyInput.InputContext.IsTextField(GetViewport().GuiGetFocusOwner()))
            return;

        SetSize(PerfLayout.Next(Size));

        // Consumed here: the key belongs to the overlay, not to whatever is focused underneath.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// A bare F10 press. No modified key is accepted, so taking the bare key never blocks a binding
    /// that uses a modifier.
    /// </summary>
    public static bool IsTogglePress(InputEvent? @event)
    {
        if (@event is not InputEventKey key)
            return false;

        if (!key.Pressed || key.Echo)
            return false;

        if (HasModifier(key))
            return false;

        // Either the physical or the layout keycode is accepted.
        return key.PhysicalKeycode == ToggleKey || key.Keycode == ToggleKey;
    }

    private static bool HasModifier(InputEventKey key)
    {
        return key.ShiftPressed || key.CtrlPressed || key.AltPressed || key.MetaPressed;
    }

    public override void _Process(double delta)
    {
        // Sampling runs even while hidden, so the window already holds data when the panel
        // appears.
        _sampler.Frame(Now(), delta);
        _sinceRefresh += delta;

        if (!Visible)
            return;

        // The panel chrome is a few property writes — every frame, so the panel never lags a scale
        // change or a surface opening. The glyph rebuild below stays on its own throttle.
        if (Text != null)
            ApplyStyle();

        // _sinceRefresh also grows while hidden, but showing the panel goes through SetSize, which
        // refreshes and resets it.
        if (_sinceRefresh < RefreshInterval)
            return;

        RefreshNow();
    }

    private double Now() => _clock.Elapsed.TotalSeconds;

    private void SetSize(PerfSize size)
    {
        Size = size;
        // Hidden is the only hidden size; every other size shows the panel.
        Visible = size != PerfSize.Hidden;

        // Appearing must show useful numbers the same frame, not 0 bought by waiting out a period.
        if (Visible)
            RefreshNow();
    }

    private double CanvasScale() => GetViewport().GetStretchTransform().Scale.X;

    private void ApplyStyle()
    {
        double canvasScale = CanvasScale();
        // The override replaces only the screen scale. The real canvas scale is still passed, so
        // layout can account for the stretch actually applied.
        double screenScale = ScaleOverride ?? DisplayServer.ScreenGetScale();

        PerfStyle style = PerfLayout.For(screenScale, canvasScale, Size);
        float inset = TopInset?.Invoke() ?? 0.0f;

        // On the first call _appliedStyle is null, so the style is always applied once. After
        // that, unchanged frames write nothing.
        if (_appliedStyle == style && _appliedInset == inset)
            return;

        _appliedStyle = style;
        _appliedInset = inset;

        Text.AddThemeFontSizeOverride("font_size", style.FontSize);
        _panelStyle.ContentMarginLeft = style.Padding;
        _panelStyle.ContentMarginRight = style.Padding;
        _panelStyle.ContentMarginTop = style.VerticalPadding;
        _panelStyle.ContentMarginBottom = style.VerticalPadding;

        _panel.Position = PerfLayout.PanelPosition(style, inset);

        // Measured at the scale now in effect — without this the panel keeps its old bounds and stops
        // fitting the text it is holding.
        _panel.ResetSize();
    }

    private void OnFrameStarting(double delta) => _stepMark = Now();

    private void OnStepped(double delta)
    {
        double nowSeconds = Now();
        // Step time in ms is the gap since the last FrameStarting or step. For example, 10.0 s to
        // 10.0042 s gives 4.2 ms. Moving the mark here means a second step without a new
        // FrameStarting is timed from the previous step.
        _sampler.Step(nowSeconds, (nowSeconds - _stepMark) * 1000.0);
        _stepMark = nowSeconds;
    }

    public void RefreshNow()
    {
        _sinceRefresh = 0.0;

        // Text is null until _Ready, but the throttle is still reset above.
        if (Text == null)
            return;

        ApplyStyle();

        Text.Text = string.Join("\n", PerfReadout.Lines(_sampler.Timing(Now()), ReadWorld(), ReadRender())) + SectionsText();
    }

    /// <summary>
    /// Appended below the fixed readout, already indented under their own header. Empty until a system
    /// has something to report, so the panel is unchanged for anyone with nothing registered.
    /// </summary>
    public string SectionsText()
    {
        StringBuilder builder = new();
        foreach (Func<IReadOnlyList<string>> section in _sections)
        {
            // Each section is preceded by a blank line, separating it from the fixed lines and
            // from the section before.
            builder.Append("\n\n");
            builder.AppendJoin('\n', section());
        }

        return builder.ToString();
    }

    /// <summary>
    /// A null host reports PerfWorld.None, matching the test seam in _EnterTree.
    /// </summary>
    private PerfWorld ReadWorld() => _host?.ReadWorld() ?? PerfWorld.None;

    private PerfRender ReadRender()
    {
        Window window = GetWindow();

        return new PerfRender(
            Monitor(Performance.Monitor.RenderTotalDrawCallsInFrame),
            Monitor(Performance.Monitor.RenderTotalObjectsInFrame),
            Monitor(Performance.Monitor.RenderTotalPrimitivesInFrame),
            Monitor(Performance.Monitor.RenderVideoMemUsed),
            Monitor(Performance.Monitor.MemoryStatic),
            GC.GetTotalMemory(forceFullCollection: false),
            window.Size.X,
            window.Size.Y,
            GetViewport().Scaling3DScale);
    }

    /// <summary>
    /// GetMonitor returns a double; the cast drops any fraction.
    /// </summary>
    private static long Monitor(Performance.Monitor monitor) => (long)Performance.GetMonitor(monitor);
}
