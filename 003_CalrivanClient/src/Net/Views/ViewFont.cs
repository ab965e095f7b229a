using Godot;

namespace Calrivan.Client.Net.Views;

//  The plates and floats share one plan: text reads in the body face, the damage numbers in
//  the display face; each is used only when its file is present and loads, falling back to
//  the theme's font (and the display face to the body face) otherwise.

/// <summary>
/// The plates and floats share one plan: text reads in the body face, the damage numbers in
/// the display face; each is used only when its file is present and loads.
/// </summary>
public static class ViewFont
{
	public const string BodyPath = "res://fonts/atkinsonhyperlegiblenext-font.ttf";
	public const string DisplayPath = "res://fonts/fredoka-font.ttf";

	private static Font? s_body;
	private static Font? s_display;

	/// <summary>
	/// The first resolved font is cached. A missing file, or a load that yields null, falls back to
	/// the theme font, and the file is not tried again.
	/// </summary>
	public static Font Body => s_body ??= (ResourceLoader.Exists(BodyPath)
		? GD.Load<Font>(BodyPath)
		: null) ?? ThemeDB.FallbackFont;

	/// <summary>
	/// Display falls back to Body, not straight to the theme font, so numbers share the body face
	/// when only it loads.
	/// </summary>
	public static Font Display => s_display ??= (ResourceLoader.Exists(DisplayPath)
		? GD.Load<Font>(DisplayPath)
		: null) ?? Body;
}
