using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>Everything the pause menu reads, bundled.</summary>
/// <param name="Locks">Takes and returns the player's input and camera.</param>
/// <param name="Settings">What the Options screen reads and the menu saves on close.</param>
/// <param name="ScaleTunables">What the Options screen exposes.</param>
/// <param name="SetGameCanvases">Hides and shows the game view.</param>
/// <param name="Quit">Closes the game.</param>
/// <param name="Languages">
/// What the Options screen lists when there is more than one language; null where there is nothing to switch
/// between.
/// </param>
/// <param name="LanguageEntries">The languages themselves; null where there is nothing to switch between.</param>
/// <param name="AfterSettingsClosed">
/// Runs once the Options screen closes, after its settings are saved and the menu is shown again.
/// </param>
/// <param name="Keys">What the Options screen's Controls tab lists; null where the keyboard map is absent.</param>
/// <param name="SetHud">Hides and shows the screen-space HUD; null where there is none.</param>
public sealed record PauseMenuServices(
    IGameLocks Locks,
    ISettingsStore Settings,
    UiScaleTunables ScaleTunables,
    Action<bool> SetGameCanvases,
    Action Quit,
    ILanguageSwitcher? Languages = null,
    IReadOnlyList<LanguageEntry>? LanguageEntries = null,
    Action? AfterSettingsClosed = null,
    IKeyMappingRegistry? Keys = null,
    Action<bool>? SetHud = null);

/// <summary>
/// Esc's menu: Resume, then whatever entries have been added, then Settings and Quit.
/// </summary>
/// <remarks>
/// The world keeps ticking while the menu is open, so the player's input and the camera are taken away rather than
/// the simulation stopped.
/// </remarks>
public sealed class PauseMenu : Calrivan.Client.UiShell.Contracts.IPauseMenu, System.IDisposable
{
    private readonly MenuLayer _layer;
    private readonly MenuDialogs _dialogs;
    private readonly MenuStrings _text;
    private readonly PauseMenuServices _services;
    private readonly List<(string Name, string Text, Action Pressed, Func<bool>? Shown)> _entries = new();

    private MenuPanel? _panel;
    private Control? _child;
    private Control? _returnFocus;
    private readonly Action _cancel;

    public PauseMenu(MenuLayer layer, MenuDialogs dialogs, MenuStrings text, PauseMenuServices services)
    {
        _layer = layer ?? throw new ArgumentNullException(nameof(layer));
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
        _text = text ?? throw new ArgumentNullException(nameof(text));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _cancel = Close;
    }

    public bool IsOpen => _panel is not null;

    /// <summary>Fires when the menu opens or closes.</summary>
    public event Action<bool>? OpenChanged;

    /// <summary>The open panel, so a caller can reach a button already in the tree rather than add another.</summary>
    public MenuPanel? Panel => _panel;

    /// <summary>The screen opened over the panel, null while there is none.</summary>
    public Control? Child => _child;

    /// <summary>
    /// Adds an entry above Settings.
    /// </summary>
    /// <remarks>
    /// An entry carries its own test, checked each time the menu opens, so it shows only where it applies.
    /// </remarks>
    public void AddEntry(string name, string text, Action pressed, Func<bool>? shown = null)
        => _entries.Add((name, text, pressed, shown));

    public void Open()
    {
        // A second Open while the menu is open returns here, so the locks are pushed once and
        // Close's single pop balances them.
        if (_panel is not null) return;

        // Capture the control that owned focus before stealing GUI focus for the menu.
        _returnFocus = _layer.IsInsideTree() ? _layer.GetViewport().GuiGetFocusOwner() : null;

        _services.Locks.GameInput.Push();
        _services.Locks.CameraControl.Push();
        _services.SetGameCanvases(false);
        _services.SetHud?.Invoke(false);

        _panel = Build();
        _layer.PushAside(_panel, _cancel);
        var first = FirstButton(_panel.Body);
        first?.CallDeferred(Control.MethodName.GrabFocus);
        OpenChanged?.Invoke(true);
    }

    public void Close()
    {
        if (_panel is null) return;

        // This runs while _panel is still set, so an open settings screen goes through its
        // Finished handler and saves and pops its own locks before the panel closes.
        DropChild();
        _layer.Close(_panel);
        _panel = null;

        _services.SetGameCanvases(true);
        _services.SetHud?.Invoke(true);
        _services.Locks.CameraControl.Pop();
        _services.Locks.GameInput.Pop();

        var returnTo = _returnFocus;
        // The saved control may have been freed, hidden or made unfocusable while the menu was
        // open. In those cases focus is left where it is.
        if (returnTo is not null && GodotObject.IsInstanceValid(returnTo)
            && returnTo.IsVisibleInTree() && returnTo.FocusMode != Control.FocusModeEnum.None)
        {
            returnTo.CallDeferred(Control.MethodName.GrabFocus);
        }
        _returnFocus = null;

        OpenChanged?.Invoke(false);
    }

