using Godot;
using Calrivan.Client.Settings.Contracts;
using System;
using System.Collections.Generic;

namespace Calrivan.Client.Settings.Store;

/// <summary>
/// The outcome of reading a settings file: whether it was found, the version it declared, the migrations
/// applied on the way in, and the warnings raised while reading it.
/// </summary>
public sealed record SettingsLoadReport(bool FileFound, int FileVersion, IReadOnlyList<string> MigrationsApplied, IReadOnlyList<string> Warnings);

// The environment the default settings are derived from: the platform and system languages, the
// available locales, and optional hooks for the reads that reach the platform.
public sealed record SettingsEnvironment(
	string               PlatformLanguage,
	string               OsLanguage,
	IReadOnlyList<string> AvailableLocales,
	Func<int>?            ShouldReduceAnimation = null,
	Func<GraphicsPreset?>? DetectPreset         = null);
