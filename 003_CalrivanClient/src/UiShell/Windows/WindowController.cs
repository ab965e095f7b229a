using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

using Godot;

using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Hud;
using Calrivan.Client.UiShell.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>Window coordinator and open-window overlay.</summary>
public partial class WindowController : Control, IWindowController, IUiCueSeam {

	private readonly List<IWindowFrame> _open = new();
	private readonly Dictionary<object, WindowFrame> _tagged = new();
	private readonly Dictionary<WindowFrame, bool> _reopenAfterClose = new();
	private readonly List<CollisionResolver> _resolvers = new();
	private readonly List<Hotkey> _hotkeys = new();
	private readonly HashSet<WindowFrame> _prepared = new();

	/// <summary>
	/// Runs every close step even when an earlier one throws, and keeps only the first exception.
	/// ThrowFirstFailure rethrows it with its original stack, so one failing callback cannot leave
	/// locks pushed or frames listed.
	/// </summary>
	private sealed class CloseSteps {

		private Exception? _failure;

		public void Run(Action step) {
			try {
				step();
			} catch (Exception ex) {
				_failure ??= ex;
			}
		}

		public void ThrowFirstFailure() {
			if (_failure != null) {
				ExceptionDispatchInfo.Capture(_failure).Throw();
			}
		}

	}

	private sealed record BackdropOverlays(ColorRect Scrim, Control ModalShield, WorldBackdrop World);

	private int _closingAll;

	private int _silentCues;

	private ISettingsStore? _settings;
	private ILocalizer? _localizer;
	private IGameLocks? _locks;
	private IUiScale? _uiScale;
	private UiTheme? _theme;
	private IHotkeyDispatcher? _dispatcher;
	private BackdropOverlays? _backdrop;
	private Label? _notice;
	private double _noticeSecondsLeft;
	private int _nextId;
	private bool _configured;
	private bool _attached;
	private ulong? _playerInputFrame;
	private Window? _inputWindow;

	/// <summary>Closes every open window. Raises closing callbacks.</summary>
	public void CloseAll() {
		CloseSteps closing = new();
		// This is a counter, not a flag, so a nested CloseAll from a closing callback still blocks
		// spawns until the outermost call returns. EnsureCanSpawn and CompleteClose both read it.
		_closingAll++;
		try {
			// The snapshot is needed because each Close removes its frame from _open. Reversing it
			// closes the foremost window first.
			foreach (WindowFrame frame in Frames.Reverse().ToArray()) {
				closing.Run(frame.Close);
			}
		} finally {
			_closingAll--;
		}
		closing.ThrowFirstFailure();
	}

	internal void CloseFrame(WindowFrame frame) {
		if (!frame.IsOpen) {
			return;
		}
		// Cleared first so a re-entrant close of the same frame returns at the guard above.
		frame.IsOpen = false;
		// Read before RetireFrame hides the frame, so the close cue plays only for a window the
		// player could see.
		bool wasVisible = frame.Visible;
		CloseSteps closing = new();
		// Only frames destroyed on close drop their tag. Kept frames stay registered, so a later
		// spawn with the same tag reopens them through FocusOrReopenTagged.
		if (frame.Content.Settings.DestroyWhenClosed && frame.Tag != null) {
			_tagged.Remove(frame.Tag);
		}
		RetireFrame(frame, closing);
		ReleaseOwnership(frame, closing);
		RaiseCloseCallbacks(frame, closing);
		if (frame.Content.Settings.DestroyWhenClosed) {
			frame.QueueFree();
		} else {
			frame.ResetMinimize();
		}
		closing.Run(NotifyForemost);
		UpdateBackdrop();
		if (wasVisible) {
			QueueCue("ui_close");
		}
		closing.ThrowFirstFailure();
	}

	internal void CancelReopen(WindowFrame frame) {
		_reopenAfterClose.Remove(frame);
	}

	internal void CompleteClose(WindowFrame frame) {
		// Remove consumes the armed request, so it fires at most once. Requests are dropped during
		// CloseAll or when the controller is out of the tree.
		if (!_reopenAfterClose.Remove(frame, out bool route) || _closingAll > 0 || !IsInsideTree()) {
			return;
		}
		SpawnContent(frame.Content, frame.Tag, route);
	}

	private void RetireFrame(WindowFrame frame, CloseSteps steps) {
		steps.Run(() => Persist(frame));
		steps.Run(() => Inspector.Remove(frame));
		frame.SetPinnedDirect(false);
		_ = _open.Remove(frame);
		steps.Run(() => frame.SetShown(false));
	}

	private void ReleaseOwnership(WindowFrame frame, CloseSteps steps) {
		if (frame.Content.Settings.Modal) {
			// These pops pair with the pushes in Activate, one of each per modal frame.
			steps.Run(() => _locks!.GameInput.Pop());
			steps.Run(() => _locks!.CameraControl.Pop());
		}
	}

	private void RaiseCloseCallbacks(WindowFrame frame, CloseSteps steps) {
		steps.Run(frame.RaiseClosing);
		steps.Run(frame.Content.OnClosed);
		steps.Run(() => Closed?.Invoke(frame));
	}

