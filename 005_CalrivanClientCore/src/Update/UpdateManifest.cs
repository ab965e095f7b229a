using System.Security.Cryptography;
using System.Text;
using Calrivan.Protocol;

namespace Calrivan.ClientCore.Update;

/// <summary>
/// A published build's manifest.txt: a first line <c>build {id}</c>, then one line per platform,
/// <c>{platform} {file} {size} {sha256} {root} {exe}</c>, fields split by spaces. manifest.sig
/// beside it is the release key's ECDSA P-256 / SHA-256 signature of those exact bytes, 64 bytes
/// (r then s).
/// </summary>
public sealed record UpdateManifest(string Build, IReadOnlyList<BuildFile> Files)
{
    /// <summary>The platform's download, or null when the build has none yet.</summary>
    public BuildFile? For(string platform)
    {
        foreach (var f in Files)
            if (f.Platform == platform) return f;
        return null;
    }

    /// <summary>True only when <paramref name="signature"/> is the release key's signature of
    /// <paramref name="manifest"/>. <paramref name="releaseKey"/> is the key's SubjectPublicKeyInfo;
    /// a key or signature that does not read is a failed check.</summary>
    public static bool Verify(byte[] releaseKey, byte[] manifest, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(releaseKey, out _);
            return key.VerifyData(manifest, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>The manifest the bytes hold, or null when a line does not read.</summary>
    public static UpdateManifest? Parse(byte[] utf8)
    {
        var lines = Encoding.UTF8.GetString(utf8).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0 || lines[0].Split(' ') is not ["build", var build] || !UpdateOffer.IsBuildId(build))
            return null;
        var files = new List<BuildFile>();
        foreach (var line in lines.AsSpan(1))
        {
            if (line.Split(' ', StringSplitOptions.RemoveEmptyEntries) is not [var platform, var file, var size, var sha, var root, var exe]
                || !long.TryParse(size, out long bytes) || bytes < 0)
                return null;
            files.Add(new BuildFile(platform, file, bytes, sha, root, exe));
        }
        return new UpdateManifest(build, files);
    }
}
