using System;
using System.Linq;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>A titled column over its content, with an optional reading page.</summary>
public partial class WindowFrame : PanelContainer, IWindowFrame
{
    /// <summary>
    /// All three are in pixels or seconds. The swipe is measured along X only, and the drag
    /// threshold is measured as the length of the pointer's offset.
    /// </summary>
    private const float SwipeBackDistancePx = 64f;
    private const float DragFloatDistancePx = 8f;
    internal const double ExpandDwellSeconds = 0.5;

    /// <summary>The frame's resting style, for the measurement tour.</summary>
    internal StyleBox FrameStyle => GetThemeStylebox("panel");

    /// <summary>The reading area drawn behind the body, in this frame's own coordinates.</summary>
    internal Rect2 PageRect { get; private set; }

    public event System.Action? Closing;

    public IWindowContent Content { get; private set; } = null!;
    public string LogicalId { get; internal set; } = "";
    public object? Tag { get; private set; }
    public bool Docked { get; internal set; }

    internal bool PrefersDocked { get; set; }
    public bool IsOpen { get; internal set; }

    /// <summary>The frame's true rect, to the last pixel.</summary>
    public Rect2 Rect => new Rect2(Position, Size);

    /// <summary>The content's minimum, chrome included.</summary>
    public Vector2 ContentMinimum => Content.Root.GetCombinedMinimumSize() + ChromeAllowance;

    /// <summary>True from <see cref="Close"/> until it finishes.</summary>
    internal bool IsClosing => _closing;

    WindowLayoutTunables Tunables => _controller.Layout.Tunables;
    Vector2 ChromeAllowance
    {
        get
        {
            var frame = GetThemeStylebox("panel").GetMinimumSize();
            // Summed with the row heights rather than asked of the column: this is measured
            // outside the tree, before the column can lay out, and the column reports nothing
            // until it has.
            var chrome = RowHeight(_crumbs) + RowHeight(_header) + RowHeight(_bodyGap) + RowHeight(_grip);
            // Only the frame's own margins widen the allowance. The rows add height alone, since
            // each spans the full width.
            return new Vector2(frame.X, frame.Y + chrome);
        }
    }

    /// <summary>
    /// A hidden row adds nothing, so rows switched off by RefreshNavigation or AdvanceAnimation
    /// drop out of the allowance.
    /// </summary>
    static float RowHeight(Control row) => row.Visible ? row.GetCombinedMinimumSize().Y : 0;

    private WindowController _controller = null!;
    private VBoxContainer _column = null!;
    private Control _bodyGap = null!;
    private PanelContainer _header = null!;
    private HBoxContainer _titleRow = null!;
    private HBoxContainer _left = null!;
    private HBoxContainer _right = null!;
    private Label _titleLabel = null!;
    private Label _crumbs = null!;
    private ScrollContainer _body = null!;
    private WindowIconButton _back = null!;
    private WindowIconButton _pin = null!;
    private WindowIconButton _close = null!;
    private Control _grip = null!;

    private string _title = "";
    private string? _subtitle;
    private bool _refreshing;

    private StyleBoxFlat _titleBand = new StyleBoxFlat();
    private StyleBoxFlat _crumbBand = new StyleBoxFlat();

    /// <summary>Whether the frame is held on the stack.</summary>
    public bool Pinned
    {
        get => _pinned;
        // Goes through the controller. SetPinnedDirect is the path that writes the field without
        // this round trip.
        set => _controller.ChangePin(this, value);
    }

    /// <summary>External code reads and writes this; the chrome is rebuilt where it changes.</summary>
    public string Title
    {
        get => _title;
        set { _title = value; RefreshChrome(); }
    }

    public string? Subtitle
    {
        get => _subtitle;
        set { _subtitle = value; RefreshChrome(); }
    }

