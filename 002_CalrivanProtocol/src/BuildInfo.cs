namespace Calrivan.Protocol;

/// <summary>
/// The client's own version: the protocol number and the commit it was built from.
/// </summary>
public static class BuildInfo
{
    /// <summary>The wire protocol revision.</summary>
    public const int Protocol = 140;

    /// <summary>The commit embedded at build time, or "unknown".</summary>
    public static readonly string Commit = Read();

    /// <summary>
    /// The first HgCommit attribute with a non-empty value wins; empty ones are skipped. This runs
    /// once, when the type is first used.
    /// </summary>
    static string Read()
    {
        // The commit rides in an assembly metadata attribute; a build without one says so.
        foreach (System.Reflection.AssemblyMetadataAttribute key in System.Reflection.CustomAttributeExtensions.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>(typeof(BuildInfo).Assembly))
            if (key.Key == "HgCommit" && !string.IsNullOrEmpty(key.Value))
                return key.Value;
        // A build without the attribute reports "unknown".
        return "unknown";
    }
}
