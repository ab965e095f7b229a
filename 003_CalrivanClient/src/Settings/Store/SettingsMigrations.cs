using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.Store;

public static class SettingsMigrations {
	// Versions start at 1, and every later change is one step appended here. A file that names no version reads as zero and every step runs.
	public const int FirstVersion = 1;

	/// <summary>
	/// Only FastApproximate moves to Temporal; any other anti-aliasing choice is kept.
	/// </summary>
	static readonly SettingsMigration[] BuiltIn = [
		new(2, "taa-default", s => s.Graphics.AntiAliasing != AntiAliasing.FastApproximate ? s : s with { Graphics = s.Graphics with { AntiAliasing = AntiAliasing.Temporal } }),
	];

	// Built-ins first, then every section's own in registration order; OrderBy is stable, so equal versions keep that order.
	public static IReadOnlyList<SettingsMigration> All => BuiltIn
		.Concat(SettingsSections.All.SelectMany(section => section.Migrations))
		.OrderBy(m => m.ToVersion)
		.ToList();

	/// <summary>
	/// FirstVersion is appended, so with no steps the current version is 1 rather than an empty
	/// Max.
	/// </summary>
	public static int CurrentVersion => All.Select(m => m.ToVersion).Append(FirstVersion).Max();

	// fileVersion is what the file named - zero runs every step.
	public static UserSettings Apply(UserSettings s, int fileVersion, List<string> applied = null) {
		foreach (var migration in All) {
			// A file at version 2 skips every step to 2 or below.
			if (fileVersion < migration.ToVersion) {
				s = migration.Apply(s);
				applied?.Add(migration.Name);
			}
		}
		// The result is always stamped current, even when the file named a higher version.
		return s with { Version = CurrentVersion };
	}
}
