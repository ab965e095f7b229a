/*
 * Turns UserSettings into one compact JSON object, and reads settings back from text that holds
 * one such object per line, applying each line over the result of the lines before it. Writing
 * fills the fixed groups first, then lets every registered section put its own key into its group,
 * and adds key overrides and window layouts only when there are any. Reading parses each line,
 * forces the whole node tree to be built inside the try, records any version it finds, and hands
 * each group to a SettingsReader with the current values as fallbacks. Key bindings travel as
 * short colon-separated text, and enum tokens must match member names exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Json = System.Text.Json.Nodes;

namespace Calrivan.Client.Settings.Store;

public static class SettingsJson {
	public static string Write(UserSettings s) {
		var camera = s.Camera;
		var interfaceAndAccessibility = s.Interface;
		var identity = s.Identity;
		var graphics = s.Graphics;
		// Enums are stored by name through ToString, so they read back only through the exact-name
		// check in TryName.
		var root = new Json.JsonObject {
			["version"] = s.Version,
			["camera"] = new Json.JsonObject {
				["runInBackground"] = camera.RunInBackground,
			},
			["interface"] = new Json.JsonObject {
				["interfaceScale"] = interfaceAndAccessibility.InterfaceScale,
				["textSize"] = interfaceAndAccessibility.TextSize,
				["reduceMotion"] = interfaceAndAccessibility.ReduceMotion,
				["cameraShake"] = interfaceAndAccessibility.CameraShake,
				["colourTheme"] = interfaceAndAccessibility.ColourTheme.ToString(),
				["promptStyle"] = interfaceAndAccessibility.PromptStyle.ToString(),
				["heldActionMode"] = interfaceAndAccessibility.HeldActionMode.ToString(),
				["notificationCategoryMutes"] = new Json.JsonArray([.. interfaceAndAccessibility.NotificationCategoryMutes.Select(m => Json.JsonValue.Create(m))]),
				["pauseOnUrgent"] = interfaceAndAccessibility.PauseOnUrgent,
			},
			["identity"] = IdentityJson(identity),
			["graphics"] = GraphicsJson(graphics),
			["audio"] = AudioJson(s.Audio),
		};

		// Per section - the section's key under its group, written by the section itself.
		WriteSections(root, s.Sections);

		if (s.KeyOverrides.Count > 0) {
			// Sorting by ordinal key makes the same overrides always produce the same text.
			root["keyOverrides"] = Obj(s.KeyOverrides.OrderBy(kv => kv.Key, StringComparer.Ordinal), b => Json.JsonValue.Create(BindingText(b)));
		}
		if (s.Windows.Count > 0) {
			root["windows"] = Obj(s.Windows.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase), w => (Json.JsonNode)new Json.JsonObject {
				// Position and size each become a two-element [X, Y] array.
				["position"] = new Json.JsonArray(w.AnchoredPosition.X, w.AnchoredPosition.Y),
				["size"] = new Json.JsonArray(w.PreferredSize.X, w.PreferredSize.Y),
				["docked"] = w.Docked,
			});
		}

		// Compact - one line, one JSON object.
		return root.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
	}

	// Grouping is presentation only - each section still owns its one key.
	static void WriteSections(Json.JsonObject root, SettingsSectionValues sections) {
		// A section whose group matches a fixed group such as "graphics" adds its key into that
		// existing object; a group that is missing or holds a non-object gets a fresh object. A
		// missing section value falls back to the definition's Default, so every registered
		// section is written.
		foreach (var definition in SettingsSections.All) {
			if (root[definition.Group] is not Json.JsonObject group) {
				root[definition.Group] = group = new Json.JsonObject();
			}

			group[definition.Key] = definition.Write(sections.Get(definition.Type) ?? definition.Default);
		}
	}

	static Json.JsonObject IdentityJson(IdentitySettings id) => new() {
		["localeCode"] = id.LocaleCode,
		["pilotLook"] = id.PilotLook,
		["pilotNickname"] = id.PilotNickname,
	};

	static Json.JsonObject GraphicsJson(GraphicsSettings g) => new() {
		["antiAliasing"] = g.AntiAliasing.ToString(),
		["verticalSync"] = g.VerticalSync,
		["verticalSyncCount"] = g.VerticalSyncCount,
		["preset"] = g.Preset.ToString(),
		["shadows"] = g.Shadows.ToString(),
	};

	static Json.JsonObject AudioJson(AudioSettings a) => new() {
		["volumes"] = new Json.JsonArray(a.Volumes.Select(v => (Json.JsonNode)Json.JsonValue.Create(v)).ToArray()),
		["muteInBackground"] = a.MuteInBackground,
	};

	public static Json.JsonArray StringArray(IEnumerable<string> list) => new(list.Select(x => (Json.JsonNode)Json.JsonValue.Create(x)).ToArray());

	/// <summary>
	/// Keys are added in enumeration order through the indexer, so a repeated key keeps its last
	/// value.
	/// </summary>
	static Json.JsonObject Obj<T>(IEnumerable<KeyValuePair<string, T>> items, Func<T, Json.JsonNode> value) {
		var node = new Json.JsonObject();
		foreach (var kv in items) {
			node[kv.Key] = value(kv.Value);
		}
		return node;
	}

	// kind:payload - key payloads carry modifiers (in InputBinding.ModifiersInOrder) and key location; axis payloads carry sign.
	public static string BindingText(InputBinding b) => b.Kind switch {
		BindingKind.Key => "key:" + KeyText(b),
		BindingKind.MouseButton => "mouse:" + b.Button,
		BindingKind.PadButton => "pad:" + b.Pad,
		BindingKind.PadAxis => "axis:" + b.Axis + ":" + (b.AxisSign < 0 ? "-" : "+"),
		_ => "none",
	};

	/// <summary>
	/// With no modifiers and an Unspecified location, Key.A gives "A", so the full text is "key:A";
	/// a set location adds ":" and its name after the key.
	/// </summary>
	static string KeyText(InputBinding binding) => ModifierText(binding.Modifiers) + binding.Key.ToString() + (binding.Location == KeyLocation.Unspecified ? "" : ":" + binding.Location);

	static string ModifierText(KeyModifiers modifiers) => string.Concat(InputBinding.ModifiersInOrder(modifiers).Select(modifier => modifier.ToString() + "+"));

	// Whole-line validation: any unknown token fails the entire override.
	public static bool TryParseBinding(string text, out InputBinding binding) {
		// Every failing path and "none" leave the binding as NoKey.
		binding = InputBinding.NoKey;
		// Splitting on ':' gives "axis:LeftX:-" the three parts axis, LeftX and -, and lets a key
		// carry an optional third part for its location.
		var parts = text.Split(':');
		switch (parts[0]) {
			case "none" when parts.Length == 1:
				return true;
			case "key" when parts.Length is 2 or 3:
				return TryParseKey(parts, out binding);
			case "mouse" when parts.Length == 2 && TryName(parts[1], out MouseButton button):
				binding = InputBinding.Of(button); return true;
			case "pad" when parts.Length == 2 && TryName(parts[1], out JoyButton pad):
				binding = InputBinding.Of(pad); return true;
			// "-" maps to a sign of -1 and "+" to 1.
			case "axis" when parts.Length == 3 && TryName(parts[1], out JoyAxis axis) && parts[2] is "+" or "-":
				binding = InputBinding.Of(axis, parts[2] == "-" ? -1 : 1); return true;
			default:
				return false;
		}
	}

	// Canonical chord - no duplicate modifiers, no self-modifier; any deviation fails the whole line.
	static bool TryParseKey(string[] parts, out InputBinding binding) {
		binding = InputBinding.NoKey;
		var location = KeyLocation.Unspecified;
		// The location is checked before the chord, and a bad location fails the whole binding.
		if (parts.Length == 3 && !TryName(parts[2], out location)) {
			return false;
		}
		if (!TryParseChord(parts[1], out var key, out var modifiers)) {
			return false;
		}
		binding = InputBinding.Of(key, modifiers, location);
		return true;
	}

	static bool TryParseChord(string text, out Key key, out KeyModifiers modifiers) {
		modifiers = KeyModifiers.None;
		var tokens = text.Split('+');
		// The last '+' token is the key and every earlier token must be a modifier. Empty text
		// gives a single empty token, which matches no enum name and fails.
		if (!TryName(tokens[^1], out key)) {
			return false;
		}
		foreach (var token in tokens[..^1]) {
			// A repeated modifier such as "X+X+A" fails on the second X through HasFlag. None is
			// refused as a modifier.
			if (!TryModifierName(token, out var modifier) || modifiers.HasFlag(modifier)) {
				return false;
			}
			modifiers |= modifier;
		}
		return (modifiers & InputBinding.ModifierOf(key)) == KeyModifiers.None;
	}

	static bool TryModifierName(string name, out KeyModifiers modifier) => TryName(name, out modifier) && modifier != KeyModifiers.None;

	// Lenient reader - each line is applied over the settings so far; a line that does not parse is skipped with a warning.
	public static UserSettings Read(string text, UserSettings baseSettings, List<string> warnings, out int fileVersion) {
		// With no usable lines the base settings come back unchanged and fileVersion stays 0.
		// SettingsMigrations.Apply then runs every step whose ToVersion is above zero.
		var settings = baseSettings;
		fileVersion = 0;
		foreach (var line in text.Split('\n')) {
			// Trimming also removes the '\r' of "\r\n" endings.
			var trimmed = line.Trim();
			if (trimmed.Length == 0) {
				continue;
			}
			Json.JsonObject root;
			try {
				// A line holding an array, a plain value or the literal null yields a null root.
				// Materialise ignores that, and the null check below handles it.
				root = Json.JsonNode.Parse(trimmed) as Json.JsonObject;
				// Walking every object and array builds the nodes now, so any exception from
				// building them is caught here and the line skipped, rather than raised later in
				// the reader.
				Materialise(root);
			} catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) {
				warnings.Add("settings: unreadable line skipped (" + e.Message + ")");
				continue;
			}
			if (root == null) {
				warnings.Add("settings: a line is not a JSON object");
				continue;
			}
			var read = new SettingsReader(warnings);
			// Only lines that name a version change fileVersion, so the last versioned line wins.
			// Any negative result, including the -1 default, is replaced by the current version.
			if (root.ContainsKey("version")) {
				var version = read.Int(root, "version", -1);
				if (version < 0) {
					warnings.Add("settings: bad version, treated as current");
					version = SettingsMigrations.CurrentVersion;
				}
				fileVersion = version;
			}
			// Each part is read over the values so far, so a later line overrides only the parts
			// it carries. Sections get the whole root because each one sits under its own group.
			settings = settings with {
				Camera = read.Camera(root["camera"] as Json.JsonObject, settings.Camera),
				Interface = read.Interface(root["interface"] as Json.JsonObject, settings.Interface),
				Identity = read.Identity(root["identity"] as Json.JsonObject, settings.Identity),
				Graphics = read.Graphics(root["graphics"] as Json.JsonObject, settings.Graphics),
				Audio = read.Audio(root["audio"] as Json.JsonObject, settings.Audio),
				KeyOverrides = read.Overrides(root["keyOverrides"] as Json.JsonObject, settings.KeyOverrides),
				Windows = read.Windows(root["windows"] as Json.JsonObject, settings.Windows),
				Sections = read.Sections(root, settings.Sections),
			};
		}
		return settings;
	}

	static void Materialise(Json.JsonNode node) {
		switch (node) {
			case Json.JsonObject obj:
				foreach (var kv in obj) {
					if (kv.Value != null) {
						Materialise(kv.Value);
					}
				}
				break;
			case Json.JsonArray array:
				foreach (var child in array) {
					if (child != null) {
						Materialise(child);
					}
				}
				break;
		}
	}

	// Exact names only - Enum.TryParse alone would also accept numeric text.
	internal static bool TryName<T>(string text, out T value) where T : struct, Enum {
		// The match is case-sensitive, so "a" does not find A, and a comma-joined flag list
		// matches no single name. On failure the value stays at default.
		value = default;
		return Array.IndexOf(Enum.GetNames<T>(), text) >= 0 && Enum.TryParse(text, false, out value);
	}
}