    /// <summary>
    /// The first visible, enabled button under the node, which is what should take the cursor when a page opens.
    /// </summary>
    private static Button? FirstButton(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is Button button && !button.Disabled && button.Visible)
                return button;

            // The search is depth-first in child order. Only each button's own Visible is checked,
            // so buttons inside a hidden container still count.
            if (FirstButton(child) is { } nested)
                return nested;
        }
        return null;
    }

    /// <summary>The button a name became, by the name it reads back under in the tree.</summary>
    public Button Button(string name)
        => _panel!.Body.GetNode<Button>(name);

    /// <summary>
    /// A settings screen with the same wiring the Options screen uses, for callers who need the screen without
    /// its menu above it.
    /// </summary>
    public SettingsWindow CreateSettingsWindow()
    {
        return new SettingsWindow(
            _services.Settings, _text, _services.ScaleTunables,
            _services.Languages, _services.LanguageEntries, _services.Keys, _layer.Escape);
    }

    /// <summary>
    /// Hides the panel and opens the settings screen over it; closing the screen saves the settings and shows the
    /// panel again.
    /// </summary>
    public void OpenSettings()
    {
        var screen = CreateSettingsWindow();

        // These are pushes of its own, matched by the pops in Finished, so the counts balance
        // whether or not the pause menu sits under the screen.
        _services.Locks.GameInput.Push();
        _services.Locks.CameraControl.Push();
        // The HUD stays shown while this screen is up. It is hidden again at close only when the
        // panel comes back.
        _services.SetHud?.Invoke(true);

        if (_panel is not null) _panel.Visible = false;

        screen.Finished += () =>
        {
            // The save comes first, so AfterSettingsClosed always runs after the settings are
            // written.
            _services.Settings.Save();
            _services.Locks.CameraControl.Pop();
            _services.Locks.GameInput.Pop();
            if (_panel is not null)
            {
                _panel.Visible = true;
                _services.SetHud?.Invoke(false);
            }
            CloseChild(screen);
            _services.AfterSettingsClosed?.Invoke();
        };

        // Cancel goes through Finished too, so backing out saves the same way as closing.
        OpenChild(screen, () => screen.EmitFinished());
    }

    /// <summary>
    /// Asks before leaving the world and closing the game.
    /// </summary>
    public void Quit()
    {
        // Without a panel there is no Quit button to anchor the confirmation to.
        if (_panel is null) return;

        _dialogs.ConfirmBubble(Button("Quit"), _text.Get(MenuStrings.QuitConfirm), () =>
        {
            // The menu closes first, so input, camera and the game view are handed back before the
            // quit action runs.
            Close();
            _services.Quit();
        });
    }

    public void Dispose() => Close();

    private MenuPanel Build()
    {
        // Fixed width rather than chasing its content: a menu that grows as entries arrive moves under the cursor.
        var panel = new MenuPanel("PauseMenu", _text.Get(MenuStrings.Menu)) { WidthSteps = 10 };

        panel.AddNotice("StillRunning", _text.Get(MenuStrings.StillRunning));

        panel.AddMenuButton("Resume", _text.Get(MenuStrings.Resume), Close, true);

        foreach (var (name, text, pressed, shown) in _entries)
        {
            // The test runs on every Build, which happens on every Open, so an entry appears or
            // vanishes with the state at that moment.
            if (shown is not null && !shown()) continue;
            panel.AddMenuButton(name, text, pressed);
        }

        panel.AddMenuButton("Settings", _text.Get(MenuStrings.Settings), OpenSettings);

        // The gap keeps leaving the game away from everyday items: a stray selection press must not be Quit.
        panel.AddGap("QuitGap");
        panel.AddMenuButton("Quit", _text.Get(MenuStrings.Quit), Quit);

        return panel;
    }

    private void OpenChild(Control child, Action cancel)
    {
        DropChild();
        // The panel's own cancel is switched off while a child is up, and CloseChild switches it
        // back on.
        _layer.SetCancelActive(_panel!, false);
        _child = child;
        _layer.Push(child, cancel);
    }

    /// <summary>
    /// Closes the screen opened over the panel.
    /// </summary>
    /// <remarks>
    /// The settings screen is finished, so its own handler saves and closes it; anything else is closed outright.
    /// </remarks>
    private void DropChild()
    {
        // Finishing the settings screen instead of closing it runs the save. That handler reaches
        // CloseChild, and _child is cleared below either way.
        if (_child is SettingsWindow window)
            window.EmitFinished();
        else if (_child is not null)
            _layer.Close(_child);
        _child = null;
    }

    private void CloseChild(Control child)
    {
        _layer.Close(child);
        // This clears only if the screen is still the current child, so closing an older screen
        // leaves a newer one tracked.
        if (ReferenceEquals(_child, child))
        {
            _child = null;
        }
        if (_panel is not null)
        {
            _layer.SetCancelActive(_panel, true);
        }
    }
}
