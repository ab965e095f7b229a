using System;
using System.Collections.Generic;
using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Shell.Host;

/// <summary>The §6 launch-argument parser: <c>--key=value</c> / <c>-key=value</c>, case-insensitive keys.</summary>
public sealed class LaunchArgumentParser : ILaunchArgumentParser
{
    /// <summary>The data-root override key, as a Phase-3 test author writes it on the command line.</summary>
    public const string DataRootKey = "userdata";

    /// <inheritdoc/>
    public LaunchArguments Parse(IReadOnlyList<string> args)
    {
        // Keys are lower-cased before insertion, so a repeated key in any case keeps only its last
        // value.
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in args ?? Array.Empty<string>())
        {
            if (raw is not { Length: >= 3 } || raw[0] != '-')
                continue;  // a bare token, or one too short to hold a key and a value — ignored
            var key = raw[1] == '-' ? raw[2..] : raw[1..];
            var equals = key.IndexOf('=', StringComparison.Ordinal);
            if (equals <= 0)
                continue;  // no key or no `=` — ignored
            var name = key[..equals].Trim().ToLowerInvariant();
            // This rejects a name that is empty after trimming and one that still starts with '-',
            // as from "---key=v".
            if (name is [not '-', ..])
                values[name] = key[(equals + 1)..];
        }

        // A blank value gives no override, while Values keeps the untrimmed text.
        var override_ = values.TryGetValue(DataRootKey, out var value) && value.Trim().Length > 0
            ? value.Trim()
            : null;
        return new LaunchArguments(values, override_);
    }
}