	/// <inheritdoc/>
	public event Action<IWindowFrame>? Opened;

	/// <inheritdoc/>
	public event Action<IWindowFrame>? Closed;

	/// <inheritdoc/>
	public event Action<IWindowFrame?>? ForemostChanged;

	/// <summary>Destination for opening cues in player-opened windows.</summary>
	public IUiCueSink? Cues { get; set; }

	/// <summary>Whether player input arrived in this frame or the previous one.</summary>
	public bool OpenedByPlayer => _playerInputFrame is { } frame && Engine.GetProcessFrames() - frame <= 1UL;

	/// <summary>Makes subsequent opens in this frame owned by the player.</summary>
	public void NotePlayerInput() {
		// OpenedByPlayer compares against this frame count. With input at frame 100, opens in
		// frames 100 and 101 count as player-opened; an open in frame 102 does not.
		_playerInputFrame = Engine.GetProcessFrames();
	}

	/// <summary>Shared mouse/controller input state, when one is provided.</summary>
	public IActiveInput? ActiveInput { get; private set; }

	/// <summary>Right-pane inspector behind the singleton dock/pin frame.</summary>
	public InspectorHost Inspector { get; private set; } = null!;

	/// <summary>Windows in open order, foremost last (pinned one included in the order).</summary>
	public IReadOnlyList<IWindowFrame> Open => _open.AsReadOnly();

	/// <summary>Foremost open non-pinned, visible window.</summary>
	public IWindowFrame Foremost
		=> _open.LastOrDefault(IsForemostCandidate)!;

	/// <summary>Whether a modal window is open.</summary>
	public bool ModalOpen => _open.Any(f => f.IsOpen && f.Content.Settings.Modal);

	/// <summary>The full-viewport screen rectangle.</summary>
	public Rect2 Screen => new(Vector2.Zero, Size);

	/// <summary>Placement rules used by every window.</summary>
	public IWindowLayout Layout { get; } = new WindowLayout(null);

	/// <summary>Display pixels per interface unit, ≥ 1 (1 when no UI scale is wired).</summary>
	public float PixelsPerUnit { get; private set; } = 1f;

	/// <summary>Scrim rectangle under open modal windows.</summary>
	internal ColorRect? Scrim => _backdrop?.Scrim;

	/// <summary>Blocks mouse and controller input behind a foremost modal whose content does not blur the
	/// world (<see cref="WindowSettings.BlursWorld"/> = false).</summary>
	internal Control? ModalShield => _backdrop?.ModalShield;

	/// <summary>Blurred-world backdrop under blurring modal windows.</summary>
	internal WorldBackdrop? WorldBackdrop => _backdrop?.World;

	internal IEnumerable<WindowFrame> Frames => _open.Cast<WindowFrame>();

	/// <summary>The content page theme: the <c>day</c> theme resized to the text-size setting, used while a
	/// skin applies. <c>null</c> means content reads <see cref="Control.Theme"/> as before.</summary>
	internal Godot.Theme? PageTheme { get; private set; }

	/// <summary>Localizes a source string.</summary>
	public string Text(string source) => _localizer!.Get(source);

	/// <summary>Wires controller services. Must be called once before content is spawned.</summary>
	public void Configure(ISettingsStore settings, ILocalizer localizer, IGameLocks locks,
			IActiveInput? activeInput = null, IHotkeyDispatcher? dispatcher = null, IUiScale? uiScale = null) {
		if (_configured) {
			throw new InvalidOperationException("window controller already configured");
		}
		_settings = settings;
		_localizer = localizer;
		_locks = locks;
		ActiveInput = activeInput;
		_dispatcher = dispatcher;
		_uiScale = uiScale;
		Inspector = new InspectorHost(this);
		// Set before the calls below because AttachServices and ResolveAll return early while
		// unconfigured.
		_configured = true;
		// The root never obstructs game/launcher input; frames take their own filters.
		MouseFilter = MouseFilterEnum.Ignore;
		SetProcess(true);
		CreateOverlays();
		// Does nothing when not yet in the tree; _EnterTree attaches later. The _attached guard
		// keeps the two paths from subscribing twice.
		AttachServices();
		ResolveAll();
	}

	/// <summary>Instantiates a window from a scene and hosts it.</summary>
	/// <param name="template">Scene whose root implements <see cref="IWindowContent"/>.</param>
	/// <param name="uniqueTag">
	/// When given (or the content declares a non-empty <see cref="WindowSettings.Tag"/>; an explicit
	/// argument wins) and a frame with the same tag is open, that frame is focused and ready instead of
	/// spawning a duplicate. The duplicate instance is freed.
	/// </param>
	/// <exception cref="InvalidOperationException">Called while <see cref="CloseAll" /> is draining.</exception>
	public IWindowFrame Spawn(PackedScene template, object? uniqueTag = null) {
		EnsureCanSpawn();
		Control root = template.Instantiate<Control>();
		IWindowContent? content = ContentOf(root);
		if (content == null) {
			root.Free();
			throw new ArgumentException("window scene must provide " + nameof(IWindowContent), nameof(template));
		}
		try {
			return SpawnContent(content, uniqueTag);
		} catch {
			// A root that gained a parent already belongs to a frame or the tree, so only an
			// unparented, still-valid root is freed here.
			if (root.GetParent() == null && GodotObject.IsInstanceValid(root)) {
				root.Free();
			}
			throw;
		}
	}