    public double ScrollOffset
    {
        get
        {
            // The player's own wheel and dragging scroll the native bar, behind our back.
            AdoptUserScroll();
            return _logicalScroll;
        }
        set
        {
            // NaN, infinities and negatives throw before any state changes.
            if (!double.IsFinite(value) || value < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(value));
            }
            _logicalScroll = value;
            // Native scroll state is an Int32. Keep the logical offset above that limit
            // and clamp only the Control mirror.
            _nativeScroll = (int)System.Math.Min(int.MaxValue, value);
            _scrollPending = true;
            // ScrollContainer caps what it is handed against the content it knows of right now.
            CallDeferred(MethodName.ApplyScroll);
        }
    }

    /// <summary>Hands the pending offset to the native bar and keeps what it accepted.</summary>
    public void ApplyScroll()
    {
        // Reading the value back keeps what the bar accepted after clamping. AdoptUserScroll then
        // sees no difference, so a logical offset larger than the content survives until the
        // player scrolls.
        _body.ScrollVertical = _nativeScroll;
        _nativeScroll = _body.ScrollVertical;
        _scrollPending = false;
    }

    private double _logicalScroll;
    private int _nativeScroll;
    private bool _scrollPending;

    private bool _pinned;
    private bool _shown;
    private bool _closing;
    private bool _dragging;
    private bool _resizing;
    private bool _minimizeRequested;
    private Vector2 _touchStart;
    private Vector2 _press;
    private Vector2 _startPosition;
    private Vector2 _startSize;
    private Vector2 _maximised;
    private Vector2 _maximisedPosition;
    private bool _barMoved;
    private bool _expandClicked;
    private double _dwell;
    private double _delay;
    /// <summary>Counts down <see cref="NoticeTiming.HighlightSeconds"/> after a notice; zero, unlit.</summary>
    private double _highlightSecondsLeft;
    private float _collapse;

    /// <summary>Fully collapsed to its title bar.</summary>
    public bool Minimized => _collapse >= .999f;

    /// <summary>Adds a button to the left or right end of the title bar.</summary>
    public void AddTitleBarButton(Control button, bool left)
    {
        (left ? _left : _right).AddChild(button);
        RefreshChrome();
    }

    /// <summary>The chrome just under the column, the seams everything butts against.</summary>
    public override void _Draw()
    {
        if (Skinned)
        {
            // Drawn 6 px outside the frame on every side. A 300×200 frame gets a seam rect of
            // (-6,-6) by 312×212.
            var seam = new Rect2(Vector2.Zero, Size).Grow(6);
            DrawStyleBox(UiSkin.Frame, seam);
            if (PageRect.Size.Y > 0) DrawStyleBox(UiSkin.Page, PageRect);
            UiSkin.DrawFittings(this, seam, 1);
            DrawHeader();
        }
    }

    /// <summary>The crest and the rule under the title bar.</summary>
    private void DrawHeader()
    {
        if (!_header.Visible) return;
        var band = LocalRect(_header);
        if (ShowsEmblem && UiSkin.Emblem(Content.WindowName) is { } glyph) DrawEmblem(band, glyph);

        var frame = GetThemeStylebox("panel");
        UiSkin.DrawTitleRule(this, PlateStyle.Edge(frame, Side.Left),
            Size.X - PlateStyle.Edge(frame, Side.Right), band.End.Y);
    }

    /// <summary>The crest, drawn in the title band's left inset.</summary>
    private void DrawEmblem(Rect2 band, SkinGlyph glyph)
    {
        // StylePanels added 42 to a left margin of Space(2), so this gives Space(2) back. A margin
        // of 50 places the crest 8 px into the band.
        var glyphWidth = _titleBand.ContentMarginLeft - 42;    // outer-text column width
        var rect = new Rect2(band.Position.X + glyphWidth, band.Position.Y, band.Size.X, band.Size.Y);
        UiSkin.DrawEmblem(this, rect, glyph);
    }

    /// <summary>A skinned frame whose left button box shows nothing carries the crest.</summary>
    bool ShowsEmblem => Skinned && !_left.Visible;

    #region Chrome
    private bool Skinned => _controller.PageTheme != null;

    /// <summary>
    /// Rebuild the title bar, breadcrumb and Back button to match what is shown now, which is not
    /// necessarily what was shown when the old chrome was built.
    /// </summary>
    internal void RefreshChrome()
    {
        // Before Initialise builds the rows, or while outside the tree, there is nothing to
        // refresh, and theme or translation notifications can arrive in either state. The flag
        // makes a nested call return instead of rebuilding half-built chrome.
        if (_refreshing || _titleLabel == null || !IsInsideTree()) return;
        _refreshing = true;
        try
        {
            RefreshTitle();
            // This must run before StylePanels. StylePanels reads _crumbs.Visible and
            // _left.Visible, both set here.
            RefreshNavigation();
            RefreshPinState();
            StyleTitleButtons();
            LabelTitleButtons();
            SizeChrome();
            _grip.Visible = CanResize && _controller.Inspector.FloatingAllowed;
            StylePanels();
        }
        finally { _refreshing = false; }
    }

    /// <summary>The column holding the frame's rows, with the breadcrumb as its first row.</summary>
    private void BuildColumn()
    {
        _column = new VBoxContainer
        {
            Name = "Column",
        };
        AddChild(_column);
        _column.AddThemeConstantOverride("separation", 0);

        _crumbs = new Label { Name = "Breadcrumb", ThemeTypeVariation = "Caption", MouseFilter = MouseFilterEnum.Ignore };
        _column.AddChild(_crumbs);
    }

    /// <summary>The drag bar: Back on the left, the title middle, pin and close right.</summary>
    private void BuildTitleBar()
    {
        _header = new PanelContainer { Name = "TitleBar" };
        _column.AddChild(_header);

        _titleRow = new HBoxContainer();
        _header.AddChild(_titleRow);

        _left = new HBoxContainer();
        _right = new HBoxContainer();
        _titleRow.AddChild(_left);

        _back = Button("back", () => _controller.Inspector.Back());
        _left.AddChild(_back);

        _titleLabel = new Label
        {
            ThemeTypeVariation = "WindowTitle",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = MouseFilterEnum.Pass,
            AutoTranslateMode = AutoTranslateModeEnum.Disabled,
        };
        _titleRow.AddChild(_titleLabel);

        _titleRow.AddChild(_right);
        _pin = Button("pin", TogglePin);
        _close = Button("close", CloseFromButton);
        _right.AddChild(_pin);
        _right.AddChild(_close);
    }

    /// <summary>The column's body: the step's content and its own scrollbar.</summary>
    private void BuildBody(IWindowContent content)
    {
        _bodyGap = new Control { Name = "BodyGap", MouseFilter = MouseFilterEnum.Ignore };
        _column.AddChild(_bodyGap);

        _body = new ScrollContainer
        {
            Name = "Body",
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _column.AddChild(_body);

        content.Root.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _body.AddChild(content.Root);
    }

    private void BuildResizeGrip()
    {
        _grip = new Control { Name = "ResizeGrip", MouseDefaultCursorShape = CursorShape.Fdiagsize };
        _column.AddChild(_grip);
    }

    private WindowIconButton Button(string icon, System.Action action)
    {
        var button = new WindowIconButton { IconKind = icon, Flat = true };
        button.Pressed += action;
        return button;
    }

    private void RefreshTitle()
    {
        _titleLabel.Text = string.IsNullOrEmpty(_subtitle) ? _title : $"{_title} · {_subtitle}";
        _titleLabel.RemoveThemeColorOverride("font_color");
    }

    private void RefreshNavigation()
    {
        _pin.Visible = Content.Settings.Pinnable && !Content.Settings.Modal;
        _close.Visible = Content.Settings.Closable;
        _back.Visible = Docked && !Pinned && _controller.Inspector.CanGoBack;
        // Set after _back's visibility, so a left box with no shown button hides and lets the
        // crest take its place.
        _left.Visible = HasShownButton(_left);
        _crumbs.Visible = Docked && !Pinned && _controller.Inspector.Breadcrumb.Count > 1;
        _crumbs.Text = string.Join(" › ", _controller.Inspector.Breadcrumb);
    }

    /// <summary>Whether a title-bar box holds any button that is shown.</summary>
    static bool HasShownButton(Container box)
        => box.GetChildren().OfType<Control>().Any(button => button.Visible);

    private void RefreshPinState()
    {
        // Computed as if the pointer were away. _Process corrects it on the next frame.
        _header.Modulate = Opacity(HeaderAlpha(false));
        _body.Modulate = Opacity(1f);
        _pin.SetPressedNoSignal(Pinned);
    }

    /// <summary>A pinned window's header fades while the pointer is away; over it, it is whole again.</summary>
    float HeaderAlpha(bool pointerInside) => Pinned && !pointerInside ? Tunables.PinnedAlpha : 1f;

    static Color Opacity(float alpha) => new Color(1f, 1f, 1f, alpha);

    /// <summary>A raised surface on hover and press.</summary>
    private void StyleTitleButtons()
    {
        var tokens = new UiTokens(this);
        foreach (var button in new Control[] { _back, _pin, _close })
        {
            // Each button gets its own box, shared by its hover and pressed states.
            var hover = new StyleBoxFlat { BgColor = tokens.Colour("surface-raised") };
            hover.SetCornerRadiusAll(tokens.Radius(TokenRadius.Small));
            button.AddThemeStyleboxOverride("hover", hover);
            button.AddThemeStyleboxOverride("pressed", hover);
        }
    }

    /// <summary>Localised names shown as tooltips and screen-reader names; vector icons are not text.</summary>
    private void LabelTitleButtons()
    {
        LabelButton(_back, "Back");
        LabelButton(_pin, Pinned ? "Unpin" : "Pin");
        LabelButton(_close, "Close");
    }

    private void LabelButton(WindowIconButton button, string source)
    {
        // The same source drives the tooltip and the accessible name, so they cannot disagree.
        button.TooltipText = _controller.Text(source);
        button.AccessibilityName = button.TooltipText;
    }

    /// <summary>Title bar height, button size, grip and body gap from the tokens.</summary>
    private void SizeChrome()
    {
        var tokens = new UiTokens(this);
        _titleRow.CustomMinimumSize = new Vector2(0, tokens.WindowTitleHeight);
        var button = tokens.ControlHeight(DeviceIs(Calrivan.Client.Settings.Contracts.InputDevice.Touch));
        foreach (var control in new Control[] { _back, _pin, _close })
        {
            control.CustomMinimumSize = new Vector2(button, button);
        }
        _grip.CustomMinimumSize = new Vector2(tokens.Space(4), tokens.Space(3));
        _bodyGap.CustomMinimumSize = new Vector2(0, tokens.Space(2));
    }

    /// <summary>The bands behind the title bar and breadcrumb, and the body's page theme.</summary>
    private void StylePanels()
    {
        var tokens = new UiTokens(this);
        // The override is dropped first so the lookup below reads the theme's PanelContainer
        // style, not a leftover override.
        RemoveThemeStyleboxOverride("panel");
        var frame = GetThemeStylebox("panel", "PanelContainer");

        // Whichever of the title band and the breadcrumb sits at the top of the frame rounds its
        // top corners to follow the frame's.
        var flush = !_crumbs.Visible;
        // With the breadcrumb hidden, the title band is the top row and rounds. Otherwise the
        // breadcrumb band rounds instead.
        _titleBand = TitleBand(tokens, frame, roundTop: flush);
        // Bands are rebuilt on every refresh, so the += 42 below is applied once rather than
        // accumulating.
        _titleBand.ContentMarginLeft = tokens.Space(2);
        _titleBand.ContentMarginRight = tokens.Space(2);
        _header.AddThemeStyleboxOverride("panel", _titleBand);

        _crumbBand = TitleBand(tokens, frame, roundTop: !flush);
        _crumbs.AddThemeStyleboxOverride("normal", _crumbBand);

        // A null page theme leaves the body on the theme it inherits.
        _body.Theme = _controller.PageTheme;

        if (Skinned)
        {
            _titleBand.BgColor = Colors.Transparent;
            _crumbBand.BgColor = Colors.Transparent;
            if (ShowsEmblem && UiSkin.Emblem(Content.WindowName) != null)
                _titleBand.ContentMarginLeft += 42;    // outer-text column width
        }
        QueueRedraw();
    }

    private void UpdatePage()
    {
        var page = MeasurePage();
        // Redraws only when the measured page moved or resized.
        if (page != PageRect)
        {
            PageRect = page;
            QueueRedraw();
        }
    }

    /// <summary>The reading area's rect in this frame's own coordinates, padded a step beyond it.</summary>
    private Rect2 MeasurePage()
    {
        // The default rect has zero height, so _Draw skips the page.
        if (!Skinned || !_body.Visible) return default;
        return LocalRect(_body).Grow(4);
    }

    /// <summary>A control's rect in this frame's own coordinates, inside any scaling between them.</summary>
    private Rect2 LocalRect(Control control)
    {
        var inverse = GetGlobalTransform().AffineInverse();
        var local = inverse * control.GetGlobalTransform();
        // Scale carries over to the size. A 100×40 control under a 2× scale measures 200×80 here.
        return new Rect2(local.Origin, control.Size * local.Scale);
    }

    /// <summary>
    /// A band in the frame's wood colour, widened over the frame's side insets.
    /// <paramref name="roundTop"/> also widens it over the top inset and rounds its top corners
    /// to follow the frame's own corner radius.
    /// </summary>
    private static StyleBoxFlat TitleBand(UiTokens tokens, StyleBox frame, bool roundTop)
    {
        var fill = new StyleBoxFlat { BgColor = tokens.Colour("wood") };
        // The band reaches across the inset but stops at the frame's ring. A content margin of 12
        // over a ring of 2 gives 10.
        fill.ExpandMarginLeft = frame.GetContentMargin(Side.Left) - PlateStyle.Edge(frame, Side.Left);
        fill.ExpandMarginRight = frame.GetContentMargin(Side.Right) - PlateStyle.Edge(frame, Side.Right);
        if (roundTop)
        {
            var ring = PlateStyle.Edge(frame, Side.Top);
            fill.ExpandMarginTop = frame.GetContentMargin(Side.Top) - ring;
            // The frame radius minus the ring, never below zero. A radius of 8 with a ring of 2
            // gives 6, and a ring thicker than the radius gives square corners.
            fill.CornerRadiusTopLeft = System.Math.Max(0, PlateStyle.Radius(frame, Corner.TopLeft) - ring);
            fill.CornerRadiusTopRight = System.Math.Max(0, PlateStyle.Radius(frame, Corner.TopRight) - ring);
        }
        return fill;
    }
    #endregion

    #region Height
    /// <summary>Minimum width from the content and chrome within the width limit; minimum height is the collapsed bar.</summary>
    public void RefreshMinimumSize()
    {
        if (Content == null) return;
        var wanted = Content.Root.GetCombinedMinimumSize() + ChromeAllowance;
        // A docked frame is held to the column's 360 width. A floating one is capped at the screen
        // width.
        if (Docked) wanted.X = WidthLimit();
        // The minimum height is always the collapsed bar, so the frame can fold down to it.
        CustomMinimumSize = new Vector2(Mathf.Min(wanted.X, WidthLimit()), CollapsedHeight());
    }

    /// <summary>A docked column's fixed width, otherwise the screen's.</summary>
    private float WidthLimit() => Docked ? 360 : _controller.Screen.Size.X;

    private void FitContent()
    {
        if (!IsOpen) return;
        // The inspector sizes docked frames, so the refit is handed to it.
        if (Docked) { _controller.Inspector.Refit(); return; }
        // A window folding out reports its own resting size, not the one it collapsed to.
        if (_collapse > 0) return;
        var wanted = _controller.Layout.InitialSize(ContentMinimum, Size, Content.Settings, _controller.Screen.Size);
        // A content-sized window reports what it needs, so the size it was first placed at has to
        // be dropped here and its own size must follow the content.
        var size = Content.Settings.ContentSized ? wanted : Size.Max(wanted);
        if (size == Size) return;
        var grew = size.X > Size.X || size.Y > Size.Y;
        Size = size;
        // Content that grew decides where it is reachable.
        if (Content.Settings.ContentSized && !_controller.HasSavedPosition(this))
            Position = _controller.Layout.InitialPosition(null, Size, Content.Settings, _controller.Screen);
        else if (grew) Position = _controller.Layout.PushIntoScreen(Rect, _controller.Screen).Position;
    }
    #endregion

    #region Hover and notices
    /// <inheritdoc />
    public override void _Process(double delta)
    {
        if (!IsOpen) return;
        var inside = GetGlobalRect().HasPoint(GetGlobalMousePosition());
        // A pinned window's header fades while the pointer is away.
        _header.Modulate = Opacity(HeaderAlpha(inside));
        AdvanceAnimation(delta, inside, Input.IsMouseButtonPressed(MouseButton.Left));
        AdvanceHighlight(delta);
        UpdatePage();
    }

    /// <summary>Back to the top and unlit for a window opened again.</summary>
    internal void ResetForReopen()
    {
        // The getter adopts any player scroll first, so a bar the player moved is also reset.
        if (ScrollOffset > 0) ScrollOffset = 0;
        _highlightSecondsLeft = 0;
        _titleLabel.RemoveThemeColorOverride("font_color");
    }

    /// <summary>Lights the title in the accent colour for a notice.</summary>
    public void Highlight()
    {
        var tokens = new UiTokens(this);
        _titleLabel.AddThemeColorOverride("font_color", tokens.Colour("accent"));
        _highlightSecondsLeft = NoticeTiming.HighlightSeconds(tokens.MotionSeconds(TokenMotion.Base));
    }

    /// <summary>Runs the title highlight down and clears it when it runs out.</summary>
    private void AdvanceHighlight(double delta)
    {
        if (_highlightSecondsLeft <= 0) return;
        _highlightSecondsLeft -= delta;
        // The accent colour is removed on the frame the countdown reaches zero.
        if (_highlightSecondsLeft <= 0) _titleLabel.RemoveThemeColorOverride("font_color");
    }

    /// <summary>Theme and language changes rebuild the chrome.</summary>
    public override void _Notification(int what)
    {
        if (what != NotificationThemeChanged && what != NotificationTranslationChanged) return;
        RefreshChrome();
    }
    #endregion

    #region Behaviour
    /// <summary>Closes the frame through the controller, which completes the close or cancels it if that fails.</summary>
    public void Close()
    {
        if (!IsOpen || _closing) return;
        _closing = true;
        // closed becomes true only if CloseFrame returns. A throw leaves it false, so the finally
        // cancels instead of completing and the exception still propagates. _closing makes a
        // nested Close return while one is running.
        var closed = false;
        try
        {
            _controller.CloseFrame(this);
            closed = true;
        }
        finally
        {
            _closing = false;
            if (closed) _controller.CompleteClose(this);
            else _controller.CancelReopen(this);
        }
    }

    internal void Initialise(WindowController controller, IWindowContent content, object? tag)
    {
        _controller = controller;
        Content = content;
        Tag = tag;
        _title = content.Title;
        // Hidden at first: the window is composed off-screen and shown only once it is ready.
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        BuildColumn();
        BuildTitleBar();
        BuildBody(content);
        BuildResizeGrip();
        SizeChrome();
        _header.GuiInput += TitleInput;
        _titleLabel.GuiInput += TitleInput;
        _grip.GuiInput += ResizeInput;
        // Content whose minimum changes refits the frame from then on.
        content.Root.MinimumSizeChanged += FitContent;
        // Last, so the content is attached to a frame whose rows all exist.
        content.OnAttached(this);
    }

    /// <summary>Restores the held/docked state directly, without writing the value back out.</summary>
    internal void SetPinnedDirect(bool value)
    {
        _pinned = value;
        RefreshChrome();
    }

    /// <summary>Shows or hides the frame; OnShown/OnHidden fire only when the state changes.</summary>
    internal void SetShown(bool value)
    {
        // An unchanged state still reapplies Visible, but it does not fire OnShown or OnHidden
        // again.
        if (_shown == value) { Visible = value; return; }
        _shown = value;
        Visible = value;
        if (value) ShowContent();
        else Content.OnHidden();
    }

    /// <summary>Runs while the panel and its content still stand: the controller saves their shape and lets go of the step.</summary>
    internal void RaiseClosing() => Closing?.Invoke();

    private bool DeviceIs(Calrivan.Client.Settings.Contracts.InputDevice device)
    {
        return _controller.ActiveInput?.Device == device;
    }

    /// <summary>The native bar changed behind our back; adopt its offset.</summary>
    private void AdoptUserScroll()
    {
        // While an offset waits for ApplyScroll, the bar still shows the old value. Adopting it
        // would overwrite the offset just set.
        if (_scrollPending || _body.ScrollVertical == _nativeScroll) return;
        _nativeScroll = _body.ScrollVertical;
        _logicalScroll = _nativeScroll;
    }

    private void TogglePin() => Pinned = !Pinned;

    private void CloseFromButton()
    {
        // A docked, unpinned frame's close button closes the inspector rather than the frame.
        if (Docked && !Pinned) { _controller.Inspector.Close(); return; }
        Close();
    }

    private void ShowContent()
    {
        Content.OnShown();
        RefreshChrome();
    }

    #region Title-bar input
    /// <summary>Routes title-bar input: swipes, clicks and drag motion.</summary>
    private void TitleInput(InputEvent input)
    {
        switch (input)
        {
            case InputEventScreenTouch touch: SwipeTitle(touch); break;
            case InputEventMouseButton click: ClickTitle(click); break;
            case InputEventMouseMotion when _dragging: DragTitle(); break;
        }
    }

    private void SwipeTitle(InputEventScreenTouch touch)
    {
        if (touch.Pressed) _touchStart = touch.Position;
        else if (SwipesBack(touch)) _controller.Inspector.Back();
    }

    /// <summary>Whether a release ends a rightward swipe long enough to go back in a docked, unpinned window.</summary>
    private bool SwipesBack(InputEventScreenTouch release)
    {
        if (!Docked || Pinned) return false;
        return (release.Position - _touchStart).X > SwipeBackDistancePx;
    }

    private void ClickTitle(InputEventMouseButton click)
    {
        // A right-button release closes only a floating, closable frame. Docked frames ignore it.
        if (click.ButtonIndex == MouseButton.Right && !click.Pressed)
        {
            if (Docked || !Content.Settings.Closable) return;
            Close();
            AcceptEvent();
        }
        else if (click.ButtonIndex == MouseButton.Left && click.Pressed && ExpandsOnClick)
        {
            _expandClicked = true;
            AcceptEvent();
        }
        else if (click.ButtonIndex == MouseButton.Left)
        {
            if (click.Pressed) BeginDrag();
            else { _dragging = false; _controller.Persist(this); }
        }
    }

    private bool ExpandsOnClick => _barMoved && _minimizeRequested;

    private void BeginDrag()
    {
        _controller.BringToFront(this);
        _dragging = true;
        _press = GetGlobalMousePosition();
        _startPosition = Position;
    }

    /// <summary>A docked column tears away when dragged clear; a floating one snaps and clamps every move.</summary>
    private void DragTitle()
    {
        var delta = GetGlobalMousePosition() - _press;
        // A docked window has no move of its own until it floats: dragging past the threshold is
        // what tears it away, after which every later motion is a floating window's. A motion short
        // of the threshold leaves the drag pending.
        if (Docked)
        {
            // Short of 8 px the drag stays pending. An offset of (5,5), about 7.1 px, waits;
            // (6,6), about 8.5 px, tears.
            if (delta.Length() < DragFloatDistancePx || !_controller.Inspector.FloatingAllowed) return;
            _controller.Float(this);
            // The tear has already moved `Position`, so the drag continues from there.
            _startPosition = Position;
        }
        var rect = new Rect2(_startPosition + delta, Size);
        // The snap is given the drag's offset as well as the moved rect.
        rect = _controller.Layout.Snap(rect, _controller.OtherRects(this), delta);
        var titlebar = new UiTokens(this).WindowTitleHeight;
        // Clamped with the title height, so the bar stays reachable on screen.
        Position = _controller.Layout.LimitToScreen(rect, titlebar, _controller.Screen).Position;
        AcceptEvent();
    }
    #endregion

    /// <summary>Drags to set the frame's size, from its bottom-right corner.</summary>
    private void ResizeInput(InputEvent input)
    {
        if (input is InputEventMouseButton click && click.ButtonIndex == MouseButton.Left)
        {
            // Press and release both reset the anchor. Only the release saves the size.
            _resizing = click.Pressed;
            _press = GetGlobalMousePosition();
            _startSize = Size;
            if (!click.Pressed) _controller.Persist(this);
        }
        else if (input is InputEventMouseMotion && _resizing)
        {
            // Start size plus pointer travel, with the controller applying its own limits. A
            // 400×300 start moved by (50,-20) asks for 450×280.
            _controller.Resize(this, _startSize + (GetGlobalMousePosition() - _press));
        }
    }

    #endregion

    #region Minimise

    /// <summary>Where the collapsed bar of a given size belongs; a null result leaves it where it is.</summary>
    public Func<Vector2, Vector2?>? MinimizedBarAt { get; set; }

    /// <summary>The frame's expanded rect, also while it is collapsed or collapsing.</summary>
    internal Rect2 RestingRect =>
        _maximised == Vector2.Zero ? Rect : new Rect2(_barMoved ? _maximisedPosition : Position, _maximised);

    private bool CanResize => !Docked && !Minimized && Content.Settings.Resizable != WindowResizeAxes.None;

    /// <summary>Steps the hold-then-collapse clock. Called every frame while open.</summary>
    public void AdvanceAnimation(double delta, bool pointerInside, bool mouseDown)
    {
        AdvanceCollapse(delta, pointerInside, mouseDown);
        ApplyCollapse();
        _body.Visible = !Minimized;
        _bodyGap.Visible = !Minimized;
        _grip.Visible = CanResize;
    }

    /// <summary>Drops any hold-then-fold already in progress.</summary>
    internal void ResetMinimize()
    {
        _minimizeRequested = false;
        _collapse = 0;
        _delay = 0;
        _dwell = 0;
        _expandClicked = false;
        _body.Visible = true;
        _bodyGap.Visible = true;
        if (_maximised != Vector2.Zero) RestoreMaximisedSize();
    }

    private void AdvanceCollapse(double delta, bool pointerInside, bool mouseDown)
    {
        var expanding = PointerExpands(delta, pointerInside);

        if (!_minimizeRequested || expanding)
        {
            _delay = 0;
            // Folding out runs at twice the collapse speed. At a speed of 2 per second, a full
            // collapse takes 0.5 s and unfolding takes 0.25 s.
            _collapse = System.Math.Max(0, _collapse - (float)delta * Tunables.MinimizeSpeedPerSecond * 2);
            return;
        }

        // A drag is not an intent to minimise: hold the delay open until the
        // mouse is released, then wait out whatever of it has not already passed.
        if (!mouseDown)
        {
            // The delay only grows while the button is up, and it is not reset when the button
            // goes down.
            _delay += delta;
            if (_delay >= Tunables.MinimizeDelaySeconds) _collapse = System.Math.Min(1, _collapse + (float)delta * Tunables.MinimizeSpeedPerSecond);
        }
    }

    /// <summary>Whether the pointer, resting inside the frame, asks it to expand.</summary>
    bool PointerExpands(double delta, bool pointerInside)
    {
        if (!pointerInside)
        {
            _dwell = 0;
            _expandClicked = false;
            return false;
        }

        _dwell += delta;
        // With no bar target, a pointer inside expands at once. Otherwise it takes a click or a
        // dwell of ExpandDwellSeconds.
        return MinimizedBarAt == null || _expandClicked || _dwell >= ExpandDwellSeconds;
    }

    private void ApplyCollapse()
    {
        if (_collapse > 0)
        {
            // The expanded size is captured once, when a collapse starts. Zero means nothing is
            // captured.
            if (_maximised == Vector2.Zero)
            {
                _maximised = Size;
                _maximisedPosition = Position;
            }
            // A cosine ease that starts and ends slowly. A collapse of 0.25 gives about 0.146, 0.5
            // gives 0.5, and 1 gives 1.
            var easing = (1 - System.MathF.Cos(_collapse * System.MathF.PI)) * .5f;
            var barHeight = CollapsedHeight();
            // At an ease of 0.5, a 400-tall frame over a 32 bar is 216 tall.
            Size = new Vector2(Size.X, Mathf.Lerp(_maximised.Y, barHeight, easing));
            MoveBar(new Vector2(Size.X, barHeight), easing);
            return;
        }

        // Once fully unfolded, the captured size and position are put back and cleared.
        if (_maximised != Vector2.Zero) RestoreMaximisedSize();
    }

    /// <summary>The frame's height down to the title bar's bottom, no more than the collapsed-height token.</summary>
    private float CollapsedHeight()
    {
        var fallback = new UiTokens(this).WindowCollapsedHeight;
        // Until the header has laid out, its size is unknown, so the token is used.
        if (!_header.IsInsideTree() || _header.Size.Y <= 0) return fallback;
        var barBottom = _column.Position.Y + _header.Position.Y + _header.Size.Y + FrameStyle.GetMargin(Side.Bottom);
        // Rounded up to a whole pixel and never taller than the token.
        return System.Math.Min(fallback, Mathf.Ceil(barBottom));
    }

    /// <summary>Eases the collapsing bar toward where it belongs.</summary>
    private void MoveBar(Vector2 bar, float ease)
    {
        // A null delegate or a null result leaves the bar where it is.
        if (MinimizedBarAt?.Invoke(bar) is not Vector2 target) return;
        Position = _maximisedPosition.Lerp(target, ease);
        _barMoved = true;
    }

    private void RestoreMaximisedSize()
    {
        Size = _maximised;
        // The position is restored only if the bar was moved while collapsing.
        if (_barMoved) { Position = _maximisedPosition; _barMoved = false; }
        _maximised = Vector2.Zero;
    }
    #endregion
}
