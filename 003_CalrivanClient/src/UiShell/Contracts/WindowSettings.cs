using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// The declarative window: what a window IS, not how it's dragged or composed together.
/// </summary>
/// <param name="Tag">
/// The window's unique identity. Leaving this empty means you want a throwaway window.
/// </param>
/// <param name="Resizable">
/// Which axes the user can drag to resize.
/// </param>
/// <param name="Pinnable">
/// Whether the user can pin this window.
/// </param>
/// <param name="Closable">
/// Whether the user is allowed to close this window at all.
/// </param>
/// <param name="DestroyWhenClosed">
/// true means the window frees itself on close. Windows *without* a Tag are always destroyed when
/// closed regardless of this value.
/// </param>
/// <param name="Modal">
/// Whether this window should appear on top of all other windows, stealing their click
/// attention.
/// </param>
/// <param name="Minimizable">
/// Whether this window can be minimized.
/// </param>
/// <param name="ContentSized">
/// Whether the window is sized to its content.
/// </param>
/// <param name="MaxWidth">An upper bound, in pixels, on the window's width.</param>
/// <param name="MaxHeight">An upper bound, in pixels, on the window's height.</param>
/// <param name="SpawnLocation">
/// The window's initial placement policy.
/// </param>
/// <param name="DefaultPositionX">
/// Only used when SpawnLocation is FixedPosition: 0..1 fraction of the available width.
/// </param>
/// <param name="DefaultPositionY">
/// Only used when SpawnLocation is FixedPosition: 0..1 fraction of the available height, same
/// scheme as DefaultPositionX.
/// </param>
/// <param name="Backdrop">
/// What is put behind a modal window while it's open. See BlursWorld.
/// </param>
public sealed record WindowSettings(
	string                  Tag                 = "",
	WindowResizeAxes        Resizable           = WindowResizeAxes.Horizontal | WindowResizeAxes.Vertical,
	bool                    Pinnable            = true,
	bool                    Closable            = true,
	bool                    DestroyWhenClosed   = true,
	bool                    Modal               = false,
	bool                    Minimizable         = false,
	bool                    ContentSized        = false,
	float                   MaxWidth            = 0,
	float                   MaxHeight           = 0,
	WindowSpawnLocation     SpawnLocation       = WindowSpawnLocation.Free,
	float                   DefaultPositionX    = 0.5f,
	float                   DefaultPositionY    = 0.5f,
	ModalBackdrop           Backdrop            = ModalBackdrop.Blurred)
{
	/// <summary>Whether this window can be docked.</summary>
	public bool Dockable { get; init; } = true;

	/// <summary>False when a window without a Tag asks not to be destroyed on close.</summary>
	public bool IsValid =>  DestroyWhenClosed || Tag.Length > 0;
	
	/// <summary>True when a modal window uses the blurred backdrop.</summary>
	public bool BlursWorld => Modal && Backdrop == ModalBackdrop.Blurred;
};
