using System;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Localization.Core;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.KeyInput;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Hud;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.UiShell;

// The window chrome with no content of its own: the window controller on its
// canvas layer, the UI hotkey router, an active-input tracker when nothing
// else provides one, and the chrome's own localizer, which follows the locale
// setting.
public sealed class WindowsPart : ILaunchPart
{
    // Above the game layer, so a window is drawn over the level.
    public const int WindowsCanvasLayer = 60;
    private global::Godot.CanvasLayer _canvas;
    private readonly Localizer _localizer = new Localizer();
    private readonly LanguageRegistry _languages = new LanguageRegistry();
    private InputRouter _router;
    private InputRouter _shellRouter;
    private ActiveInputTracker _tracker;
    private ISettingsStore _settings;

    public string Id => "ui-shell.windows";
    public int Order => 895;

    public WindowController Windows { get; private set; }
    public HotkeyDispatcher Hotkeys { get; private set; }
    public UiInputMode UiMode { get; private set; }
    public WindowHotkeys WindowKeys { get; private set; }

    public void Attach(ClientContext context)
    {
        // When the HUD is hidden nothing attaches, so no window controller, hotkeys or localizer
        // are provided for parts that attach later.
        if (!HudVisibility.ShowsHud(!context.Played, HudVisibility.BookmarkHidesUi(OS.GetCmdlineUserArgs())))
        {
            return;
        }
        UiPadActions.Ensure();
        // The UI-scale service must already be provided; its absence stops the launch rather than
        // skipping quietly.
        var scale = context.Service<UiScaleService>()
                    ?? throw new InvalidOperationException("the UI-scale part did not attach");
        Windows = new WindowController { Name = "Windows" };
        _canvas = new CanvasLayer { Name = "WindowsCanvas", Layer = WindowsCanvasLayer };
        _canvas.AddChild(Windows);

        _router = new InputRouter { Name = "UiHotkeys" };
        // A local copy, so the closures keep the controller itself rather than the property that
        // Detach sets to null.
        var windows = Windows;
        // Copied once at attach; later changes to the catalog's play buttons are not seen here.
        var playButtons = KeyCatalog.Current.PlayButtons.ToArray();
        // The device falls back to keyboard and mouse while no active-input service is provided;
        // the service is looked up on every call.
        UiMode = new UiInputMode(
            () => windows.IsInsideTree() ? windows.GetViewport().GuiGetFocusOwner() : null,
            () => context.Service<IActiveInput>()?.Device ?? InputDevice.KeyboardMouse,
            () => context.Keys.IsHeld(playButtons));
        context.Provide(UiMode);
        Hotkeys = new HotkeyDispatcher(context.Keys, _router.State, InputContextFor(context, Windows, UiMode));
        _router.Attach(Hotkeys);
        // While any window is open the UI owns the pointer, for this router
        // and the shell's router alike.
        Func<bool> uiOwnsPointer = () => windows.IsInsideTree() && windows.Open.Any(f => f.IsOpen);
        _router.UiOwnsPointer = uiOwnsPointer;
        _shellRouter = context.Service<InputRouter>();
        if (_shellRouter is not null)
        {
            _shellRouter.UiOwnsPointer = uiOwnsPointer;
        }

        Windows.Configure(context.Settings, _localizer, context.Locks, null, Hotkeys, scale);
        context.ScreenRoot.AddChild(_router);

        // Shell can provide the shared tracker before the chrome attaches.
        if (context.Service<IActiveInput>() is null)
        {
            // _tracker is set only here, so Detach frees a tracker made by this part and leaves a
            // shell-provided one alone.
            _tracker = new ActiveInputTracker { Name = "ActiveInput" };
            context.ScreenRoot.AddChild(_tracker);
            context.Provide<IActiveInput>(_tracker);
        }

        context.ScreenRoot.AddChild(_canvas);
        context.Provide<IWindowController>(Windows);
        context.Provide<IHotkeyDispatcher>(Hotkeys);
        WindowKeys = new WindowHotkeys(Hotkeys, context.Keys);
        context.Provide(WindowKeys);
        context.Provide<IEscapeHierarchy>(Hotkeys.Escape);
        context.Provide<ILocalizer>(_localizer);

        _settings = context.Settings;
        // Loads once for the current setting, then follows locale changes.
        LoadLanguage();
        _settings.Changed += OnSettingsChanged;
    }

    public void Detach()
    {
        if (_settings is not null)
        {
            _settings.Changed -= OnSettingsChanged;
        }
        _settings = null;
        LaunchNodes.Free(_canvas);
        LaunchNodes.Free(_router);
        if (_shellRouter is not null)
        {
            // Clears the shared predicate so the shell's router stops consulting a controller that
            // is being freed.
            _shellRouter.UiOwnsPointer = null;
        }
        _shellRouter = null;
        LaunchNodes.Free(_tracker);
        _tracker = null;
        _localizer.Dispose();
        _canvas = null;
        _router = null;
        Windows = null;
        Hotkeys = null;
        WindowKeys = null;
    }

    // A locale change reloads the catalog.
    private void OnSettingsChanged(SettingsChange change)
    {
        if (change == SettingsChange.Locale)
        {
            LoadLanguage();
        }
    }

    private void LoadLanguage()
    {
        if (_settings is null)
        {
            return;
        }
        var language = _languages.ByIso(_settings.Current.Identity.LocaleCode);
        // Reloads only when the resolved language differs from the loaded one, so setting the same
        // locale again loads nothing.
        if (language.IsoCode != _localizer.Locale)
        {
            _localizer.Load(language);
        }
    }

    // What the hotkey dispatcher asks before it acts, answered from the
    // chrome's state. Cheats are a development build's; the UI holds the
    // focus while the pad drives it.
    private static InputContext InputContextFor(ClientContext context, WindowController windows, UiInputMode mode)
    {
        return new InputContext(
            locked: () => context.Locks.GameInput.IsLocked,
            textFocused: () => TextFieldFocused(windows),
            cheatsAllowed: OS.IsDebugBuild,
            closeForemostWindow: windows.CloseForemost,
            endTextEditing: () => ReleaseFocus(windows),
            uiFocused: () => mode.PadDrivesUi);
    }

    // Whether the focused control is a text field, so typing does not fire
    // hotkeys.
    private static bool TextFieldFocused(WindowController windows)
    {
        // The dispatcher may ask after the controller is freed or before it is in the tree; both
        // count as no text field.
        if (!GodotObject.IsInstanceValid(windows) || !windows.IsInsideTree())
        {
            return false;
        }
        return InputContext.IsTextField(windows.GetViewport().GuiGetFocusOwner());
    }

    // Drops focus from the chrome's viewport.
    private static void ReleaseFocus(WindowController windows)
    {
        // Same guard: a freed or detached controller has no viewport to release focus from.
        if (!GodotObject.IsInstanceValid(windows) || !windows.IsInsideTree())
        {
            return;
        }
        windows.GetViewport().GuiReleaseFocus();
    }
}