	/// <summary>Hosts an already-instantiated (not itself added anywhere) window. Tag rules as
	/// <see cref="Spawn" />.</summary>
	/// <param name="route">False shows docked frames without opening them in the inspector.</param>
	/// <exception cref="ArgumentException">The content's root already has a parent.</exception>
	/// <exception cref="InvalidOperationException">Called while <see cref="CloseAll" /> is draining.</exception>
	public WindowFrame SpawnContent(IWindowContent content, object? uniqueTag = null, bool route = true) {
		EnsureConfigured();
		EnsureCanSpawn();
		if (!content.Settings.IsValid) {
			throw new ArgumentException("kept windows require a non-empty settings Tag", nameof(content));
		}
		// An explicit tag wins over the settings tag. An empty settings tag means the window is
		// untagged and may open more than once.
		object? tag = uniqueTag ?? (content.Settings.Tag.Length > 0 ? content.Settings.Tag : null);
		if (tag != null && _tagged.TryGetValue(tag, out WindowFrame? existing)) {
			if (!_prepared.Contains(existing)) {
				return FocusOrReopenTagged(existing, content, route);
			}
			// Activating a prepared host is one-way: reusing is valid for the same retained content;
			// replacement must first retire the old controller and host.
			if (ReferenceEquals(existing.Content, content)) {
				return OpenPrepared(existing, route);
			}
			// Unprepare removes the tag, so the _tagged.Add below does not hit a duplicate key.
			Unprepare(existing);
		}
		if (content.Root.GetParent() != null) {
			throw new ArgumentException("content is already hosted; use its existing frame or a fresh scene template", nameof(content));
		}
		WindowFrame frame = CreateFrame(content, tag);
		if (tag != null) {
			_tagged.Add(tag, frame);
		}
		Activate(frame);
		// With route false, or for a floating frame, the frame is only shown, not opened in the
		// inspector.
		if (route && frame.Docked) {
			Inspector.OpenFrame(frame, InspectorOrigin.Hud);
		} else {
			frame.SetShown(true);
		}
		ResolveAll();
		return frame;
	}

	/// <summary>Open frame hosting content with the given unique tag, or <c>null</c>.</summary>
	public IWindowFrame? Find(object tag) {
		return _tagged.TryGetValue(tag, out WindowFrame? frame) ? frame : null;
	}

	public override void _Process(double delta) {
		AdvanceNotice(delta);
	}

	public override void _EnterTree() {
		AttachServices();
		_inputWindow = GetWindow();
		_inputWindow.WindowInput += OnWindowInput;
	}

	public override void _ExitTree() {
		// Tree exit is teardown, not player close: cues stay silent, content callbacks still run.
		_silentCues++;
		try {
			// Prepared hosts are closed and outside _open, so CloseAll would not reach them. They
			// are retired first.
			UnprepareAll();
			CloseAll();
		} finally {
			_silentCues--;
			// Runs in finally so events and hotkeys are released even when CloseAll rethrows a
			// callback failure.
			DetachServices();
			if (_inputWindow != null) {
				_inputWindow.WindowInput -= OnWindowInput;
			}
			_inputWindow = null;
		}
	}

	public override void _Notification(int what) {
		if (what == NotificationResized && _configured) {
			// A resized root re-places every window.
			ResolveAll();
		}
		if (what == NotificationTranslationChanged && _configured) {
			RelocalizeFrames();
		}
		if (what == NotificationThemeChanged && _attached) {
			PaintBackdrop();
		}
	}

	internal static IWindowContent? ContentOf(Control root) => root as IWindowContent;

	internal void EnsureCanSpawn() {
		if (_closingAll > 0) {
			throw new InvalidOperationException("cannot spawn windows while CloseAll is draining");
		}
	}

	// Cues are suppressed during teardown.
	internal void QueueCue(string cueId) {
		if (_silentCues > 0) {
			return;
		}
		Cues?.QueueInputCue(cueId);
	}

	private void AttachServices() {
		if (!_configured || _attached) {
			return;
		}
		if (!IsInsideTree()) {
			return;
		}
		_attached = true;
		// With no scale service wired, the window's driving service is used if there is one;
		// otherwise a fallback child is created. It is kept across detach and reattach.
		_uiScale ??= WindowUiScale(_settings!);
		GetViewport().SizeChanged += ViewportSizeChanged;
		_settings!.Changed += SettingsChanged;
		_uiScale.Changed += UiScaleChanged;
		ActiveInput?.Changed += DeviceChanged;
		_theme = new UiTheme(this, _settings);
		_theme.Changed += ApplyTextSize;
		ApplyTextSize();
		RegisterHotkeys();
	}

