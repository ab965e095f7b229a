using System;
using Calrivan.Client.Hud;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Godot;

namespace Calrivan.Client.Ui.Start;

/// <summary>
///     The menu before the game: logo on the left, a column of choices on the right, over the frozen game
///     behind a blur.
/// </summary>
/// <remarks>
///     A <see cref="CanvasLayer" /> built from plain nodes in code, <c>PROCESS_MODE_ALWAYS</c>.
///     The logo font can be swapped: <see cref="LogoFontPath" /> resolves a slug to a font, default
///     <c>cinzel</c> (Cinzel Decorative). Element order matters — the blur under <c>Root</c>, behind the panel.
/// </remarks>
public partial class TitleScreen : CanvasLayer
{
    /// <summary>The canvas layer the title screen draws on.</summary>
    public const int CanvasLayerIndex = 94;

    private readonly MenuStrings _text;
    private readonly ISettingsStore _settings;

    /// <summary>A background thread has posted this, as one value, under <see cref="_gate" />.</summary>
    private string? _posted;

    private bool _postedFailed;

    private UiTheme? _theme;

    /// <summary>
    ///     The logo, sized by <c>SizeLogo</c> to the root's height.
    /// </summary>
    private Label _logo = null!;

    /// <summary>A refusal, in words; hidden until <see cref="ShowUpdate" /> shows it.</summary>
    private Label _message = null!;

    /// <summary>The build's standing. <c>ShowVersion</c> composes it.</summary>
    private Label _version = null!;

    /// <summary>A line in progress, under the menu; reads of how the job is going.</summary>
    private Label _progress = null!;

    private readonly object _gate = new();

    /// <summary>The build line, fixed; the state line joined on after it.</summary>
    private string _buildLine = "";

    private string _state = "";

    private readonly string _logoFont;

    /// <summary>The privacy policy, opened from the menu.</summary>
    public const string PrivacyUrl = "https://builds.title-game.example/privacy.txt";

