using System;
using System.Collections.Generic;
using System.Reflection;

namespace Calrivan.Client.Update;

/// <summary>The key a build's updates are signed with, stamped at export as assembly metadata. A build without the
/// stamp has no key, and the downloader refuses every update: such a build is updated by hand.</summary>
public static class ReleaseKey
{
    /// <summary>The assembly-metadata key the base64 public key is stamped under.</summary>
    public const string MetadataKey = "HgReleaseKey";

    public static byte[]? Embedded { get; } = Of(typeof(ReleaseKey).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>());

    /// <summary>The first stamped key that reads as base64, or null.</summary>
    private static byte[]? Of(IEnumerable<AssemblyMetadataAttribute> metadata)
    {
        foreach (var a in metadata)
            if (a.Key == MetadataKey && !string.IsNullOrEmpty(a.Value))
                try { return Convert.FromBase64String(a.Value); }
                catch (FormatException) { return null; }
        return null;
    }
}
