using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Windows;

// A title bar's tabs: one visible panel among named panels, and nothing else. Switching
// TABS is free movement, so it never prices an action.
//
// Rendering is OFFICIAL Godot Container machinery only: tabs ride an HFlowContainer,
// which Godot wraps into as many rows as its width allows - the "multiple lines" fallback.
public partial class TabGroup : VBoxContainer, ITabGroup
{
    public event Action<int, int>? Changed;

    public int Active { get; private set; } = -1;

    private readonly List<(string Tag, string Title, Control Panel, Button Button)> _tabs = new();
    private readonly List<bool> _available = new();

    public Func<string, string> Localize { get; set; } = source => source;
    public int Count => _tabs.Count;
    public string ActiveTitle => Active >= 0 ? Localize(_tabs[Active].Title) : "";
    public string ActiveTag => Active >= 0 ? _tabs[Active].Tag : "";
    internal Control Strip => _strip!;

    // Tab close and panel reveal belong to whoever reconciles this group against its current
    // provider inputs, not to a host relabelling pre-existing UI. A living panel can therefore
    // suppress the hosting window's generic reopen.
    public bool ManagesLifecycle(int index, object panel)
    {
        // Identity only: an equal but different panel object does not count.
        return index >= 0 && index < Count && ReferenceEquals(_tabs[index].Panel, panel)
            && panel is IWindowTabLifecycle;
    }

    private HBoxContainer? _stripArea;
    private HFlowContainer? _strip;
    private Label? _previousPrompt;
    private Label? _nextPrompt;
    private bool _gamepad;
    private bool _touchTargets;
    private bool _hostShown;           // the hosting window's own visibility

    // the current fit: a pure function of measured tab widths, the strip's width,
    // and the tokens (TabStripFit)
    internal TabStripFit.Fit CurrentFit { get; private set; } = new(0, false);

    public void AddTab(string tag, string title, Control panel)
    {
        // Tags must be unique, because OpenByTag opens only the first match.
        if (_tabs.Exists(t => t.Tag == tag))
            throw new ArgumentException("duplicate tab tag", nameof(tag));
        if (_strip is null) BuildStrip();

        int index = Count;
        var button = TabButton(title);
        _strip.AddChild(button);
        AddChild(panel);
        panel.Visible = false;

        // a tab press is the player's own switch; the switch itself stays free
        button.Pressed += () => OpenByPlayer(index);
        _tabs.Add((tag, title, panel, button));
        _available.Add(true);
        if (Active < 0)
            Open(index);          // nothing open yet: show the first tab
        else
            Restyle();
    }

    public void SetTouchTargets(bool touch)
    {
        _touchTargets = touch;
        Restyle();
    }

    public void SetGamepadPrompts(bool gamepad)
    {
        _gamepad = gamepad;
        if (_previousPrompt is not null) _previousPrompt.Visible = gamepad;
        if (_nextPrompt is not null) _nextPrompt.Visible = gamepad;
    }

    internal Button TabButton(int index) => _tabs[index].Button;

    public bool IsAvailable(int index) => index >= 0 && index < Count && _available[index];

