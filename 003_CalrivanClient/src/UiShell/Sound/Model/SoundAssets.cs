using System.Linq;

namespace Calrivan.Client.UiShell.Sound.Model;

/// <summary>
/// Where the UI sound samples live — every cue's streams are expected under
/// <c>audio/ui</c>.
/// </summary>
public static class SoundAssets
{
    /// <summary>The folder under <c>res://</c> the streams are expected in.</summary>
    public const string Folder = "audio/ui";

    /// <summary>The stream extension.</summary>
    public const string Extension = ".ogg";

    /// <summary>The resource manifest key for a stream id — the <c>res://</c> name minus its scheme.</summary>
    public static string ManifestKey(string streamId)
    {
        // Null, empty or whitespace ids throw before any key is built.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(streamId);
        // For example, stream id "tick" gives "audio/ui/tick.ogg".
        return $"{Folder}/{streamId}{Extension}";
    }

    /// <summary>
    /// The cue streams that can play in a build (ADR 0043): the file exists
    /// AND the resource manifest lists it. The I/O checks are passed in; the
    /// gate logic is this pure function.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Playable(
        SoundCue cue, System.Func<string, bool> fileExists, System.Func<string, bool> listed)
    {
        System.ArgumentNullException.ThrowIfNull(cue);
        System.ArgumentNullException.ThrowIfNull(fileExists);
        System.ArgumentNullException.ThrowIfNull(listed);
        // This keeps the cue's stream order and may be empty. It materialises now, so the checks
        // run once per call.
        return cue.Streams.Select(ManifestKey)
            .Where(key => CanPlay(key, fileExists, listed))
            .ToArray();
    }

    private static bool CanPlay(string key, System.Func<string, bool> fileExists,
        System.Func<string, bool> listed) =>
        fileExists(key) && listed(key);
}
