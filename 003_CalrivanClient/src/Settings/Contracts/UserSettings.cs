/*
 * The user's saved settings: version, fixed sections, key and window maps, and an open section
 * bag.
 */
using System.Collections.Generic;

namespace Calrivan.Client.Settings.Contracts;

public sealed record UserSettings(
	int Version, CameraSettings Camera, InterfaceSettings Interface, IdentitySettings Identity,
	GraphicsSettings Graphics, AudioSettings Audio,
	IReadOnlyDictionary<string, InputBinding> KeyOverrides, IReadOnlyDictionary<string, WindowRecord> Windows)
{
	public SettingsSectionValues Sections { get; init; } = SettingsSectionValues.Empty;

	public T Section<T>() where T : class => Sections.Get<T>();

	/// <summary>
	/// Copies the record with only Sections replaced; the original is left unchanged.
	/// </summary>
	public UserSettings With<T>(T section) where T : class => this with { Sections = Sections.With(section) };
}