	private void DetachServices() {
		if (!_attached) {
			return;
		}
		_attached = false;
		GetViewport().SizeChanged -= ViewportSizeChanged;
		_settings!.Changed -= SettingsChanged;
		if (_uiScale != null) {
			_uiScale.Changed -= UiScaleChanged;
		}
		ActiveInput?.Changed -= DeviceChanged;
		_theme?.Dispose();
		_theme = null;
		foreach (Hotkey hotkey in _hotkeys) {
			_dispatcher?.Unregister(hotkey);
		}
		_hotkeys.Clear();
	}

	private void ViewportSizeChanged() {
		ResolveAll();
	}

	private void UiScaleChanged(float scale) {
		ResolveAll();
	}

	private void SettingsChanged(SettingsChange change) {
		if (change == SettingsChange.InterfaceScale) {
			ResolveAll();
		}
		if (change == SettingsChange.TextSize) {
			_theme?.Apply(_settings!.Current.Interface.ColourTheme);
			ApplyTextSize();
		}
	}

	private void DeviceChanged() {
		if (!Inspector.FloatingAllowed) {
			DockFloatingFrames();
		}
		ResolveAll();
		RefreshAllChrome();
	}

	/// <summary>Focuses/reopens an existing tagged frame.</summary>
	/// <param name="existing">Open or closed kept frame registered for the tag.</param>
	/// <param name="content">Requested content instance for route ownership.</param>
	/// <param name="route">False leaves inspector scope authoritative for docked frames.</param>
	/// <returns>Existing frame, focused and prepared as needed.</returns>
	private WindowFrame FocusOrReopenTagged(WindowFrame existing, IWindowContent content, bool route) {
		// The just-requested instance is freed when it is a different, unhosted copy. The same
		// instance or a hosted root is left alone.
		if (!ReferenceEquals(existing.Content, content) && content.Root.GetParent() == null) {
			content.Root.QueueFree();
		}
		bool reopening = !existing.IsOpen;
		if (reopening) {
			if (existing.IsClosing) {
				// The player asked for a window whose close has not finished: arm the request
				// instead of letting the command vanish — completion reopens it.
				// The latest request wins until then.
				_reopenAfterClose[existing] = route;
				return existing;
			}
			ReopenKept(existing);
		}
		if (route && existing.Docked) {
			Inspector.OpenFrame(existing, InspectorOrigin.Hud);
		}
		BringToFront(existing);
		// A reopened frame needs full placement; an already-open one is only raised and
		// highlighted.
		if (reopening) {
			ResolveAll();
		} else {
			existing.Highlight();
		}
		return existing;
	}

	private void ReopenKept(WindowFrame frame) {
		// Reopen may auto-dock when the docking rule changed while closed.
		ApplyDockRule(frame);
		PlaceFrame(frame, _settings!.Window(frame.Content.WindowName));
		frame.ResetForReopen();
		frame.Content.OnAttached(frame);
		Activate(frame);
	}

	private WindowFrame CreateFrame(IWindowContent content, object? tag) {
		WindowFrame frame = new() {
			Name = "Frame",
			LogicalId = "window-" + ++_nextId,
		};
		// Added to the tree before Initialise and placement, which read sizes and theme from the
		// tree.
		AddChild(frame);
		frame.Initialise(this, content, tag);
		WindowRecord? record = _settings!.Window(content.WindowName);
		frame.PrefersDocked = SavedDockChoice(content.Settings, record);
		ApplyDockRule(frame);
		PlaceFrame(frame, record);
		return frame;
	}

	private void PlaceFrame(WindowFrame frame, WindowRecord? record) {
		frame.Size = Layout.InitialSize(frame.ContentMinimum,
			record?.PreferredSize, frame.Content.Settings, Screen.Size);
		frame.Position = Layout.InitialPosition(record?.AnchoredPosition,
			frame.Size, frame.Content.Settings, Screen);
	}

	private void EnsureConfigured() {
		if (!_configured) {
			throw new InvalidOperationException("Configure window services before spawning content");
		}
	}

	/// <summary>Resolve collisions for all open windows.</summary>
	public void ResolveAll() {
		if (!_configured || !IsInsideTree()) {
			return;
		}
		ApplyUiScale();
		Inspector.Layout();
		foreach (WindowFrame frame in Frames.Where(f => !f.Docked)) {
			KeepFloatingFrameReachable(frame);
		}
		UpdateBackdrop();
	}

	internal void ChangePin(WindowFrame frame, bool value) {
		if (!CanChangePin(frame, value)) {
			return;
		}
		// At most one window is pinned at a time; a second pin shows a notice instead.
		if (value && _open.Any(f => f.Pinned)) {
			ShowNotice(Text("A window is already pinned. Unpin it first."));
			return;
		}
		if (frame.Docked) {
			ChangeDockedPin(value);
		} else {
			frame.SetPinnedDirect(value);
		}
		NotifyForemost();
		frame.RefreshChrome();
	}

