using System;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;
using DisplayDensity = Calrivan.Client.UiShell.Model.DisplayDensity;
using UiScale = Calrivan.Client.UiShell.Model.UiScale;

namespace Calrivan.Client.UiShell.Hud
{
    /// <summary>One per scene tree, drives the root Window's content scale (spec §6.1)</summary>
    public partial class UiScaleService : Node, IUiScale
    {
        /// <summary>Every service, so a newcomer can check whether one already drives the window</summary>
        private const string ServicesGroup = "ui_scale_services";

        private readonly ISettingsStore _settings;

        private Window _window;

        /// <summary>The scale last raised to listeners, and the window's extent when it was (spec §6.4)</summary>
        private float _raisedScale;

        /// <summary>
        /// Both start at zero, so the first Refresh that measures a nonzero scale always raises
        /// Changed.
        /// </summary>
        private Vector2 _raisedExtent;

        /// <summary>True while this service drives the window's content scale, false for a ride along</summary>
        private bool _drives;

        /// <summary>The screen the window was on last frame, to notice it being moved (spec §6.3)</summary>
        private int _screen = -1;

        /// <summary>The window content scale before this service first touched it, to restore on release</summary>
        private float _factorBefore = 1f;

        public UiScaleService(
            ISettingsStore settings,
            Func<int, DisplayDensity> density = null,
            UiScaleTunables tunables = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            Density = density ?? ReadDisplay;
            Tunables = tunables ?? new UiScaleTunables(1280f, 800f, 1080f, 96f, 96f, 1.5f, 4f, 0.5f, 2.5f, 10f, 0.25f, 0.75f, 2f);
            // nameof on the alias yields "UiScale", so the node is named after the model type
            // rather than this class.
            Name = nameof(UiScale);

            // Keeps following the window while the tree is paused (spec §6.3)
            ProcessMode = ProcessModeEnum.Always;
        }

        /// <summary>The numbers the math reads, fixed at construction (spec §8)</summary>
        public UiScaleTunables Tunables { get; }

        /// <summary>Density of the screen the window sits on, injected so the second monitor can be simulated (spec §8)</summary>
        public Func<int, DisplayDensity> Density { get; set; }

        /// <summary>Whether the owner lifts the factor by the 10-foot floor, making the surface big-picture</summary>
        public bool BigPicture { get; set; }

        /// <summary>
        /// Measured afresh on each read, so it can differ from the last value raised through
        /// Changed; it is 1 when there is no scene tree.
        /// </summary>
        public float Current => Measure();

        /// <summary>The one multiplier every control reads, hud, menus, and dialogs alike (spec §6)</summary>
        public event Action<float> Changed;

        /// <summary>The scale for explicit, testable inputs, no window or tree needed (spec §8)</summary>
        public float Compute(Vector2 screenSize, float dpi, float userScale, bool bigPicture)
        {
            return UiScale.Compute(Tunables, screenSize, dpi, userScale, bigPicture);
        }

        /// <summary>The density Godot reports for a screen, and whether the platform reports effective dpi (spec §6.2)</summary>
        public static DisplayDensity ReadDisplay(int screen)
        {
            return new DisplayDensity(
                DisplayServer.ScreenGetScale(screen),
                DisplayServer.ScreenGetDpi(screen),
                UiScale.ReportsEffectiveDpi(OS.GetName()));
        }

        /// <summary>The service driving this window's content scale, or null when none has been added</summary>
        public static UiScaleService Driving(Window window)
        {
            foreach (Node node in window.GetTree().GetNodesInGroup(ServicesGroup))
            {
                if (node is UiScaleService service && service._drives && ReferenceEquals(service._window, window))
                {
                    return service;
                }
            }

            return null;
        }

        /// <summary>How much the content has been stretched before the item rect size unit sees it (spec §6.3.1)</summary>
        public static float StretchFactor(Window window)
        {
            return UiScale.StretchFactor(
                window.Size, window.ContentScaleSize, window.ContentScaleMode != Godot.Window.ContentScaleModeEnum.Disabled);
        }

        /// <summary>A density source holding one scale, for tests</summary>
        public static Func<int, DisplayDensity> FixedScreenScale(float screenScale)
        {
            return _ => new DisplayDensity(screenScale, 0f, false);
        }

