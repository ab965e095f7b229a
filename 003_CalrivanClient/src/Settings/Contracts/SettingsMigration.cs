/*
 * Pairs a target version and name with a function producing upgraded settings.
 */
using System;

namespace Calrivan.Client.Settings.Contracts;

public sealed record SettingsMigration(int ToVersion, string Name, Func<UserSettings, UserSettings> Apply);