	internal void Float(WindowFrame frame) {
		if (!Inspector.FloatingAllowed || frame.Content.Settings.Modal) {
			return;
		}
		Inspector.Detach(frame);
		frame.Docked = false;
		frame.PrefersDocked = false;
		frame.SetShown(true);
		frame.Size = Layout.InitialSize(frame.ContentMinimum, null, frame.Content.Settings, Screen.Size);
		frame.Position = Layout.PushIntoScreen(frame.Rect, Screen).Position;
		Persist(frame);
		frame.RefreshChrome();
	}

	internal IReadOnlyList<Rect2> OtherRects(WindowFrame except) {
		return Frames.Where(f => f.Visible && !ReferenceEquals(f, except)).Select(f => f.Rect)
			.ToArray();
	}

	internal void Resize(WindowFrame frame, Vector2 target) {
		WindowResizeAxes axes = frame.Content.Settings.Resizable;
		Vector2 result = Layout.InitialSize(frame.ContentMinimum, target, frame.Content.Settings, Screen.Size);
		// An axis that is not resizable keeps its current extent, while the other takes the
		// layout-clamped target.
		float x = (axes & WindowResizeAxes.Horizontal) != 0 ? result.X : frame.Size.X;
		float y = (axes & WindowResizeAxes.Vertical) != 0 ? result.Y : frame.Size.Y;
		frame.Size = new Vector2(x, y);
		ResolveAll();
	}

	private void DockFloatingFrames() {
		foreach (WindowFrame frame in Frames.Where(IsDockableFloat).ToArray()) {
			RehomeIntoDock(frame);
		}
	}

	private static bool IsDockableFloat(WindowFrame frame)
		=> !frame.Docked && CanDock(frame.Content.Settings);

	private void RehomeIntoDock(WindowFrame frame) {
		// The floating placement is saved before the frame moves into the dock.
		Persist(frame);
		frame.Docked = true;
		if (frame.Pinned) {
			Inspector.RehomePin(frame);
		} else {
			Inspector.RehomeFloat(frame);
		}
	}

	private void ApplyDockRule(WindowFrame frame) {
		// Content chooses dockability; player preference applies only while floating is allowed.
		frame.Docked = StartsDocked(frame.Content.Settings, frame.PrefersDocked);
		frame.RefreshMinimumSize();
	}

	private static bool SavedDockChoice(WindowSettings settings, WindowRecord? record) {
		// Without a saved record, a dockable window starts docked.
		return CanDock(settings) && (record?.Docked ?? true);
	}

	private bool StartsDocked(WindowSettings settings, bool prefersDocked) {
		// A device that disallows floating overrides a remembered preference.
		if (!CanDock(settings)) {
			return false;
		}
		// Non-dockable content never docks; when floating is disallowed, every dockable frame
		// docks regardless of preference.
		return !Inspector.FloatingAllowed || prefersDocked;
	}

	private static bool CanDock(WindowSettings settings) {
		return settings.Dockable && !settings.Modal;
	}

	private static bool CanChangePin(WindowFrame frame, bool value) {
		return frame.IsOpen && value != frame.Pinned && frame.Content.Settings.Pinnable
			&& !frame.Content.Settings.Modal;
	}

	private void ChangeDockedPin(bool value) {
		if (value) {
			Inspector.Pin();
		} else {
			Inspector.Unpin();
		}
	}

	private void ApplyUiScale() {
		PixelsPerUnit = _uiScale?.Current ?? 1f;
		// Screen and the overlays follow this size, so it is updated before the layout and
		// backdrop passes.
		Size = GetViewportRect().Size;
	}

	private void KeepFloatingFrameReachable(WindowFrame frame) {
		int titleHeight = new UiTokens(this).WindowTitleHeight;
		foreach (CollisionResolver resolver in _resolvers) {
			// Each resolver's offset is applied in turn. LimitToScreen then clamps the result
			// using the title height.
			frame.Position += Layout.Resolve(frame.Rect, titleHeight, resolver,
					1f, pushOut: false, Screen);
		}
		frame.Position = Layout.LimitToScreen(frame.Rect, titleHeight, Screen).Position;
		frame.RefreshChrome();
	}

	/// <summary>Raise <paramref name="frame"/> to the foremost position and notify.</summary>
	public void BringToFront(IWindowFrame frame) {
		if (!frame.IsOpen || !_open.Contains(frame)) {
			return;
		}
		// While any modal is open, only modal frames can be raised.
		if (ModalOpen && !frame.Content.Settings.Modal) {
			return;
		}
		_ = _open.Remove(frame);
		_open.Add(frame);
		// The last child draws on top, so child order mirrors _open.
		MoveChild((WindowFrame)frame, GetChildCount() - 1);
		NotifyForemost();
		UpdateBackdrop();
	}

	/// <summary>
	/// Closes the foremost window if it is player-closable (its Escape close path), preserving
	/// keyboard focus the way an in-window close button does.
	/// </summary>
	public bool CloseForemost() {
		if (Foremost is not WindowFrame frame || !frame.Content.Settings.Closable) {
			return false;
		}
		// Focus is sampled before closing because the close removes the focused control from view.
		bool focusWasInside = IsInsideTree()
			&& GetViewport().GuiGetFocusOwner() is Control focus
			&& frame.IsAncestorOf(focus);
		if (frame.Docked) {
			Inspector.Close();
		} else {
			frame.Close();
		}
		if (focusWasInside && Foremost is WindowFrame remaining
				&& FirstFocusable(remaining) is Control control) {
			control.GrabFocus();
		}
		return true;
	}

