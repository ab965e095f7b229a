using Godot;
using Calrivan.Client.Settings.Contracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calrivan.Client.Settings.Store;

/// <summary>THE settings store: validate, sanitise, persist, notify specialism.</summary>
/// <remarks>
/// <para><b>Policy lives here and only here.</b> Nothing upstream decides whether a
/// value is legal. Everything downstream is told it changed and applies, and is
/// never asked to check.</para>
///
/// <para><b>Changes are committed before anyone is notified.</b> Both the
/// constructor and <see cref="Update"/> fully commit state first and only then
/// notify.</para>
///
/// <para><b>Saving is whole-file and atomic.</b> The snapshot is serialised, taken
/// at the moment of the call. Writes go to a sibling temp file which then replaces
/// the real one, so a crash or a full disk cannot leave a half-written file behind.
/// A failed write raises <see cref="SaveFailed"/> and leaves the previous file
/// untouched.</para>
/// </remarks>
public sealed class SettingsStore : ISettingsStore
{
	/// <summary>Smallest accepted interface scale.</summary>
	public const float MinInterfaceScale = 0.5f;

	/// <summary>Largest accepted interface scale.</summary>
	public const float MaxInterfaceScale = 2.5f;

	/// <summary>Smallest accepted text-size multiplier.</summary>
	public const float MinTextSize = 0.75f;

	/// <summary>Largest accepted text-size multiplier.</summary>
	public const float MaxTextSize = 2f;

	/// <summary>The engine-side applier. Everything goes through this.</summary>
	private readonly ISettingsEngine _engine;

	/// <summary>Post-migration hook point for first-run graphics auto-detection.</summary>
	private readonly Func<GraphicsPreset?> _detectPreset;

	/// <summary>Suffix of the temp file a save writes before the rename.</summary>
	public const string TempSuffix = ".tmp";

	/// <summary>Constructs the store, loading and reconciling <paramref name="filePath"/>.</summary>
	public SettingsStore(string filePath, SettingsEnvironment env, ILocaleDetector detector, ISettingsEngine engine)
	{
		FilePath = filePath;
		_engine = engine;
		_detectPreset = env.DetectPreset;

		// Locale detection feeds the defaults, so a first run and an unreadable file both start in
		// the detected language.
		UserSettings defaults = SettingsDefaults.Create(
			detector.Detect(
				env.PlatformLanguage,
				env.OsLanguage,
				env.AvailableLocales));

		List<string> warnings = [];
		List<string> migrations = [];
		// Starts at the current version, so a first run with no file reports the current schema
		// version in the load report.
		int loadedVersion = SettingsMigrations.CurrentVersion;

		// Sampled once; every first-run-only step below keys off this single value.
		bool existed = File.Exists(filePath);

		// Reduced motion follows the OS on a FIRST run only; once this file exists
		// the stored value is honoured outright.
		UserSettings firstRun = existed
			? defaults
			: SettingsDefaults.WithOsReduceMotion(
				defaults,
				(env.ShouldReduceAnimation ?? SettingsDefaults.OsShouldReduceAnimation)());

		// First run only: pick a graphics preset from the device, so the very first
		// launch looks right on the machine it is sitting on.
		if (!existed)
		{
			GraphicsPreset? first = env.DetectPreset?.Invoke();
			// A null from the detector, or no detector at all, leaves the default preset in place.
			if (first is { } preset)
			{
				firstRun = firstRun with { Graphics = firstRun.Graphics with { Preset = preset } };
			}
		}

		UserSettings candidate = firstRun;

		if (existed)
		{
			try
			{
				string text = File.ReadAllText(filePath);
				// Gaps in the file are filled from the plain defaults, not from firstRun, so a
				// stored file never picks up OS reduced motion or a detected preset.
				candidate = SettingsJson.Read(text, defaults, warnings, out loadedVersion);
				candidate = SettingsMigrations.Apply(candidate, loadedVersion, migrations);
			}
			catch (Exception ex)
			{
				warnings.Add($"settings: file unreadable, defaults used ({ex.GetType().Name}: {ex.Message})");
				// Falls back to plain defaults rather than firstRun, because a file that exists
				// but cannot be read does not count as a first run.
				candidate = defaults;
			}
		}

		// Every load path, including fresh defaults, passes through Sanitise, so Current always
		// holds in-range values and exactly eight volumes.
		Current = Sanitise(candidate);
		Report = new SettingsLoadReport(
			existed,
			loadedVersion,
			migrations,
			warnings);

		// Everything the user already chose goes through the same applier every
		// later change goes through.
		_engine.ApplyRunInBackground(Current.Camera.RunInBackground);
		_engine.ApplyAudio(Current.Audio);
		_engine.ApplyFrameCap(Current.Graphics.VerticalSyncCount);
		_engine.ApplyVerticalSync(Current.Graphics.VerticalSync, Current.Graphics.VerticalSyncCount);
	}

