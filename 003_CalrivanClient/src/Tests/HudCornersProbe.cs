/*
 * Test probe that, once attached to a ClientShell, rewrites the interface scale and minimap corner
 * through a single settings Update, and puts back the settings snapshot taken at attach when the
 * node leaves the tree.
 */
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Tests;

/// <summary>Interface scale and minimap corner plumbing without inventory, loot, or shop ownership.</summary>
public partial class HudCornersProbe : Node
{
	private ISettingsStore? _settings;
	private UserSettings? _before;

	public bool Attach(Node shell)
	{
		if (shell is not ClientShell host)
		{
			return false;
		}
		_settings = host.Context.Settings;
		_before = _settings.Current;
		return true;
	}

	public void Layout(float scale, bool minimapBottom)
	{
		_settings?.Update(settings => settings.With(GameSettings.Minimap(settings) with
		{
			Corner = minimapBottom
				? MinimapCorner.BottomRight
				: MinimapCorner.TopRight,
		}) with
		{ Interface = settings.Interface with { InterfaceScale = scale } });
	}

	public override void _ExitTree()
	{
		// Restores only after a successful Attach; before that both fields are null and nothing is
		// written.
		if (_settings != null && _before is { } before)
		{
			_settings.Update(_ => before);
		}
	}
}