	internal void PresentationChanged() {
		NotifyForemost();
		UpdateBackdrop();
	}

	private static bool IsForemostCandidate(IWindowFrame frame) {
		// Pinned and hidden frames are never foremost. Foremost returns null despite its type when
		// nothing qualifies.
		return frame.IsOpen && !frame.Pinned
			&& ((WindowFrame)frame).Visible;
	}

	/// <summary>Marks a frame open, takes the modal locks, and announces it.</summary>
	/// <param name="frame">Closed frame to open.</param>
	private void Activate(WindowFrame frame) {
		frame.IsOpen = true;
		InsertIntoOpenOrder(frame);
		if (frame.Content.Settings.Modal) {
			// Locks are pushed after the frame enters the open order and popped in
			// ReleaseOwnership on close.
			_locks!.GameInput.Push();
			_locks.CameraControl.Push();
		}
		frame.SetShown(true);
		QueueCue(OpenedByPlayer ? "ui_open" : "ui_open.game");
		Opened?.Invoke(frame);
		NotifyForemost();
		UpdateBackdrop();
	}

	private void InsertIntoOpenOrder(WindowFrame frame) {
		// Non-modal windows stay behind modal dialogs.
		int firstModal = _open.FindIndex(f => f.Content.Settings.Modal);
		if (firstModal >= 0 && !frame.Content.Settings.Modal) {
			_open.Insert(firstModal, frame);
			return;
		}
		_open.Add(frame);
	}

	private void NotifyForemost() {
		ForemostChanged?.Invoke(Foremost);
	}

	// Any player press marks the following opens as player-owned.
	private void OnWindowInput(InputEvent @event) {
		if (IsPlayerPress(@event)) {
			NotePlayerInput();
		}
	}

	private static bool IsPlayerPress(InputEvent @event) {
		// Key presses count once, excluding echo. Any left, right or middle mouse button event
		// counts, press or release, as does any touch event.
		return @event is InputEventKey { Pressed: true, Echo: false }
			or InputEventMouseButton { ButtonIndex: MouseButton.Left or MouseButton.Right or MouseButton.Middle }
			or InputEventJoypadButton { Pressed: true }
			or InputEventScreenTouch;
	}

	private void RegisterHotkeys() {
		Hotkey[] shell = {
			new("interfacePreviousWindow", () => PadCycle(-1)),
			new("interfaceNextWindow", () => PadCycle(1)),
			new("interfaceInspectorBack", InspectorBackOrClose),
		};
		foreach (Hotkey hotkey in shell) {
			_hotkeys.Add(hotkey);
			_dispatcher?.Register(hotkey);
		}
	}

	private void InspectorBackOrClose() {
		if (!Inspector.Back()) {
			Inspector.Close();
		}
	}

	private void PadCycle(int direction) {
		// UI-gated: a gameplay press is left to the gameplay context.
		if (_dispatcher?.Context.UiFocused != true) {
			return;
		}
		_ = CycleWindows(direction);
	}

	/// <summary>
	/// Cycles among the non-pinned visible open frames (the pinned one is skipped) by raising the
	/// previous (<c>direction</c> &lt; 0) or next window and focusing its first focusable control.
	/// The hotkeys <c>interfacePreviousWindow</c>/<c>interfaceNextWindow</c> reach it through
	/// <see cref="PadCycle"/>. Returns whether there were two frames to cycle between.
	/// </summary>
	public bool CycleWindows(int direction) {
		List<IWindowFrame> candidates = _open.Where(IsForemostCandidate).ToList();
		if (candidates.Count < 2) {
			return false;
		}
		// _open is in open/z order (foremost last): previous is the second foremost, next is the first.
		IWindowFrame target = direction > 0 ? candidates[0] : candidates[^2];
		BringToFront(target);
		if (FirstFocusable((WindowFrame)target) is Control focus) {
			focus.GrabFocus();
		}
		return true;
	}

	// Title-bar icon buttons are skipped.
	private static Control? FirstFocusable(Node node) {
		// Depth-first in child order; the first visible control with full focus mode wins.
		foreach (Node child in node.GetChildren()) {
			if (child is Control c && c.FocusMode == FocusModeEnum.All && c.IsVisibleInTree() && child is not WindowIconButton) {
				return c;
			}
			if (FirstFocusable(child) is Control nested) {
				return nested;
			}
		}
		return null;
	}

	internal void Persist(WindowFrame frame) {
		_settings!.SetWindow(frame.Content.WindowName, RecordFor(frame));
		_settings.Save();
	}

	internal bool HasSavedPosition(WindowFrame frame)
		=> _settings!.Window(frame.Content.WindowName)?.AnchoredPosition is { } position && position != Vector2.Zero;