        /// <summary>
        /// Every service measures and raises Changed, but only the driving one writes the window's
        /// content scale.
        /// </summary>
        public void Refresh()
        {
            Window window = Window();
            if (window == null)
            {
                return;
            }

            // Recording the screen first stops _Process from refreshing again until the window
            // moves to another screen.
            _screen = window.CurrentScreen;
            float scale = Measure();

            ApplyContentScale(window, scale);

            Vector2 extent = Extent(window);

            // Listeners hear only of a change of the scale or of the extent (spec §6.4)
            if (scale == _raisedScale && extent == _raisedExtent)
            {
                return;
            }

            _raisedScale = scale;
            _raisedExtent = extent;

            Changed?.Invoke(scale);
        }

        public override void _EnterTree()
        {
            _window = GetWindow();
            // Taking the window before the first Refresh lets that Refresh apply the content scale
            // when this service drives.
            TakeWindow(_window);

            _window.SizeChanged += Refresh;
            _window.DpiChanged += Refresh;

            _settings.Changed += SettingsChanged;

            Refresh();
        }

        public override void _ExitTree()
        {
            // _window is never cleared, so Window() keeps returning it after the node leaves the
            // tree.
            if (_window != null)
            {
                _window.SizeChanged -= Refresh;
                _window.DpiChanged -= Refresh;
                ReleaseWindow(_window);
            }

            _settings.Changed -= SettingsChanged;
        }

        /// <summary>Joins the window and, with no other service driving it, takes the drive over (spec §6.3)</summary>
        private void TakeWindow(Window window)
        {
            // Joining first is harmless to the check below, because this service's _drives is
            // still false and Driving cannot return it.
            AddToGroup(ServicesGroup);

            // A service already driving the window keeps it
            if (Driving(window) != null)
            {
                return;
            }

            _drives = true;
            // On a handoff this reads the factor the previous driver has just restored, so the
            // pre-service value carries down the chain.
            _factorBefore = window.ContentScaleFactor;
        }

        /// <summary>Stops driving on the way out, hands the drive to a standing service, restores the factor (spec §6.3)</summary>
        private void ReleaseWindow(Window window)
        {
            // Leaving the group first keeps StandingBy from returning this service once _drives
            // turns false below.
            RemoveFromGroup(ServicesGroup);

            if (!_drives)
            {
                return;
            }

            _drives = false;
            // Restoring before the handoff lets the standby record the untouched factor as its own
            // _factorBefore.
            window.ContentScaleFactor = _factorBefore;

            // A ride along on the same window takes the drive over
            UiScaleService standby = StandingBy(window);
            if (standby == null)
            {
                return;
            }

            standby.TakeWindow(window);
            // Without this the restored factor would stay in place until the next size, dpi,
            // screen or settings change.
            standby.Refresh();
        }

        private static UiScaleService StandingBy(Window window)
        {
            foreach (Node node in window.GetTree().GetNodesInGroup(ServicesGroup))
            {
                if (node is UiScaleService service && !service._drives && ReferenceEquals(service._window, window))
                {
                    return service;
                }
            }

            return null;
        }

        private void ApplyContentScale(Window window, float scale)
        {
            if (!_drives)
            {
                return;
            }

            // The content scale is combined with the window's stretch factor, so stretched content
            // is not scaled twice.
            float factor = UiScale.ContentScaleFactor(scale, StretchFactor(window));
            if (window.ContentScaleFactor != factor)
            {
                window.ContentScaleFactor = factor;
            }
        }

        public override void _Process(double delta)
        {
            // A move between screens raises no window event, so it has to be polled (spec §6.3)
            if (ScreenMoved())
            {
                Refresh();
            }
        }

        private bool ScreenMoved()
        {
            Window window = Window();
            if (window == null)
            {
                return false;
            }

            // Stays false while no window is found, so polling never refreshes without a window.
            return window.CurrentScreen != _screen;
        }

        private void SettingsChanged(SettingsChange change)
        {
            // Other settings changes leave the scale untouched.
            if (change == SettingsChange.InterfaceScale)
            {
                Refresh();
            }
        }

        private float Measure()
        {
            Window window = Window();
            if (window == null)
            {
                return 1f;
            }

            float dpi = UiScale.EffectiveDpi(Tunables, Density(window.CurrentScreen));
            return Compute(Extent(window), dpi, _settings.Current.Interface.InterfaceScale, BigPicture);
        }

        private Window Window()
        {
            if (_window != null)
            {
                return _window;
            }

            // Before _EnterTree sets _window, the scene tree root stands in for it.
            return Engine.GetMainLoop() is SceneTree tree ? tree.Root : null;
        }

        private static Vector2 Extent(Window window)
        {
            return window.Size;
        }
    }
}