    public TitleScreen(MenuStrings text, ISettingsStore settings, string logoFont = DefaultLogoFont)
    {
        _logoFont = logoFont;
        // Only text is checked for null; settings is passed on to UiTheme as given.
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _settings = settings;
        Name = "TitleScreen";
        Layer = CanvasLayerIndex;
        // Keeps _Process running while the game behind is paused, so posted progress still reaches
        // the screen.
        ProcessMode = ProcessModeEnum.Always;

        // Stop makes Root take mouse input, so clicks do not reach the game underneath.
        Root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Stop };
        AddChild(Root);
        Build();
    }

    public Control Root { get; }
    public MenuPanel Panel { get; private set; } = null!;
    public Button PlayButton { get; private set; } = null!;
    public Button SettingsButton { get; private set; } = null!;
    public Button DownloadButton { get; private set; } = null!;
    public Button QuitButton { get; private set; } = null!;
    public Button PrivacyButton { get; private set; } = null!;
    public event Action? PlayPressed;
    public event Action? SettingsPressed;
    public event Action? DownloadPressed;
    public event Action? QuitPressed;

    /// <summary>True once the startup check has refused: Download is the only way forward.</summary>
    public bool UpdateRequired { get; private set; }

    /// <summary>The build and update state and the refusal's label, so a test can audit the face as text.</summary>
    public string StateText() =>
        $"update={UpdateRequired} play={PlayButton.Visible && !PlayButton.Disabled} download={DownloadButton.Visible} " +
        $"version='{_version.Text}' message='{_message.Text}' progress='{_progress.Text}'";

    /// <summary>
    ///     The font file for a logo font slug, or <see langword="null" /> for a slug it does not know.
    /// </summary>
    public static string? LogoFontPath(string name) => name switch
        {
            DefaultLogoFont => "res://fonts/logo/CinzelDecorative-Bold.ttf",
            "uncial" => "res://fonts/logo/UncialAntiqua-Regular.ttf",
            "almendra" => "res://fonts/logo/Almendra-Bold.ttf",
            "fredoka" => "res://fonts/fredoka-font.ttf",
            _ => null
        };

    /// <summary>The logo font used when none is given.</summary>
    public const string DefaultLogoFont = "cinzel";

    public override void _Ready()
    {
        // Root must fill the screen before SizeLogo reads Root.Size.
        Root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _theme = new UiTheme(Root, _settings);
        Root.Resized += SizeLogo;
        // Resized only fires on later changes, so the current size is applied once here.
        SizeLogo();
        FocusDefault();
    }

    public override void _ExitTree()
    {
        // Nulled after disposing so a second exit does not dispose it again; _Ready builds a fresh
        // one if the node re-enters the tree.
        _theme?.Dispose();
        _theme = null;
    }

    /// <summary>Where the build came from, in words, on the version line.</summary>
    public void SetBuild(string commit)
    {
        _buildLine = _text.Get("Build {0}", commit);
        ShowVersion();
    }

    /// <summary>The startup check is running: Play waits, and the words say so.</summary>
    public void ShowChecking()
    {
        // With Play disabled, FocusDefault and KeepFocus fall back to Quit.
        PlayButton.Disabled = true;
        _state = _text.Get("Checking for updates");
        ShowVersion();
    }

    /// <summary>
    ///     The check is done: Play is open and takes the focus. <paramref name="checkedOk" /> is the
    ///     startup check's verdict — <see langword="true" /> up to date, <see langword="false" /> could not
    ///     check, <see langword="null" /> no check ran, and the words stay empty.
    /// </summary>
    public void ShowUpToDate(bool? checkedOk)
    {
        PlayButton.Disabled = false;
        // With no check run, the state is empty and the version line shows the build alone.
        _state = checkedOk == true ? _text.Get("up to date") :
                checkedOk == false ? _text.Get("could not check for updates") :
                "";
        ShowVersion();
        FocusDefault();
    }

    /// <summary>
    ///     A build the loaded one cannot play with. Play, Settings and Privacy are gone, the refusal is
    ///     shown, and Download is the way forward; <see cref="DownloadPressed" /> answers it.
    /// </summary>
    public void ShowUpdate(string build)
    {
        // Only ever set to true here. From then on, focus always goes to Download.
        UpdateRequired = true;
        PlayButton.Visible = false;
        SettingsButton.Visible = false;
        PrivacyButton.Visible = false;
        DownloadButton.Visible = true;
        _message.Text = _text.Get("A new build is out ({0}). This one can no longer play: download the new build to go on.", build);
        _message.Visible = true;
        _state = _text.Get("update available");
        ShowVersion();
        // Rewires Quit to Download, so Up and Down move only between the two buttons still shown.
        Wire(DownloadButton, QuitButton);
        FocusDefault();
    }

    /// <summary>
    ///     A line from the download's thread, picked up by <c>_Process</c> on the frame thread.
    /// </summary>
    public void Post(string text, bool failed = false)
    {
        lock (_gate)
        {
            // Text and flag are written under one lock so _Process never pairs one post's text
            // with another's flag.
            _posted = text;
            _postedFailed = failed;
        }
    }

    /// <summary>Shows or hides the menu panel.</summary>
    public void ShowMenu(bool visible) => Panel.Visible = visible;

    /// <summary>Play first, or Quit where Play is still waiting, or Download where the refusal left no other way.</summary>
    public void FocusDefault()
    {
        // The target is picked now but focused at the end of the frame. It is only focused if
        // still visible then, so a button hidden in the meantime is skipped.
        var target = UpdateRequired ? (Control)DownloadButton : PlayButton.Disabled ? QuitButton : PlayButton;
        Callable.From(() =>
        {
            if (target.IsVisibleInTree()) target.GrabFocus();
        }).CallDeferred();
    }

    /// <summary>With nothing over the menu and focus outside it, the default choice takes the focus back.</summary>
    public void KeepFocus(bool somethingOver)
    {
        // Does nothing while the screen or panel is hidden, or while something else is on top.
        if (!Visible || !Panel.Visible || somethingOver) return;
        var owner = Root.GetViewport()?.GuiGetFocusOwner();
        // Focus already inside the panel is left alone, so the player's place in the column is not
        // reset.
        if (owner is not null && Panel.IsAncestorOf(owner)) return;
        // Same choice as FocusDefault, but focused at once instead of deferred.
        var target = UpdateRequired ? (Control)DownloadButton : PlayButton.Disabled ? QuitButton : PlayButton;
        if (target.IsVisibleInTree()) target.GrabFocus();
    }

    public override void _Process(double delta)
    {
        string? text;
        bool failed;
        // Takes the text and its failed flag as one pair and clears the text in the same lock.
        // Only the latest post between two frames is shown; earlier ones are overwritten in Post
        // and never drawn.
        lock (_gate) { text = _posted; failed = _postedFailed; _posted = null; }
        // Nothing posted since the last frame, so the progress line keeps whatever it last showed.
        if (text is null) return;
        _progress.Text = text;
        _progress.Visible = true;
        _progress.Modulate = failed ? new Color(1f, 0.55f, 0.45f) : Colors.White;
        // The Download handler disables the button on press. Only a failed post enables it again,
        // so the player can retry.
        if (failed) DownloadButton.Disabled = false;
    }

    private void Build()
    {
        var backdrop = new ColorRect
        {
            Name = "Backdrop", MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = new ShaderMaterial { Shader = new Shader { Code = BlurShader } }
        };
        // Added first so it draws behind the margin row and the hints.
        Root.AddChild(backdrop);
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        var margin = new MarginContainer { Name = "Margin", MouseFilter = Control.MouseFilterEnum.Ignore };
        Root.AddChild(margin);
        margin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var row = new HBoxContainer { Name = "Row", MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 40);
        margin.AddChild(row);

        var left = new VBoxContainer { Name = "Left", Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _logo = new Label { Name = "Logo", Text = _text.Get("Hearthgrove") };
        var logoFace = LogoFontPath(_logoFont);
        // An unknown slug or a missing file leaves the logo in the theme's default font.
        if (logoFace is not null && ResourceLoader.Exists(logoFace))
            _logo.AddThemeFontOverride("font", ResourceLoader.Load<Font>(logoFace));
        _logo.AddThemeColorOverride("font_color", LogoFill);
        _logo.AddThemeColorOverride("font_outline_color", LogoInk);
        _logo.AddThemeColorOverride("font_shadow_color", LogoInk);
        left.AddChild(_logo);
        row.AddChild(left);

        var right = new VBoxContainer { Name = "Right", Alignment = BoxContainer.AlignmentMode.Center };
        Panel = new MenuPanel("TitleMenu", "") { WidthSteps = 12 };
        // a refusal's words: hidden, and shown only by ShowUpdate, so the good path never sees it
        _message = Panel.AddText("Message", "");
        _message.Visible = false;
        PlayButton = Panel.AddMenuButton("Play", _text.Get("Play"), () => PlayPressed?.Invoke(), true);
        DownloadButton = Panel.AddMenuButton("Download", _text.Get("Download and restart"), () =>
        {
            DownloadButton.Disabled = true; // once per refusal; a failed attempt re-enables it to try again
            DownloadPressed?.Invoke();
        }, true);
        // Hidden until ShowUpdate; the normal path never shows it.
        DownloadButton.Visible = false;
        SettingsButton = Panel.AddMenuButton("Settings", _text.Get("Settings"), () => SettingsPressed?.Invoke(), true);
        SettingsButton.ThemeTypeVariation = "SecondaryButton";
        // the privacy policy, opened outside the game
        PrivacyButton = Panel.AddMenuButton("Privacy", _text.Get("Privacy"), () => OS.ShellOpen(PrivacyUrl), true);
        PrivacyButton.ThemeTypeVariation = "SecondaryButton";
        QuitButton = Panel.AddMenuButton("Quit", _text.Get("Quit"), () => QuitPressed?.Invoke(), true);
        QuitButton.ThemeTypeVariation = "SecondaryButton";
        // progress reads well under the choices, and hides when there is nothing on it
        _progress = Panel.AddText("Progress", "", muted: true);
        _progress.Visible = false;
        _version = Panel.AddText("Version", "", muted: true);
        right.AddChild(Panel);
        row.AddChild(right);
        // Download is left out while hidden; ShowUpdate wires it in with Quit.
        Wire(PlayButton, SettingsButton, PrivacyButton, QuitButton);

        var hints = new PanelContainer { Name = "Hints", MouseFilter = Control.MouseFilterEnum.Ignore };
        hints.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.078f, 0.059f, 0.047f, 0.7f), ContentMarginLeft = 28, ContentMarginRight = 28,
            ContentMarginTop = 10, ContentMarginBottom = 10
        });
        var hint = new HBoxContainer { Name = "Row" };
        hint.AddThemeConstantOverride("separation", 18);
        hint.AddChild(new Label { Name = "Select", Text = $"A  {_text.Get("Select")}", ThemeTypeVariation = "LabelMuted" });
        hint.AddChild(new Label { Name = "Move", Text = $"D-pad  {_text.Get("Move")}", ThemeTypeVariation = "LabelMuted" });
        foreach (var child in hint.GetChildren(false))
            if (child is Label label)
            {
                // Color is a struct, so lowering alpha changes this copy, not PlayerHud.Cream.
                var c = PlayerHud.Cream;
                c.A = 0.8f;
                label.AddThemeColorOverride("font_color", c);
            }
        hints.AddChild(hint);
        Root.AddChild(hints);
        hints.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomLeft);
        // Anchored bottom-left and growing upward, so the bar sits on the bottom edge whatever its
        // height.
        hints.GrowVertical = Control.GrowDirection.Begin;
    }

    /// <summary>Up and down cycle through the column, wrapping at the ends; left and right stay on the button itself.</summary>
    private static void Wire(params Button[] column)
    {
        for (var i = 0; i < column.Length; i++)
        {
            var button = column[i];
            // Left and Right point at the button itself, so sideways input never leaves the
            // column.
            var self = button.GetPathTo(button, false);
            button.FocusNeighborLeft = self;
            button.FocusNeighborRight = self;
            // Wraps at both ends. With four buttons, Up from index 0 goes to 3, and Down from 3
            // goes to 0. With one button, every neighbour is the button itself.
            button.FocusNeighborTop = button.GetPathTo(column[(i + column.Length - 1) % column.Length], false);
            button.FocusNeighborBottom = button.GetPathTo(column[(i + 1) % column.Length], false);
            // Tab and Shift+Tab follow the same wrapped order as Down and Up.
            button.FocusPrevious = button.FocusNeighborTop;
            button.FocusNext = button.FocusNeighborBottom;
        }
    }

    /// <summary>Sizes the logo and the margins to the root's height, against 720 lines. Re-run on every resize.</summary>
    private void SizeLogo()
    {
        // The height is floored at 360, so the scale is never below 0.5. At 1080 lines the scale
        // is 1.5: font 159, outline 16, shadow drop 7, side margins 96, top and bottom 105.
        var scale = Math.Max(Root.Size.Y, 360) / 720f;
        _logo.AddThemeFontSizeOverride("font_size", (int)(76 * scale * 1.4f));
        _logo.AddThemeConstantOverride("outline_size", (int)(8 * scale * 1.4f));
        _logo.AddThemeConstantOverride("shadow_offset_x", 0);
        _logo.AddThemeConstantOverride("shadow_offset_y", (int)(5 * scale));
        _logo.AddThemeConstantOverride("shadow_outline_size", (int)(8 * scale * 1.4f));
        // margins around the row, scaled the same way
        if (Root.GetChildCount() > 1 && Root.GetNode<MarginContainer>("Margin") is { } margin)
        {
            margin.AddThemeConstantOverride("margin_left", (int)(64 * scale));
            margin.AddThemeConstantOverride("margin_right", (int)(64 * scale));
            margin.AddThemeConstantOverride("margin_top", (int)(70 * scale));
            margin.AddThemeConstantOverride("margin_bottom", (int)(70 * scale));
        }
    }

    /// <summary>The version label: the build's standing and its state, one line, the state omitted when there is none.</summary>
    private void ShowVersion() => _version.Text = _state.Length == 0 ? _buildLine : $"{_buildLine} · {_state}";

    // the logo's fill and its outline and shadow ink
    private static readonly Color LogoFill = new(1f, 0.827f, 0.42f);
    private static readonly Color LogoInk = new(0.165f, 0.114f, 0.047f);

    // the frozen game blurred by a 3x3 fan of mip samples, at 72 % brightness, under a warm shade
    // that is darkest on the logo's side
    private const string BlurShader = """
        shader_type canvas_item;
        uniform sampler2D screen_tex : hint_screen_texture, filter_linear_mipmap;
        // Launch mockup: the frame blurred, at 72 % brightness, under a warm shade that is darkest on the logo's side.
        void fragment() {
            vec2 px = 3.0 / vec2(textureSize(screen_tex, 0));
            vec3 c = vec3(0.0);
            for (int y = -1; y <= 1; y++) {
                for (int x = -1; x <= 1; x++) {
                    c += textureLod(screen_tex, SCREEN_UV + vec2(float(x), float(y)) * px * 2.0, 2.5).rgb;
                }
            }
            c = c / 9.0 * 0.72;
            float u = SCREEN_UV.x;
            float a = u < 0.6 ? mix(0.72, 0.15, u / 0.6) : mix(0.15, 0.4, (u - 0.6) / 0.4);
            COLOR = vec4(mix(c, vec3(0.078, 0.059, 0.047), a), 1.0);
        }
        """;
}
