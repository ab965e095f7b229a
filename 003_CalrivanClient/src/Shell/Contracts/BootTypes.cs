using System.Collections.Generic;

namespace Calrivan.Client.Shell.Contracts;

/// <summary>The §6 actionable boot failure.</summary>
/// <param name="Step">The step that failed.</param>
/// <param name="Kind">The classification.</param>
/// <param name="Message">A human-readable message.</param>
/// <param name="Path">The concerned path — the folder that failed (§6).</param>
/// <param name="CloudSyncHint">Whether the folder name suggests cloud sync.</param>
public sealed record BootError(
    BootStep Step,
    BootErrorKind Kind,
    string Message,
    string Path,
    bool CloudSyncHint);

/// <summary>The §3.4 directory layout under the data root.</summary>
public sealed record UserDataLayout(string Root, string Cache, string Screenshots, string Logs);

/// <summary>The launch arguments.</summary>
/// <param name="Values">Every parsed <c>--key=value</c>, keys lower-cased.</param>
/// <param name="DataRootOverride">The Phase-3 <c>userdata</c> override, or <c>null</c> — the catalogued default is Godot's <c>dev.hg.game</c>.</param>
public sealed record LaunchArguments(
    IReadOnlyDictionary<string, string> Values,
    string? DataRootOverride);