	private WindowRecord RecordFor(WindowFrame frame) {
		WindowRecord? existing = _settings!.Window(frame.Content.WindowName);
		// A docked frame keeps its stored floating rectangle and only updates the docking
		// preference.
		if (frame.Docked && existing != null) {
			return existing with { Docked = frame.PrefersDocked };
		}
		Rect2 resting = frame.RestingRect;
		return new WindowRecord(resting.Position, resting.Size) {
			Docked = frame.PrefersDocked,
		};
	}

	/// <summary>
	/// Creates a long-lived keyed window whose caller owns registration and removal. The window stays
	/// closed and out of Open/Inspector/Opened membership until an explicit open command.
	/// </summary>
	public WindowFrame Prepare(IWindowContent content) {
		EnsureConfigured();
		EnsureCanSpawn();
		if (!content.Settings.IsValid || content.Settings.Tag.Length == 0) {
			throw new ArgumentException("prepared windows require a non-empty settings Tag", nameof(content));
		}
		object tag = content.Settings.Tag;
		// Prepared tags must be unique; unlike SpawnContent, an existing tag is an error, not a
		// reuse.
		if (_tagged.ContainsKey(tag)) {
			throw new InvalidOperationException($"window tag '{tag}' is already in use");
		}
		if (content.Root.GetParent() != null) {
			throw new ArgumentException("content is already hosted", nameof(content));
		}
		WindowFrame frame = CreateFrame(content, tag);
		_tagged.Add(tag, frame);
		_prepared.Add(frame);
		return frame;
	}

	/// <summary>True for frames returned by <see cref="Prepare"/> and still owned by that lifecycle.</summary>
	public bool IsPrepared(IWindowFrame frame) => frame is WindowFrame host && _prepared.Contains(host);

	/// <summary>Retires one prepared host and removes its tag lookup/content callbacks; unknown frames no-op.</summary>
	public void Unprepare(IWindowFrame frame) {
		if (frame is not WindowFrame host || !_prepared.Remove(host)) {
			return;
		}
		if (host.Tag != null) {
			_tagged.Remove(host.Tag);
		}
		try {
			host.Content.OnClosed();
		} finally {
			host.QueueFree();
		}
	}

	/// <summary>Releases one keyed lifecycle on the player close path without stranding the tag.</summary>
	public void Discard(IWindowFrame frame) {
		if (frame is not WindowFrame host || !GodotObject.IsInstanceValid(host)) {
			return;
		}
		if (_prepared.Contains(host)) {
			Unprepare(host);
			return;
		}
		host.Close();
		// Still open or still animating closed means the close has not finished; destroy-on-close
		// frames already dropped their tag and queued their free in CloseFrame.
		if (host.IsOpen || host.IsClosing || host.Content.Settings.DestroyWhenClosed) {
			return;
		}
		if (host.Tag != null) {
			_tagged.Remove(host.Tag);
		}
		host.QueueFree();
	}

	private void UnprepareAll() {
		foreach (WindowFrame frame in _prepared.ToArray()) {
			Unprepare(frame);
		}
	}

	/// <summary>Adds a prepared closed host to control membership, placement, activation, and docking.</summary>
	private WindowFrame OpenPrepared(WindowFrame frame, bool route) {
		// Removed first so IsPrepared is false and later spawns treat the frame as an ordinary
		// kept frame.
		_ = _prepared.Remove(frame);
		ApplyDockRule(frame);
		Activate(frame);
		if (route && frame.Docked) {
			Inspector.OpenFrame(frame, InspectorOrigin.Hud);
		} else {
			frame.SetShown(true);
		}
		ResolveAll();
		return frame;
	}

	private void AdvanceNotice(double delta) {
		if (_notice is not { Visible: true }) {
			return;
		}
		_noticeSecondsLeft -= delta;
		if (_noticeSecondsLeft <= 0d) {
			_notice.Visible = false;
		}
	}

	private void CreateOverlays() {
		ColorRect scrim = new ColorRect {
			Name = "Scrim",
			MouseFilter = MouseFilterEnum.Stop,
			Visible = false,
		};
		Control modalShield = new Control {
			Name = "ModalShield",
			MouseFilter = MouseFilterEnum.Stop,
			Visible = false,
		};
		_backdrop = new BackdropOverlays(scrim, modalShield, new WorldBackdrop());
		// The world backdrop is added first so it sits below the scrim and every window.
		AddChild(_backdrop.World);
		AddChild(_backdrop.Scrim);
		AddChild(_backdrop.ModalShield);
		_notice = new Label {
			ThemeTypeVariation = "Caption",
			MouseFilter = MouseFilterEnum.Ignore,
			Visible = false,
		};
		AddChild(_notice);
	}

	private IUiScale WindowUiScale(ISettingsStore settings) {
		UiScaleService? driving = UiScaleService.Driving(GetWindow());
		if (driving != null) {
			return driving;
		}
		UiScaleService fallback = new(settings, null, null);
		AddChild(fallback);
		return fallback;
	}

