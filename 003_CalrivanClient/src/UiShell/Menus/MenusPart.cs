using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Localization.Core;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Hud;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
///     The modal layer, its dialogs, the pause menu over them all, and
///     the ESC key's destination once world-side panels have had their say.
/// </summary>
public sealed class MenusPart : ILaunchPart
{
	/// <summary>
	/// This part owns the localizer, and Detach disposes it.
	/// </summary>
	private readonly Localizer _localizer = new();

	private ClientContext? _context;

	private IEscapeHierarchy? _escape;

	private Hotkey? _menuKey;

	/// <summary>
	/// This holds whatever ESC did before this part took over, so Detach can put it back.
	/// </summary>
	private Action? _previousFallback;
	public string Id => "ui-shell.menus";

	public int Order => 920;

	/// <summary>
	///     The modal layer the dialogs and the pause menu live on.
	/// </summary>
	public MenuLayer? Layer { get; private set; }

	/// <summary>
	///     The plugin-facing dialog API. Also published as <see cref="IDialogs" />
	///     for the rest of the shell.
	/// </summary>
	public MenuDialogs? Dialogs { get; private set; }

	/// <summary>
	///     The pause menu on the modal layer.
	/// </summary>
	public PauseMenu? Menu { get; private set; }

	public void Attach(ClientContext context)
	{
		// Outside a played session nothing is built, all fields stay null, and Detach has nothing
		// to undo apart from the localizer.
		if (!context.Played)
		{
			return;
		}

		var escape = context.Service<IEscapeHierarchy>();
		// Without an escape hierarchy there is no place for the fallback, so no menus are built at
		// all.
		if (escape is null)
		{
			return;
		}

		_context = context;
		_escape = escape;
		var strings = new MenuStrings(_localizer);

		Layer = new MenuLayer { Escape = escape };
		Layer.UseTheme(context.Settings);
		Dialogs = new MenuDialogs(Layer, strings);

		Menu = new PauseMenu(Layer, Dialogs, strings, Services(context));
		context.ScreenRoot.AddChild(Layer);

		// The pause menu becomes ESC's last resort, and the previous fallback is kept for
		// restoring.
		_previousFallback = escape.Fallback;
		escape.Fallback = Menu.Open;

		context.Provide<IPauseMenu>(Menu);
		context.Provide(Menu);
		context.Provide(Layer);
		context.Provide(strings);
		context.Provide<IDialogs>(Dialogs);

		var dispatcher = context.Service<IHotkeyDispatcher>();
		if (dispatcher is not null)
		{
			_menuKey = new Hotkey("generalMenu", Menu.Open);
			dispatcher.Register(_menuKey);
		}
	}

	public void Detach()
	{
		// The old fallback is restored only while ours is still installed, so a fallback set later
		// by another part stays in place. Delegate equality compares target and method, so a new
		// Menu.Open delegate matches the one that was assigned.
		if (_escape is not null && Menu is not null && _escape.Fallback == (Action)Menu.Open)
		{
			_escape.Fallback = _previousFallback;
		}

		if (_menuKey is not null)
		{
			// The dispatcher is looked up again here, and if it is gone the key is simply dropped.
			_context?.Service<IHotkeyDispatcher>()?.Unregister(_menuKey);
		}

		_menuKey = null;
		// The menu is disposed before its layer is freed.
		Menu?.Dispose();
		LaunchNodes.Free(Layer);
		_localizer.Dispose();

		Layer = null;
		Dialogs = null;
		Menu = null;
		_context = null;
	}

	private PauseMenuServices Services(ClientContext context)
	{
		// When no scale service exists, these fixed tunables are used instead.
		var tunables = context.Service<UiScaleService>()?.Tunables
			?? new UiScaleTunables(1280f, 800f, 1080f, 96f, 96f, 1.5f, 4f, 0.5f, 2.5f, 10f, 0.25f, 0.75f, 2f);
		var registry = new LanguageRegistry();
		// The window controller is looked up once, when the services are built. If it is missing,
		// ResolveWindow does nothing.
		var windows = context.Service<IWindowController>();
		return new PauseMenuServices(
			context.Locks,
			context.Settings,
			tunables,
			SetGameCanvases,
			Quit,
			new LanguageSwitcher(context.Settings, _localizer, registry),
			registry.Entries,
			ResolveWindow,
			context.Keys,
			SetHud);

		void ResolveWindow()
		{
			if (windows is not null)
			{
				windows.ResolveAll();
			}
		}
	}

	/// <summary>
	///     Shows or hides every HUD part at once.
	/// </summary>
	private void SetHud(bool visible)
	{
		// These callbacks can still fire after Detach has cleared the context, and in that case
		// they do nothing.
		if (_context is null)
		{
			return;
		}

		if (visible)
		{
			HudHider.Show(this);
		}
		else
		{
			HudHider.Hide(this, _context.ScreenRoot);
		}
	}

	/// <summary>
	///     Shows or hides the window controller and the two shell overlay layers.
	/// </summary>
	private void SetGameCanvases(bool visible)
	{
		if (_context is null)
		{
			return;
		}

		SetVisible(_context.Service<IWindowController>() as CanvasItem, visible);
		var overlays = _context.Service<IOverlayLayers>();
		if (overlays is not null)
		{
			SetVisible(overlays.ScreenOverlay, visible);
			SetVisible(overlays.WorldOverlay, visible);
		}
	}

	/// <summary>
	///     The canvases the pause menu hides may already be freed, so freed or
	///     missing ones are skipped.
	/// </summary>
	private static void SetVisible(CanvasItem? item, bool visible)
	{
		if (item is not null && GodotObject.IsInstanceValid(item))
		{
			item.Visible = visible;
		}
	}

	private void Quit()
	{
		if (Layer is null || !Layer.IsInsideTree())
		{
			return;
		}

		// The tree is captured now because Layer may already be null or freed when the deferred
		// call runs.
		var tree = Layer.GetTree();

		// Deferred, because this runs inside the button's own release callback.
		Callable.From(() => tree.Quit()).CallDeferred();
	}
}
