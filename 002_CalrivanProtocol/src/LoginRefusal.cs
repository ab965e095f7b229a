using System.Globalization;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// A refused login or a kick that names its reason: the tag and, when the door opens again, that time, as
/// <see cref="RefusalData"/> carries them; and the line a player reads for one.
/// </summary>
public static class LoginRefusal
{
    public static bool TryRead(ReadOnlySpan<byte> data, out string tag, out DateTimeOffset? reopens)
        => RefusalData.TryRead(data, out tag, out reopens);

    /// <summary>The same tag always gives the same line, so a caller can compare against one.</summary>
    public static string Describe(string tag, DateTimeOffset? reopens = null)
        => reopens is { } at
            ? "refused: " + tag + " until " + at.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC"
            : "refused: " + tag;

    /// <summary>The tag a kick's data names, or null when the data is not a refusal.</summary>
    public static string? KickReason(ReadOnlySpan<byte> data)
        => TryRead(data, out var tag, out _) ? tag : null;
}