	/// <summary>The version constant the current schema is defined at. Settings file compatibility, unrelated to the game release number.</summary>
	public int CurrentVersion => SettingsMigrations.CurrentVersion;

	/// <inheritdoc/>
	public UserSettings Current { get; private set; }

	/// <summary>Gets the file path.</summary>
	public string FilePath { get; }

	/// <inheritdoc/>
	public SettingsLoadReport Report { get; }

	/// <inheritdoc/>
	/// <remarks>
	/// Fires for committed changes from <see cref="Update"/>, never for reads.
	/// </remarks>
	public event Action<SettingsChange>? Changed;

	/// <inheritdoc/>
	public event Action<Type>? SectionChanged;

	/// <summary>Save failures. Carries the path and a plain-language reason.</summary>
	public event Action<string, string>? SaveFailed;

	/// <summary>
	/// Forces every bounded value into its accepted range so a hand-edited file
	/// can never push a value somewhere that makes the interface unusable.
	///
	/// This is the ONLY place that decides what is legal.
	/// </summary>
	private static UserSettings Sanitise(UserSettings s)
	{
		// Non-finite or non-positive values reset to 1 before clamping. A TextSize of NaN becomes
		// 1, and an InterfaceScale of -1 becomes 1 rather than 0.5. A scale of 0.2 clamps to 0.5
		// and a scale of 3 clamps to 2.5.
		float Speed(float v) => !float.IsFinite(v) || v <= 0f ? 1f : v;

		float Bounded(float v, float min, float max) => Math.Clamp(Speed(v), min, max);

		// A hand-edited file can carry an enum value this build has never
		// declared. An unknown value falls back to the default rather than
		// flowing through; everything downstream only ever sees a real member.
		UserSettings fresh = SettingsDefaults.Create("en");
		// Enum.IsDefined rejects a raw number cast into the enum that names no declared member.
		bool Preset(GraphicsPreset p) => Enum.IsDefined(p);
		bool Shadow(ShadowLevel p) => Enum.IsDefined(p);
		bool Theme(ColourTheme p) => Enum.IsDefined(p);
		bool Style(PromptStyle p) => Enum.IsDefined(p);
		bool HeldMode(HeldActionMode p) => Enum.IsDefined(p);

		InterfaceSettings iface = s.Interface;
		InterfaceSettings cleanInterface = iface with
		{
			TextSize = Bounded(iface.TextSize, MinTextSize, MaxTextSize),
			ColourTheme = Theme(iface.ColourTheme) ? iface.ColourTheme : fresh.Interface.ColourTheme,
			PromptStyle = Style(iface.PromptStyle) ? iface.PromptStyle : fresh.Interface.PromptStyle,
			HeldActionMode = HeldMode(iface.HeldActionMode) ? iface.HeldActionMode : fresh.Interface.HeldActionMode,
			InterfaceScale = Bounded(iface.InterfaceScale, MinInterfaceScale, MaxInterfaceScale),
		};

		GraphicsSettings gfx = s.Graphics;

		GraphicsSettings cleanGraphics = gfx with
		{
			Preset = Preset(gfx.Preset) ? gfx.Preset : fresh.Graphics.Preset,
			Shadows = Shadow(gfx.Shadows) ? gfx.Shadows : fresh.Graphics.Shadows,
		};

		// There are always exactly eight channels. A shorter list is padded with 1 and entries
		// past the eighth are dropped. NaN becomes 1, and -0.3 and 1.7 clamp to 0 and 1.
		float[] cleanVolumes = new float[8];
		for (int i = 0; i < cleanVolumes.Length; i++)
		{
			float raw = i < s.Audio.Volumes.Count ? s.Audio.Volumes[i] : 1f;
			cleanVolumes[i] = float.IsFinite(raw) ? Math.Clamp(raw, 0f, 1f) : 1f;
		}

		AudioSettings cleanAudio = s.Audio with { Volumes = cleanVolumes };

		// Every declared section is mapped through its own routine.
		return s with
		{
			Interface = cleanInterface,
			Graphics = cleanGraphics,
			Audio = cleanAudio,
			Sections = SettingsSections.Sanitise(s.Sections),
		};
	}

