using System.Text;
using System.Text.Json;
using Calrivan.Protocol;

namespace Calrivan.ClientCore.Update;

/// <summary>What the start screen learns: this build is the latest, a newer one is published, or the
/// update server gave no usable answer.</summary>
public enum StartCheckState : byte { UpToDate, Newer, Unreachable }

/// <param name="Build">The newest published build id, for every state but
/// <see cref="StartCheckState.Unreachable"/> (there is nothing to name).</param>
/// <param name="Detail">The text the game writes under the panel.</param>
public sealed record StartCheckResult(StartCheckState State, string? Build, string Detail)
{
    /// <summary>Newer than this is refused at the start screen. Unreachable
    /// is not: there is nothing to prefer over what is on disk.</summary>
    public bool BlocksPlay => State == StartCheckState.Newer;
}

/// <summary>
/// Asks the update server for latest.json and compares the build it names
/// with the one running.
/// </summary>
public static class StartCheck
{
    /// <summary>The file under the update URL that names the newest
    /// published build.</summary>
    public const string FileName = "latest.json";

    public const string DefaultUrl = "https://downloads.example";

    /// <summary>The largest latest.json accepted.</summary>
    public const int MaxBytes = 4096;

    /// <summary>How long the start screen waits for the update server before
    /// reporting UNREACHABLE.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    /// <summary>The build id in latest.json, or null when there is none.
    /// A build named <c>unknown</c> (a local build) counts as none.</summary>
    public static string? ParseBuild(ReadOnlySpan<byte> json)
    {
        // Empty or oversized input is rejected before any parsing.
        if (json.Length > MaxBytes || json.Length == 0) return null;
        try
        {
            // JsonDocument.Parse takes memory rather than a span, so the bytes are copied here.
            using var doc = JsonDocument.Parse(json.ToArray());
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("build", out var b) ||
                b.ValueKind != JsonValueKind.String) return null;
            var build = b.GetString();
            // A well-formed id can still be "unknown", so that name is checked separately after
            // IsBuildId.
            return build is not null && UpdateOffer.IsBuildId(build) && build != "unknown"
                ? build : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Builds are compared only for equality: any published id other than the current one gives
    /// Newer.
    /// </summary>
    public static StartCheckResult Compare(string? published, string current) => published is null
        ? new(StartCheckState.Unreachable, null, "latest.json names no valid build")
        : published == current
            ? new(StartCheckState.UpToDate, published, $"build {current} is the latest")
            : new(StartCheckState.Newer, published, $"build {published} is published, this is {current}");

    /// <summary>latest.json under the update URL. Only https is accepted, or
    /// http on loopback.</summary>
    public static Uri? LatestUri(string url) =>
        Uri.TryCreate(url.TrimEnd('/') + "/" + FileName, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp && u.IsLoopback) ? u : null;

    /// <summary>Asks the update server what is published and compares it to
    /// <paramref name="current"/>. A failed request does not throw: no
    /// answer, a 404, an oversized response or a timeout is UNREACHABLE,
    /// reported as it stands.
    ///
    /// <para>The caller owns the host's lifetime: the start screen lives for
    /// seconds, and its token dying is what ends the request.</para></summary>
    public static async Task<StartCheckResult> RunAsync(
        HttpClient http, string url, string current, CancellationToken ct = default)
    {
        if (LatestUri(url) is not { } uri)
            return Unreachable("update server URL invalid");
        // The linked source ends the request either when the caller cancels or when Timeout
        // elapses.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            // GetAsync with no completion option is ResponseContentRead:
            // awaited, the body is already in memory and disposing the
            // response can cost nothing. The 4096-byte read is belt and
            // braces; Content-Length already settled it.
            using var rsp = await http.GetAsync(uri, cts.Token).ConfigureAwait(false);
            if (!rsp.IsSuccessStatusCode)
                return Unreachable($"{(int)rsp.StatusCode} from {uri.Host}{uri.AbsolutePath}");
            // A missing Content-Length makes this pattern false, so such answers fall through to
            // the bounded read below.
            if (rsp.Content.Headers.ContentLength is > MaxBytes)
                return Unreachable($"answer from {uri.Host} over {MaxBytes} bytes");

            await using var stream = await rsp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            // One byte more than MaxBytes tells an answer of exactly 4096 bytes apart from a
            // longer one: reading 4097 means it is too large.
            var buf = new byte[MaxBytes + 1];
            var n = 0;
            while (n < buf.Length)
            {
                var got = await stream.ReadAsync(buf.AsMemory(n), cts.Token).ConfigureAwait(false);
                if (got == 0) break;
                n += got;
            }
            if (n > MaxBytes)
                return Unreachable($"{uri.Host} streamed more than {MaxBytes} bytes");

            if (ParseBuild(buf.AsSpan(0, n)) is not { } published)
                return Unreachable($"{uri.Host} names no build");
            return Compare(published, current);
        }
        catch (HttpRequestException ex)
        {
            return Unreachable($"{uri.Host} did not answer ({ex.Message})");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Unreachable($"{uri.Host} timed out after {Timeout.TotalSeconds:0} s");
        }

        static StartCheckResult Unreachable(string why) => new(StartCheckState.Unreachable, null, why);
    }
}
