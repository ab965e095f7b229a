using System.Reflection;

namespace Calrivan.ClientCore.Update;

/// <summary>
/// How this client learns of its own updates. A store build must never replace its own files, as
/// the store owns them; every other build may update itself.
///
/// The value is stamped per artefact as assembly metadata: Friend for direct builds, Steam for the
/// Steam builds. A missing stamp reads as Friend.
/// </summary>
public static class Distribution
{
    /// <summary>
    /// SelfUpdates compares these exactly and case-sensitively. Only "steam" turns self-updating
    /// off.
    /// </summary>
    public const string Friend = "friend";
    public const string Steam = "steam";

    /// <summary>The assembly-metadata key we stamp and read.</summary>
    public const string MetadataKey = "HgDist";

    /// <summary>
    /// Pure fold, so it can be tested without app metadata: the first non-empty stamped value wins,
    /// an empty value is no stamp, and no stamp at all reads as Friend.
    /// </summary>
    public static string Of(IEnumerable<AssemblyMetadataAttribute> metadata)
    {
        // Both the key and the value are matched exactly. A later stamp under the same key is
        // ignored.
        foreach (var a in metadata)
            if (a.Key == MetadataKey && !string.IsNullOrEmpty(a.Value)) return a.Value;
        return Friend;
    }

    /// <summary>Anything but steam self-updates. Fail open to friend.</summary>
    public static bool SelfUpdates(string dist) => dist != Steam;

    /// <summary>This running assembly's stamp.</summary>
    public static string Current { get; } = Of(typeof(Distribution).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>());
}