	/// <summary>Applies changes to the current state.</summary>
	public void Update(Func<UserSettings, UserSettings> change)
	{
		// Captured BEFORE the change so each specialism is told only what moved.
		UserSettings before = Current;

		// The version is never changed by an edit; sanitising happens once, here.
		UserSettings proposed = change(before) with { Version = before.Version };
		// Windows are filtered against the previous snapshot here because Sanitise does not touch
		// them.
		UserSettings after = Sanitise(proposed with
		{
			Windows = KeepFiniteWindows(proposed.Windows, before.Windows),
		});
		// Committed before any engine call or event, so handlers reading Current see the new
		// state.
		Current = after;

		if (after.Camera.RunInBackground != before.Camera.RunInBackground)
		{
			_engine.ApplyRunInBackground(after.Camera.RunInBackground);
		}

		// SameVolumes indexes eight entries, which both snapshots have because both were
		// sanitised.
		if (!SameVolumes(after.Audio, before.Audio) || after.Audio.MuteInBackground != before.Audio.MuteInBackground)
		{
			_engine.ApplyAudio(after.Audio);
			Raise(SettingsChange.AudioMix);
		}

		GraphicsSettings gb = after.Graphics;
		GraphicsSettings gc = before.Graphics;

		// A changed sync count reapplies the frame cap, then the sync mode with the new count.
		// Otherwise only a flipped sync flag is reapplied.
		if (gb.VerticalSyncCount != gc.VerticalSyncCount)
		{
			_engine.ApplyFrameCap(gb.VerticalSyncCount);
			_engine.ApplyVerticalSync(gb.VerticalSync, gb.VerticalSyncCount);
		}
		else
		{
			if (gb.VerticalSync != gc.VerticalSync)
			{
				_engine.ApplyVerticalSync(gb.VerticalSync, gb.VerticalSyncCount);
			}
		}

		// Copies the old vertical-sync fields onto the new snapshot so record equality ignores
		// them. Toggling only VerticalSync raises no Graphics change, but changing Shadows does.
		if (gb with { VerticalSync = gc.VerticalSync, VerticalSyncCount = gc.VerticalSyncCount } != gc)
		{
			// Any graphics change other than the vertical-sync fields alone.
			Raise(SettingsChange.Graphics);
		}

		if (after.Interface.InterfaceScale != before.Interface.InterfaceScale)
		{
			Raise(SettingsChange.InterfaceScale);
		}

		if (after.Interface.TextSize != before.Interface.TextSize)
		{
			Raise(SettingsChange.TextSize);
		}

		if (after.Interface.ReduceMotion != before.Interface.ReduceMotion)
		{
			Raise(SettingsChange.ReduceMotion);
		}

		if (after.Interface.ColourTheme != before.Interface.ColourTheme)
		{
			Raise(SettingsChange.ColourTheme);
		}

		if (after.Interface.PromptStyle != before.Interface.PromptStyle)
		{
			Raise(SettingsChange.PromptStyle);
		}

		if (after.Interface.HeldActionMode != before.Interface.HeldActionMode)
		{
			Raise(SettingsChange.HeldActionMode);
		}

		if (after.Interface.PauseOnUrgent != before.Interface.PauseOnUrgent)
		{
			Raise(SettingsChange.PauseOnUrgent);
		}

		if (!after.Interface.NotificationCategoryMutes.SequenceEqual(before.Interface.NotificationCategoryMutes))
		{
			Raise(SettingsChange.NotificationCategoryMutes);
		}

		if (after.Identity.LocaleCode != before.Identity.LocaleCode)
		{
			Raise(SettingsChange.Locale);
		}

		// Registry-driven section notifications: raised only when the committed
		// value of a section actually changed.
		foreach (SettingsSection section in SettingsSections.All)
		{
			// Static Equals is used, so a section that is null in both snapshots counts as
			// unchanged, and null against a value counts as changed.
			if (!Equals(after.Sections.Get(section.Type), before.Sections.Get(section.Type)))
			{
				SectionChanged?.Invoke(section.Type);
			}
		}
	}