    // Tabs are filtered, never disabled (ui-research.md refinement 9d). Hiding the
    // ACTIVE tab drops the selection and hands off to the next available tab
    public void SetAvailable(int index, bool available)
    {
        if (index < 0 || index >= Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        _available[index] = available;
        // Visibility must change before Restyle, because FitShown measures only visible buttons.
        _tabs[index].Button.Visible = available;
        Restyle();
        if (Active == index && !available)
            Cycle(-1);                    // falls to the next available tab, or none
        else if (Active < 0 && available)
            Open(index);
    }

    public void Open(int index)
    {
        if (index < 0 || index >= Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        if (!IsAvailable(index)) return;
        // In ToggleMode a click on the already open tab unpresses it. This presses it again
        // without raising Pressed, and Changed is not fired.
        if (Active == index) { _tabs[index].Button.SetPressedNoSignal(true); return; }
        int previous = Active;
        if (previous >= 0) HidePanel(previous);
        Active = index;
        ShowPanel(index);
        Restyle();
        Changed?.Invoke(previous, index);
    }

    public bool OpenByTag(string tag)
    {
        int index = _tabs.FindIndex(t => t.Tag == tag);
        // FindIndex returns -1 for an unknown tag. IsAvailable(-1) is false, so this returns false
        // before Open can throw.
        if (!IsAvailable(index)) return false;
        Open(index);
        return true;
    }

    // Cycle the tabs in either direction, skipping non-available tabs. When no tab is
    // available at all, the open tab is deactivated
    public void Cycle(int direction)
    {
        if (Count == 0 || direction == 0) return;
        // With no active tab the walk starts from 0, so tab 0 is tried last. With Count 3 and
        // direction +1 the order is 1, 2, 0.
        int start = Active < 0 ? 0 : Active;
        // Steps run up to Count, so the last candidate is the start tab itself. That tab is
        // reopened only if it is still available.
        for (int step = 1; step <= Count; step++)
        {
            // C# % keeps the sign of the left side, so adding Count and taking % again keeps the
            // index in range. With Count 4, start 0 and direction -1, step 1 gives (-1 % 4 + 4) %
            // 4 = 3.
            int index = ((start + Math.Sign(direction) * step) % Count + Count) % Count;
            if (!IsAvailable(index)) continue;
            Open(index);
            return;
        }
        // No tab is available anywhere, so the open panel is hidden and Active becomes -1.
        if (Active >= 0) DeactivateActive();
    }

    // A cycle the player's hand drove (tab arrows, a click) announces the tab cue when it
    // switches panel; programmatic routing stays silent. Cycle's Open fires Changed, so
    // the comparison must run here, around it.
    internal void CycleByPlayer(int direction) => ByPlayer(() => Cycle(direction));

    internal void OpenByPlayer(int index) => ByPlayer(() => Open(index));

    private void ByPlayer(Action change)
    {
        int before = Active;
        change();
        // No cue plays when the switch ends with nothing open or on the same tab.
        if (Active >= 0 && Active != before)
            UiCueSeams.Nearest(this)?.QueueInputCue("ui_tab");
    }

    public void FocusActiveTab()
    {
        if (Active < 0 || !IsInsideTree()) return;
        var button = _tabs[Active].Button;
        // A hidden (unavailable) button is not given focus.
        if (button.Visible) button.GrabFocus();
    }

    public void SetHostShown(bool shown)
    {
        // Repeated calls are ignored, so the active panel gets one OnShown or OnHidden per change.
        if (_hostShown == shown) return;
        _hostShown = shown;
        if (Active >= 0 && _tabs[Active].Panel is IWindowTabLifecycle lifecycle)
        {
            if (shown) lifecycle.OnShown();
            else lifecycle.OnHidden();
        }
    }

    public void Relocalize()
    {
        foreach (var (_, title, _, button) in _tabs)
        {
            button.Text = Localize(title);
            button.TooltipText = button.Text;
            button.AccessibilityName = button.Text;
        }
        Restyle();
    }

    private bool _restyling;

    // The strip's whole visual state, recomputed from scratch: sizes, how many rows
    // the offered width buys (TabStripFit), and the skin's active/idle marks
    public void Restyle()
    {
        // Setting minimum sizes can resize the strip, and its Resized signal calls Restyle again.
        // The flag stops that re-entry.
        if (_restyling || !IsInsideTree()) return;
        _restyling = true;
        try
        {
            for (int i = 0; i < Count; i++)
                _tabs[i].Button.SetPressedNoSignal(i == Active);
            // This return still runs the finally, so the guard is cleared. Pressed states are set
            // above it, so they stay right before the theme arrives.
            if (!HasThemeColor("ink", "Tokens")) return;     // theme not flowed down yet
            var tokens = new UiTokens(this);
            SizeTabs(tokens);
            for (int i = 0; i < Count; i++)
                StyleTab(tokens, _tabs[i].Button, i == Active, CurrentFit.Padding);
        }
        finally { _restyling = false; }
    }

    public override void _Notification(int what)
    {
        // theme changed: tokens and fonts, so the measured row fit may change too
        if (what == NotificationThemeChanged && IsInsideTree()) Restyle();
    }

    [MemberNotNull(nameof(_strip), nameof(_stripArea))]
    private void BuildStrip()
    {
        _stripArea = new HBoxContainer { Name = "TabStrip", MouseFilter = MouseFilterEnum.Pass };
        _stripArea.AddThemeConstantOverride("separation", 0);    // the skin owns the prompt gap
        AddChild(_stripArea);
        _previousPrompt = new Label { Text = "LB", ThemeTypeVariation = "Caption" };
        _previousPrompt.Visible = _gamepad;
        _nextPrompt = new Label { Text = "RB", ThemeTypeVariation = "Caption" };
        _nextPrompt.Visible = _gamepad;
        _strip = new HFlowContainer { Name = "Tabs", MouseFilter = MouseFilterEnum.Pass,
            SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _strip.AddThemeConstantOverride("h_separation", 0);  // the prompts own strip gaps
        _strip.AddThemeConstantOverride("v_separation", 0);  // the skin's stripGap owns strip gaps
        _stripArea.AddChild(_previousPrompt);
        _stripArea.AddChild(_strip);
        _stripArea.AddChild(_nextPrompt);
        _strip.Resized += Restyle;       // the width the row fit measures against
    }

    private Button TabButton(string title)
    {
        return new Button
        {
            Text = Localize(title),
            TooltipText = Localize(title),        // truncated tabs still answer "which is which"
            ToggleMode = true,
            ClipText = false,                     // measured rows must fit every whole title
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,  // never stretch a short tab to the row
            MouseFilter = MouseFilterEnum.Pass    // clicks and focus land on the tab button
        };
    }

    private void ShowPanel(int index)
    {
        var panel = _tabs[index].Panel;
        panel.Visible = true;
        // While the host is hidden, panels are not told. SetHostShown reports to the active panel
        // when the host appears.
        if (_hostShown && panel is IWindowTabLifecycle lifecycle) lifecycle.OnShown();
    }

    private void HidePanel(int index)
    {
        var panel = _tabs[index].Panel;
        panel.Visible = false;
        if (_hostShown && panel is IWindowTabLifecycle lifecycle) lifecycle.OnHidden();
    }

    private void DeactivateActive()
    {
        int previous = Active;
        HidePanel(previous);
        Active = -1;
        Restyle();
        Changed?.Invoke(previous, -1);
    }

    // Every tab's minimum size: the control height the touch mode asks for, and a width
    // from its measured title, the minimum tab width and the current fit's padding
    private void SizeTabs(UiTokens tokens)
    {
        if (_strip is null) return;
        int height = tokens.ControlHeight(_touchTargets);
        // The fit is chosen before widths are set, because every tab width uses the fit's padding.
        CurrentFit = FitShown(tokens);
        foreach (var (_, _, _, button) in _tabs)
        {
            float width = TabStripFit.Width(TextWidth(button), tokens.TabMinWidth,
                CurrentFit.Padding);
            button.CustomMinimumSize = new Vector2(width, height);
        }
    }

    // the fit of ONLY the shown tabs - a hidden tab must not ask for its room
    private TabStripFit.Fit FitShown(UiTokens tokens)
    {
        var shown = _tabs.FindAll(tab => tab.Button.Visible);
        var measured = shown.ConvertAll(tab => TextWidth(tab.Button));
        var floors = shown.ConvertAll<float>(tab => tokens.TabMinWidth);
        return TabStripFit.Choose(measured, floors, _strip!.Size.X,
            TabPaddings(tokens));
    }

    // A tab button measures exactly what it will draw: the theme's own font at its
    // theme size - the per-state stylebox overrides carry padding, never borders.
    private static float TextWidth(Button button)
    {
        Font font = button.GetThemeFont("font");
        int size = button.GetThemeFontSize("font_size");
        // Rounding up keeps a fractional text width from undersizing the tab.
        return Mathf.Ceil(font.GetStringSize(button.Text, fontSize: size).X);
    }

    // the two padding sets of TabStripFit.Choose, full first: the theme's tab padding
    // tokens are canonical at every spelling
    private static int[] TabPaddings(UiTokens tokens) => new[] { tokens.Space(3), tokens.Space(2) };

    private static void StyleTab(UiTokens tokens, Button button, bool active, int padding)
    {
        // One box serves all four slots, so hover or press never changes the look. Only Active
        // decides active or idle styling.
        var box = new StyleBoxFlat { BgColor = tokens.Colour(TabFill(active)) };
        box.ContentMarginLeft = box.ContentMarginRight = padding;
        box.ContentMarginTop = box.ContentMarginBottom = tokens.Space(2);
        if (active)
        {
            // the frame's one accent colour - a mark under the selected tab
            box.BorderWidthBottom = tokens.TabMarker;
            box.BorderColor = tokens.Colour("accent");
        }
        foreach (string slot in new[] { "normal", "hover", "pressed", "hover_pressed" })
            button.AddThemeStyleboxOverride(slot, box);
        button.AddThemeStyleboxOverride("focus", FocusRing(button));  // keyboard affordance
        foreach (string slot in new[] { "font_color", "font_hover_color", "font_pressed_color",
            "font_hover_pressed_color", "font_focus_color" })
            button.AddThemeColorOverride(slot, tokens.Colour(TabInk(active)));
    }

    private static StyleBox FocusRing(Button button)
    {
        // Without removing our override first, GetThemeStylebox would return the last ring. Each
        // Restyle would then shrink it again.
        button.RemoveThemeStyleboxOverride("focus");   // measure the theme's ring, not our own
        StyleBox theme = button.GetThemeStylebox("focus");
        if (theme is not StyleBoxFlat flat) return theme;   // image ring: keep it as-is
        // The copy keeps the theme's shared stylebox unchanged for every other control that uses
        // it.
        var ring = (StyleBoxFlat)flat.Duplicate();
        // A 2 px border gives an expand margin of -2 on every side.
        ring.SetExpandMarginAll(-ring.BorderWidthTop);      // frame, not fill
        return ring;
    }

    // a selected tab wears its panel's surface with its active mark as the only extra;
    // an unselected tab sits on the sunken surface with muted ink
    private static string TabFill(bool active) => active ? "surface-panel" : "surface-sunken";
    private static string TabInk(bool active) => active ? "ink" : "ink-muted";
}
