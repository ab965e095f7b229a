using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>The settings window: one page per tab, apply-on-change, no Save button.</summary>
/// <remarks>
/// Every control writes straight to the settings store; this only edits.
/// </remarks>
public partial class SettingsWindow : MenuPanel
{
    private const double TextSizeStep = 0.05;
    private const int TabIconSide = 22;

    private readonly ISettingsStore _settings;
    private readonly MenuStrings _text;
    private readonly Calrivan.Client.UiShell.Contracts.UiScaleTunables _tunables;
    private readonly ILanguageSwitcher? _languages;
    private readonly IReadOnlyList<LanguageEntry> _languageEntries;

    private readonly SettingsWindowParts _parts = SettingsWindowParts.Current;
    private readonly List<ScrollContainer> _pageScrolls = [];

    public SettingsWindow(
        ISettingsStore settings,
        MenuStrings text,
        Calrivan.Client.UiShell.Contracts.UiScaleTunables tunables,
        ILanguageSwitcher? languages = null,
        IReadOnlyList<LanguageEntry>? languageEntries = null,
        IKeyMappingRegistry? keys = null,
        IEscapeHierarchy? escape = null)
        : base("SettingsWindow", text.Get("Settings"))
    {
        // Only the store is checked: every control writes through it, so the window cannot work
        // without one.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _text = text;
        _tunables = tunables;
        _languages = languages;
        // An empty list means no Language dropdown, the same as having no switcher.
        _languageEntries = languageEntries ?? [];

        WidthSteps = 18;

        Tabs = new TabContainer
        {
            Name = "Tabs",
            // Every page counts towards the minimum size, not only the visible
            // one, so switching tabs does not resize the window.
            UseHiddenTabsForMinSize = true,
        };
        GameTab = new VBoxContainer { Name = "Game" };
        ControlsTab = new VBoxContainer { Name = "Controls" };
        Tabs.AddChild(GameTab);
        Tabs.AddChild(ControlsTab);
        // Titles are set by index, so 0 and 1 hold only while Game and Controls are the first two
        // children added.
        Tabs.SetTabTitle(0, text.Get("Game"));
        Tabs.SetTabTitle(1, text.Get("Controls"));
        Body.AddChild(Tabs);

        // These are the values at construction. Controls start from them, and later edits go
        // through Change without refreshing this copy.
        var ui = settings.Current.Interface;

        // The slider works in slider units rather than the scale itself, and SetScale converts
        // back. The readout divides by SliderMultiple, so a slider value equal to SliderMultiple
        // reads 100%.
        ScaleSlider = Slider(GameTab, "InterfaceScale", "Interface scale",
            MenuRules.ScaleToSlider(tunables.MinUserScale, tunables),
            MenuRules.ScaleToSlider(tunables.MaxUserScale, tunables), 1.0,
            MenuRules.ScaleToSlider(ui.InterfaceScale, tunables), SetScale,
            v => Percent(v / tunables.SliderMultiple));

        TextSizeSlider = Slider(GameTab, "TextSize", "Text size",
            tunables.MinTextSize, tunables.MaxTextSize, 0.05, ui.TextSize,
            v => Change(s => s with { Interface = s.Interface with { TextSize = (float)v } }));

        // The dropdown index is cast straight back to the enum. This only round-trips while the
        // enum's values run 0, 1, 2 and so on.
        ThemeChoice = Choice(GameTab, "ColourTheme", "Colour theme",
            Names<ColourTheme>(text.ThemeName), (int)ui.ColourTheme,
            i => Change(s => s with { Interface = s.Interface with { ColourTheme = (ColourTheme)i } }));

        ReduceMotion = Toggle(GameTab, "ReduceMotion", "Reduce motion", ui.ReduceMotion,
            v => Change(s => s with { Interface = s.Interface with { ReduceMotion = v } }));

        CameraShakeSlider = Slider(GameTab, "CameraShake", "Camera shake", 0.0, 1.0, 0.05,
            ui.CameraShake,
            v => Change(s => s with { Interface = s.Interface with { CameraShake = (float)v } }));

        // Null when no languages are wired up. Otherwise the row lands below Camera shake on the
        // Game page.
        Language = LanguageChoice();

        // Rows supplied by parts come after the built-in Game rows.
        _parts.GameRows?.Invoke(new SettingsPage(this, GameTab, settings, text));

        AddControlOptions(ui);

        // Without a key registry the Controls page has no bindings section.
        if (keys is not null)
        {
            ControlsTab.AddChild(new Label
            {
                Name = "KeyBindingsHeading",
                Text = text.Get("Key bindings"),
                ThemeTypeVariation = "SectionHead",
            });
            Bindings = new RebindList(keys, text, escape) { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            ControlsTab.AddChild(Bindings);
        }

        // Each page takes its glyph as the tab icon.
        var pages = new List<(Control page, SkinGlyph glyph)>
        {
            (GameTab, SkinGlyph.Cog),
            (ControlsTab, SkinGlyph.Key),
        };
        // Part tabs sit between Controls and Audio. Their icons are placed later by index, once
        // every tab exists.
        foreach (var tab in _parts.Tabs)
        {
            pages.Add((AddGameTab(tab), tab.Glyph));
        }
        AddAudioVideoTabs();
        pages.Add((AudioTab, SkinGlyph.Note));
        pages.Add((VideoTab, SkinGlyph.Sun));

        // Icons are placed by each page's child index at this point, so this runs only after every
        // tab has been added.
        foreach (var (page, glyph) in pages)
        {
            var index = page.GetIndex();
            Tabs.SetTabIcon(index, UiSkin.Glyph(glyph));
            Tabs.SetTabIconMaxWidth(index, TabIconSide);
        }

        // Must come after titles and icons are set, because ScrollPages reads them back and copies
        // them onto the scroll wrappers.
        ScrollPages();

        AddButton("Close", text.Get("Close"), EmitFinished);
    }

    public TabContainer Tabs { get; }
    public VBoxContainer GameTab { get; }
    public VBoxContainer ControlsTab { get; }
    public HSlider ScaleSlider { get; }
    public HSlider TextSizeSlider { get; }
    public OptionButton ThemeChoice { get; }
    public CheckButton ReduceMotion { get; }
    public HSlider CameraShakeSlider { get; }
    public OptionButton? Language { get; }
    public RebindList? Bindings { get; }

    public event Action? Finished;

    /// <summary>Raises Finished, as the Close button does.</summary>
    public void EmitFinished() => Finished?.Invoke();

    private void SetScale(double value)
    {
        var scale = MenuRules.SliderToScale(value, _tunables);
        // Skips the write when the slider maps back to the stored scale, so such a move causes no
        // store update.
        if (Math.Abs(_settings.Current.Interface.InterfaceScale - scale) < float.Epsilon) return;
        Change(s => s with { Interface = s.Interface with { InterfaceScale = scale } });
    }

    /// <summary>
    /// Each edit is a transform of the store's current settings, so a control replaces only its own
    /// field.
    /// </summary>
    private void Change(Func<UserSettings, UserSettings> change) => _settings.Update(change);

    /// <summary>Adds a page supplied by a part and lets it fill its rows.</summary>
    private VBoxContainer AddGameTab(SettingsTab tab)
    {
        var page = new VBoxContainer { Name = tab.Name };
        Tabs.AddChild(page);
        // The title is a text key, looked up like the built-in tab titles.
        Tabs.SetTabTitle(page.GetIndex(), _text.Get(tab.Title));
        tab.Fill(new SettingsPage(this, page, _settings, _text));
        return page;
    }

    /// <summary>
    /// Keyed by slider label with ordinal comparison. Volume throws for a label that was never
    /// added.
    /// </summary>
    private readonly Dictionary<string, HSlider> _volumes = new(StringComparer.Ordinal);

    public override void _Input(InputEvent @event)
    {
        // On a pad the shoulder buttons step between the tabs, and focus goes to the first
        // control on the new page. The press is consumed, so nothing else acts on it.
        if (!IsVisibleInTree() || @event is not InputEventJoypadButton { Pressed: true } pad) return;

        var change = pad.ButtonIndex switch
        {
            JoyButton.LeftShoulder => -1,
            JoyButton.RightShoulder => 1,
            _ => 0,
        };
        if (change == 0) return;

        GetViewport().SetInputAsHandled();
        var count = Tabs.GetTabCount();
        // Wraps at both ends, and adding count keeps the sum non-negative. With 5 tabs on tab 0,
        // the left shoulder gives (0 - 1 + 5) % 5 = 4.
        Tabs.CurrentTab = (Tabs.CurrentTab + change + count) % count;

        // After ScrollPages the current control is the scroll wrapper, and FirstFocusable searches
        // down into it.
        FirstFocusable(Tabs.GetCurrentTabControl())?.GrabFocus();
    }

    /// <summary>
    /// Puts the pad on the first control of the tab on show.
    /// </summary>
    /// <remarks>
    /// Deferred to the end of the frame; does nothing if the window has left the tree by then.
    /// </remarks>
    public void FocusFirst() => Callable.From(() =>
    {
        if (!IsInsideTree()) return;
        FirstFocusable(Tabs.GetCurrentTabControl())?.GrabFocus();
    }).CallDeferred();

    /// <summary>First control in the page that can take focus, in building order.</summary>
    private static Control? FirstFocusable(Node? node)
    {
        if (node is null) return null;
        foreach (var child in node.GetChildren())
        {
            // Depth-first in child order. Only FocusMode All counts, so the scroll wrappers
            // (FocusMode None) are passed through to their pages.
            if (child is Control { FocusMode: FocusModeEnum.All } control && control.IsVisibleInTree()) return control;
            if (FirstFocusable(child) is { } nested) return nested;
        }
        return null;
    }

    /// <summary>How button prompts are shown.</summary>
    public OptionButton? PromptStyle { get; private set; }

    /// <summary>How held actions behave.</summary>
    public OptionButton? HeldActions { get; private set; }

    /// <summary>The Controls page's own options, then any rows the parts add.</summary>
    private void AddControlOptions(InterfaceSettings ui)
    {
        PromptStyle = Choice(ControlsTab, "PromptStyle", "Button prompts",
            Names<PromptStyle>(MenuStrings.PromptName), (int)ui.PromptStyle,
            i => Change(s => s with { Interface = s.Interface with { PromptStyle = (PromptStyle)i } }));

        HeldActions = Choice(ControlsTab, "HeldActions", "Held actions",
            Names<HeldActionMode>(_text.HeldName), (int)ui.HeldActionMode,
            i => Change(s => s with { Interface = s.Interface with { HeldActionMode = (HeldActionMode)i } }));

        // Part rows follow these two options and come before the key bindings, which the
        // constructor adds afterwards.
        _parts.ControlsRows?.Invoke(new SettingsPage(this, ControlsTab, _settings, _text));
    }

    /// <summary>The Audio and Video pages.</summary>
    public VBoxContainer AudioTab { get; private set; } = null!;
    /// <summary>
    /// Assigned by AddAudioVideoTabs during construction; null until that runs.
    /// </summary>
    public VBoxContainer VideoTab { get; private set; } = null!;

    /// <summary>A volume slider by its label.</summary>
    public HSlider Volume(string name) => _volumes[name];

    /// <summary>Whether music, voices and effects carry on with the window unfocused.</summary>
    public CheckButton BackgroundSound { get; private set; } = null!;

    /// <summary>The graphics preset dropdown.</summary>
    public OptionButton PresetChoice { get; private set; } = null!;

    /// <summary>Edge smoothing: SMAA sharper, TAA steadier under motion.</summary>
    public OptionButton SmoothingChoice { get; private set; } = null!;

    /// <summary>Shadow quality: off, low or high.</summary>
    public OptionButton ShadowsChoice { get; private set; } = null!;
}
