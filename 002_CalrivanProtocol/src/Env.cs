/*
 * Reads environment variables as typed values: unset or whitespace-only values yield the caller's
 * fallback, and unparsable ones throw an ArgumentException naming the variable and its value.
 */
using System.Globalization;

namespace Calrivan.Protocol;

/// <summary>
/// Typed reads of environment variables: an unset or blank value means the fallback, a malformed one throws.
/// </summary>
internal static class Env
{
    public static string? Get(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>
    /// An empty value becomes null, but a whitespace-only one is returned as is.
    /// </summary>
    public static string? NonEmpty(string name)
        => Get(name) is { Length: > 0 } v ? v : null;

    /// <summary>
    /// Only the exact string "1" is true; "true" or " 1" read as false.
    /// </summary>
    public static bool Flag(string name) => Get(name) == "1";

    public static int Int(string name, int fallback)
    {
        var v = Get(name);
        if (string.IsNullOrWhiteSpace(v)) return fallback;
        return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : throw new ArgumentException($"{name}={v} is not an integer");
    }

    public static double Double(string name, double fallback)
    {
        var v = Get(name);
        if (string.IsNullOrWhiteSpace(v)) return fallback;
        // The invariant culture with thousands separators reads "1,500.5" as 1500.5 whatever the
        // machine's locale.
        return double.TryParse(v, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var n)
            ? n
            : throw new ArgumentException($"{name}={v} is not a number");
    }
}