	private void ApplyTextSize() {
		// Text scaling applies only once a theme has been assigned to the root.
		if (Theme == null) {
			return;
		}
		string skin = _theme?.Current ?? "day";
		float textSize = _settings!.Current.Interface.TextSize;
		Theme = ScaledTheme(skin, textSize);
		// The page theme exists only while a skin applies; otherwise content keeps reading the
		// root theme.
		PageTheme = UiSkin.AppliesTo(skin) ? ScaledTheme("day", textSize) : null;
		if (PageTheme != null) {
			UiSkin.Dress(Theme);
			UiSkin.Dress(PageTheme);
		}
		RefreshAllChrome();
	}

	/// <summary>Theme resource behind the <c>themes/{name}.tres</c> path, copied with every font size
	/// rescaled for the text-size setting. Colour/constant entries are unaffected.</summary>
	private Godot.Theme ScaledTheme(string name, float textSize) {
		// Used only when no scale service exists; the values must match the UiScaleTunables
		// constructor's parameter order.
		UiScaleTunables tunables = _uiScale?.Tunables ?? new UiScaleTunables(
				1280f, 800f,
				1080f, 96f,
				96f, 1.5f,
				4f, 0.5f,
				2.5f, 10f,
				0.25f, 0.75f,
				2f);
		Godot.Theme palette = ResourceLoader.Load<Godot.Theme>("res://themes/" + name + ".tres",
				cacheMode: ResourceLoader.CacheMode.Reuse);
		// The loaded palette is shared; only a copy is rescaled.
		Godot.Theme t = (Godot.Theme)palette.Duplicate(false);
		t.DefaultFontSize = TextScale.FontSize(tunables, palette.DefaultFontSize, textSize);
		foreach (string type in t.GetTypeList()) {
			foreach (string size in t.GetFontSizeList(type)) {
				t.SetFontSize(size, type, TextScale.FontSize(tunables, t.GetFontSize(size, type), textSize));
			}
		}
		return t;
	}

	private void ShowNotice(string text) {
		if (_notice == null) {
			return;
		}
		_notice.Text = text;
		_notice.Visible = true;
		// The display time follows the reading time of the text; re-shows re-arm from the new text.
		_noticeSecondsLeft = NoticeTiming.ReadingSeconds(text);
		int inset = new UiTokens(this).Space(4);
		_notice.Position = new Vector2(inset, inset);
		// Moved to the last child so the notice draws above every window and overlay.
		MoveChild(_notice, GetChildCount() - 1);
	}

	private void UpdateBackdrop() {
		if (_backdrop == null) {
			return;
		}
		PaintBackdrop();
		_backdrop.Scrim.Size = Screen.Size;
		_backdrop.ModalShield.Size = Screen.Size;
		WindowFrame? dimOwner = TopmostOpenBlurredModal();
		WindowFrame? shieldOwner = ShieldOwner(TopmostOpenModal());
		// Blurring modals dim and blur the world; other modals only get the input shield.
		_backdrop.Scrim.Visible = dimOwner != null;
		_backdrop.World.Visible = dimOwner != null;
		_backdrop.ModalShield.Visible = shieldOwner != null;
		if (dimOwner != null) {
			PlaceUnder(_backdrop.Scrim, dimOwner);
		}
		if (shieldOwner != null) {
			PlaceUnder(_backdrop.ModalShield, shieldOwner);
		}
	}

	private WindowFrame? TopmostOpenModal() {
		return Frames.LastOrDefault(IsOpenModal);
	}

	private WindowFrame? TopmostOpenBlurredModal() {
		return Frames.LastOrDefault(IsOpenBlurredModal);
	}

	// A blurring modal's scrim already stops input behind it; only a non-blurring modal needs the shield.
	private static WindowFrame? ShieldOwner(WindowFrame? topModal) {
		if (topModal == null) {
			return null;
		}
		return topModal.Content.Settings.BlursWorld ? null : topModal;
	}

	private static bool IsOpenModal(WindowFrame frame) {
		return frame.IsOpen && frame.Content.Settings.Modal;
	}

	private static bool IsOpenBlurredModal(WindowFrame frame) {
		return IsOpenModal(frame) && frame.Content.Settings.BlursWorld;
	}

	private void PlaceUnder(Control overlay, WindowFrame owner) {
		// The overlay goes on top, then the owner and every frame after it in _open are raised
		// above it. Example: with _open = [A, M, B], the order ends as A, overlay, M, B.
		MoveChild(overlay, GetChildCount() - 1);
		foreach (WindowFrame open in Frames.SkipWhile(open => open != owner).ToArray()) {
			// Docked frames are parented elsewhere and are not reordered here.
			if (open.GetParent() == this) {
				MoveChild(open, GetChildCount() - 1);
			}
		}
	}

	private void PaintBackdrop() {
		if (_backdrop == null) {
			return;
		}
		UiTokens tokens = new(this);
		_backdrop.Scrim.Color = tokens.Colour("scrim");
		// Sigma is authored in display pixels.
		_backdrop.World.SetSigma(tokens.ScrimBlur * PixelsPerUnit);
	}

	private void RefreshAllChrome() {
		foreach (WindowFrame frame in Frames) {
			frame.RefreshChrome();
		}
	}

	private void RelocalizeFrames() {
		foreach (WindowFrame frame in Frames) {
			frame.RefreshChrome();
		}
	}
}
