using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

namespace Calrivan.Client.Capture;

/// <summary>
/// What a bookmark asks for: which scene, where the camera stands, what time (and so what light) and what
/// weather the manager is wound to, how many frames to let the scene relight before the shot, and whether to
/// hide the shell's panels so the world is all a reviewer sees.
///
/// Time is in GAME HOURS and weather by NAME — the two knobs are exactly what a bookmark means to a human
/// ("4 PM, light rain"), and both already exist as test seams on the manager (<c>time_ratio</c> /
/// <c>weather_set</c>).
/// </summary>
public sealed class Bookmark
{
    /// <summary>Where the camera goes after the scene reports ready. <see cref="OrthoSizeMetres"/> > 0 narrows
    /// the lens until the frame is THAT many metres wide — the whole point of a macro bookmark.</summary>
    public sealed class CameraSpec
    {
        /// <summary>
        /// Three components in metres; the default stands off on a diagonal, looking at the origin.
        /// </summary>
        [JsonPropertyName("position_m")]
        public double[] PositionMetres { get; set; } = { 12d, 8d, 12d };

        [JsonPropertyName("look_at_m")]
        public double[] LookAtMetres { get; set; } = { 0d, 0d, 0d };

        [JsonPropertyName("fov_deg")]
        public double FovDegrees { get; set; } = 50d;

        /// <summary>
        /// Left at 0, the camera stays perspective and uses FovDegrees.
        /// </summary>
        [JsonPropertyName("ortho_size_m")]
        public double OrthoSizeMetres { get; set; }
    }

    [JsonPropertyName("scene")]
    public string Scene { get; set; } = "res://main.tscn";

    [JsonPropertyName("camera")]
    public CameraSpec Camera { get; set; } = new();

    /// <summary>
    /// Hours on a 24-hour clock: 14 is 2 PM.
    /// </summary>
    [JsonPropertyName("time_of_day_h")]
    public double TimeOfDayHours { get; set; } = 14d;

    [JsonPropertyName("weather")]
    public string Weather { get; set; } = "clear";

    /// <summary>Frames to let the scene settle AFTER it reports ready — the light tweens towards its sun, so
    /// the first rendered frame would otherwise be caught mid-fade.</summary>
    [JsonPropertyName("warmup_frames")]
    public int WarmupFrames { get; set; } = 20;

    /// <summary>Hide the <c>ui/*</c> overlays, so the frame is the world and not the menus floating over it.</summary>
    [JsonPropertyName("hide_ui")]
    public bool HideUi { get; set; } = true;

    /// <summary>Loads <c>res://bookmarks/&lt;name&gt;.json</c>, or <c>null</c> when there is no such bookmark.
    /// Returning null rather than throwing keeps "render the OLD client" runnable: the same image outputs let
    /// this one stand next to a bookmark that does not exist in it yet, and the gap shows up as a blank frame
    /// instead of a crashed run.</summary>
    public static Bookmark? Load(string name)
    {
        string path = $"res://bookmarks/{name}.json";
        if (!FileAccess.FileExists(path))
            return null;
        // Properties absent from the file keep the defaults above. Malformed JSON throws rather
        // than returning null, and a file holding just "null" returns null.
        return JsonSerializer.Deserialize(FileAccess.GetFileAsString(path), BookmarkJson.Default.Bookmark);
    }
}