	/// <summary>True when every channel carries the same volume in both snapshots.</summary>
	private static bool SameVolumes(AudioSettings a, AudioSettings b)
	{
		for (int i = 0; i < 8; i++)
		{
			if (a.Volumes[i] != b.Volumes[i])
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>Invokes the Changed event.</summary>
	private void Raise(SettingsChange change)
	{
		Changed?.Invoke(change);
	}

	/// <summary>
	/// A record with a non-finite position or size is not used; the previous
	/// stored value for that window is kept instead, so a single bad frame
	/// never becomes the shape of the player's layout.
	/// </summary>
	private static IReadOnlyDictionary<string, WindowRecord> KeepFiniteWindows(
		IReadOnlyDictionary<string, WindowRecord> proposed,
		IReadOnlyDictionary<string, WindowRecord> earlier)
	{
		// When every record is finite, the proposed dictionary is returned as is, keeping its own
		// key comparer.
		if (proposed.Values.All(IsFinite))
		{
			return proposed;
		}

		// Keys here are case-insensitive. A non-finite record with no earlier entry for that
		// window is dropped rather than kept.
		Dictionary<string, WindowRecord> cleaned =
			new(System.StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, WindowRecord> entry in proposed)
		{
			(string leaf, WindowRecord record) = entry;
			if (IsFinite(record))
			{
				cleaned[leaf] = record;
			}
			else if (earlier.TryGetValue(leaf, out WindowRecord? previous))
			{
				cleaned[leaf] = previous;
			}
		}

		return cleaned;
	}

	/// <summary>True when every value in the record is a real number.</summary>
	private static bool IsFinite(WindowRecord record)
	{
		return IsFinite(record.AnchoredPosition) && IsFinite(record.PreferredSize);
	}

	/// <summary>True when both components are real numbers.</summary>
	private static bool IsFinite(Vector2 vector)
	{
		return float.IsFinite(vector.X) && float.IsFinite(vector.Y);
	}

	/// <summary>Saved geometry for one window, or null.</summary>
	public WindowRecord? Window(string windowName)
	{
		return Current.Windows.TryGetValue(windowName, out WindowRecord? record) ? record : null;
	}

	/// <summary>Records a window's geometry; persisted on the next save.</summary>
	public void SetWindow(string windowName, WindowRecord record)
	{
		// A non-finite record is ignored without any notice.
		if (!IsFinite(record))
		{
			return;
		}

		UserSettings current = Current;
		// Builds a fresh case-insensitive copy, so "Map" and "map" name one window. No event is
		// raised and nothing reaches disk until Save.
		Current = current with
		{
			Windows = new Dictionary<string, WindowRecord>(
				current.Windows, System.StringComparer.OrdinalIgnoreCase)
			{
				[windowName] = record,
			},
		};
	}

	/// <summary>Preset this machine's hardware detects, if it could be measured.</summary>
	/// <remarks>
	/// Returns null when the store was built without a detector.
	/// </remarks>
	public GraphicsPreset? DetectPreset()
	{
		return _detectPreset?.Invoke();
	}

	/// <summary>The strategy save uses to write the temp file before the rename. Defaults to the durable no-clobber write.</summary>
	public Action<string, string> WriteFile { get; set; } = WriteDurably;

	/// <summary>No-clobber, durable-flush write of the temp file. CreateNew throws if the path already exists; the flush to disk makes the bytes durable before the rename follows.</summary>
	private static void WriteDurably(string path, string text)
	{
		// CreateNew makes the write fail rather than overwrite when the temp path already exists.
		using (FileStream stream = new(path, FileMode.CreateNew, System.IO.FileAccess.Write, FileShare.None))
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush(flushToDisk: true);
		}
	}

	/// <summary>Saves the file atomically: temp file first, then rename over the real one.</summary>
	public void Save()
	{
		// The Guid gives each call its own temp name, so a leftover from an earlier failed save is
		// not reused.
		string temp = FilePath + "." + Guid.NewGuid().ToString("N") + TempSuffix;

		try
		{
			string? folder = Path.GetDirectoryName(FilePath);
			// A bare file name yields an empty folder, meaning the working directory, so there is
			// nothing to create.
			if (!string.IsNullOrEmpty(folder))
			{
				Directory.CreateDirectory(folder);
			}

			// The current schema version is stamped only on the written copy; Current keeps its
			// own version. A replacement WriteFile must create the file at temp, or the move below
			// throws and the save is reported as failed.
			WriteFile(temp, SettingsJson.Write(Current with { Version = CurrentVersion }) + "\n");

			// Until this line the previous file is untouched; overwrite replaces it in one step.
			File.Move(temp, FilePath, overwrite: true);
		}
		catch (Exception ex)
		{
			try
			{
				if (File.Exists(temp))
				{
					File.Delete(temp);
				}
			}
			catch (IOException)
			{
				// Best effort: the save failure itself is reported below.
			}
			catch (UnauthorizedAccessException)
			{
			}

			// Only the exception message is passed on, after the temp file has been removed where
			// possible.
			SaveFailed?.Invoke(FilePath, ex.Message);
		}
	}
}
