/*
 * Stages a published build in a fixed order that the code depends on. StageAsync refuses early
 * when there is no key, when the build id is bad or when the offer is the running build. It then
 * fetches the manifest and its signature with hard size caps, verifies the signature before
 * parsing anything, and picks this platform's entry. The archive is streamed into a .part file
 * while it is hashed, renamed, unpacked into a fresh folder and checked for its executable. Send,
 * GetSmall and Download share the one HttpClient, and every network or verification failure
 * reaches the caller as UpdateRefusedException.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Net.Http;
using System.Security.Cryptography;
using Calrivan.Protocol;

namespace Calrivan.ClientCore.Update;

/// <summary>
/// Fetches a published build and stages it, verifying as it goes:
/// the manifest signature first (<see cref="UpdateManifest.Verify"/>), then
/// the archive's SHA-256 and size against the copy that signature vouches
/// for, and only then unpacks.
/// </summary>
public sealed class UpdateDownloader
{
    readonly HttpClient http;
    readonly byte[] releaseKey;

    public UpdateDownloader(HttpClient http, byte[] releaseKey)
    {
        this.http = http;
        this.releaseKey = releaseKey;
    }

    /// <summary>
    /// Downloads and verifies the offered build, staging it under
    /// <paramref name="stagingRoot"/>/{build}/. Progress strings name the
    /// step in progress, for the update panel.
    /// </summary>
    public async Task<StagedBuild> StageAsync(
        UpdateOffer offer, string platform, string stagingRoot,
        Action<string>? progress = null, CancellationToken ct = default)
    {
        // Without a key no signature can be checked, so nothing is fetched at all.
        if (releaseKey is null)
            throw new UpdateRefusedException("this build has no release key; update by hand");
        if (!UpdateOffer.IsBuildId(offer.Build))
            throw new UpdateRefusedException($"refused: bad build id '{offer.Build}'");
        if (offer.Build == BuildInfo.Commit)
            throw new UpdateRefusedException($"the server offers build {offer.Build}, which this already is");

        var baseUri = BaseUri(offer.Url, offer.Build);

        progress?.Invoke($"checking build {offer.Build}");
        // The manifest is capped at 16 << 10 = 16384 bytes and the signature at 64 bytes; GetSmall
        // refuses anything larger before either reaches Verify.
        var manifestBytes = await GetSmall(new Uri(baseUri, "manifest.txt"), 16 << 10, ct).ConfigureAwait(false);
        var signature = await GetSmall(new Uri(baseUri, "manifest.sig"), 64, ct).ConfigureAwait(false);
        // Verification comes before UpdateManifest.Parse, so parsing only ever sees bytes the
        // release key has vouched for.
        if (!UpdateManifest.Verify(releaseKey, manifestBytes, signature))
            throw new UpdateRefusedException("refused: the update is unsigned or tampered (manifest signature)");
        var manifest = UpdateManifest.Parse(manifestBytes)
            ?? throw new UpdateRefusedException("refused: malformed manifest");
        // A correctly signed manifest for a different build cannot be served under this build id.
        if (manifest.Build != offer.Build)
            throw new UpdateRefusedException(
                $"refused: the manifest is for build {manifest.Build}, the server wants {offer.Build}");
        var file = manifest.For(platform)
            ?? throw new UpdateRefusedException($"build {offer.Build} has no {platform} download yet");

        Directory.CreateDirectory(stagingRoot);
        var zip = Path.Combine(stagingRoot, offer.Build + ".zip");
        // The download goes to a .part file and is renamed only after Download has matched size
        // and hash, so a .zip at this path has passed both checks.
        var part = zip + ".part";
        await Download(new Uri(baseUri, file.File), part, file, progress, ct).ConfigureAwait(false);
        File.Move(part, zip, overwrite: true);

        var dest = Path.Combine(stagingRoot, offer.Build);
        // Clearing the folder first stops files left by an earlier attempt from mixing with this
        // build.
        if (Directory.Exists(dest)) Directory.Delete(dest, recursive: true);
        progress?.Invoke("unpacking");
        try
        {
            await ZipFile.ExtractToDirectoryAsync(zip, dest, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new UpdateRefusedException($"update failed: could not unpack ({ex.Message})");
        }
        File.Delete(zip);

        var root = Path.Combine(dest, file.Root);
        // The manifest writes the executable path with '/' separators; they are converted to this
        // platform's separator.
        var exe = Path.Combine(root, file.Exe.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(exe))
            throw new UpdateRefusedException($"refused: the download has no {file.Exe}");
        return new StagedBuild(file, root, exe);
    }

    /// <summary>Where a build's files live: the update URL, with the
    /// build id as a path component. Accepts an http URL only on
    /// loopback.</summary>
    internal static Uri BaseUri(string url, string build)
    {
        if (!Uri.TryCreate(url.TrimEnd('/') + "/" + build + "/", UriKind.Absolute, out var u) ||
            !(u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
            throw new UpdateRefusedException($"refused: update URL '{url}' is not https");
        return u;
    }

    async Task<byte[]> GetSmall(Uri uri, int max, CancellationToken ct)
    {
        using var rsp = await Send(uri, ct).ConfigureAwait(false);
        await using var stream = await rsp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One byte beyond max separates "exactly max" from "too large": with max 64, a 65th byte
        // read makes n 65 and the file is refused.
        var buf = new byte[max + 1];
        var n = 0;
        while (n < buf.Length)
        {
            var got = await stream.ReadAsync(buf.AsMemory(n), ct).ConfigureAwait(false);
            if (got == 0) break;
            n += got;
        }
        if (n > max) throw new UpdateRefusedException($"refused: {uri.Segments[^1]} is too large");
        return buf.AsSpan(0, n).ToArray();
    }

    async Task Download(Uri uri, string path, BuildFile file, Action<string>? progress, CancellationToken ct)
    {
        using var rsp = await Send(uri, ct).ConfigureAwait(false);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        var lastPercent = -1;
        await using (var stream = await rsp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buf = new byte[80 * 1024];
            for (;;)
            {
                var n = await stream.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false);
                if (n == 0) break;
                total += n;
                // Bytes past the declared size are neither hashed nor written, and because total
                // now exceeds Size the check after the loop refuses the file. With a Size of 0,
                // the first byte read already ends the loop, so the division below is never
                // reached.
                if (total > file.Size) break;
                hash.AppendData(buf, 0, n);
                await fs.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                // Example: Size 200 and total 50 give 25 %; progress fires only when this
                // whole-number percent changes.
                var percent = (int)(total * 100 / file.Size);
                if (percent != lastPercent) progress?.Invoke($"downloading {percent} %");
                lastPercent = percent;
            }
        }

        // The comparison is against lowercase hex, so the manifest's Sha256 must be written in
        // lowercase to match.
        if (total != file.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
        {
            File.Delete(path);
            throw new UpdateRefusedException("refused: the download does not match its signed SHA-256 (tampered or cut off)");
        }
    }

    async Task<HttpResponseMessage> Send(Uri uri, CancellationToken ct)
    {
        HttpResponseMessage rsp;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed by the
            // caller, who also disposes the response.
            rsp = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new UpdateRefusedException($"update failed: {uri.Host} did not answer ({ex.Message})");
        }
        if (!rsp.IsSuccessStatusCode)
        {
            // A failed response never reaches the caller, so it is disposed here before the throw.
            rsp.Dispose();
            throw new UpdateRefusedException($"update failed: {uri.AbsolutePath} answered {(int)rsp.StatusCode}");
        }
        return rsp;
    }
}

/// <summary>A build staged and verified: the manifest's file entry, the unpacked root and the
/// executable to start.</summary>
public sealed record StagedBuild(BuildFile File, string Root, string ExePath);

/// <summary>An update refused or failed; the message is shown to the player as it stands.</summary>
public sealed class UpdateRefusedException(string message) : Exception(message);
