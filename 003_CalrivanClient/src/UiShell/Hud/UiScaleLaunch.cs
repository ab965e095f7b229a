using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Hud;

public static class UiScaleLaunch
{
    public const string ScreenScaleKey = "uiscreenscale";
    public const string BookmarkScreenScaleField = "screen_scale";
    private const string BookmarkPrefix = "--bookmark=";

    /// <summary>
    /// Builds the scale service. A launch value or a bookmark's field fixes the screen
    /// scale (<see cref="UiScaleService.FixedScreenScale"/>); ordinary play passes neither.
    /// </summary>
    public static UiScaleService Create(ISettingsStore settings,
        IReadOnlyDictionary<string, string> launchValues,
        IReadOnlyList<string> userArgs)
    {
        // Without an override, the service keeps the density it starts with.
        var scale = new UiScaleService(settings);
        if (ScreenScaleOverride(launchValues, userArgs) is { } fixedScale)
            scale.Density = UiScaleService.FixedScreenScale(fixedScale);
        return scale;
    }

    /// <summary>
    /// If the launch key is present but not a positive number, the result is null and the bookmark
    /// is not consulted.
    /// </summary>
    public static float? ScreenScaleOverride(IReadOnlyDictionary<string, string> launchValues,
        IReadOnlyList<string> userArgs)
    {
        // A launch value wins; a bookmark's standing default is the fallback.
        if (launchValues.TryGetValue(ScreenScaleKey, out var launched))
            return Positive(launched);
        return BookmarkScreenScale(userArgs);
    }

    /// <summary>
    /// The screen scale of the bookmark the launch names, if any: <c>screen_scale</c>,
    /// a positive number.
    /// </summary>
    private static float? BookmarkScreenScale(IReadOnlyList<string> userArgs)
    {
        foreach (string arg in userArgs)
        {
            // Only the first --bookmark= argument is used.
            if (!arg.StartsWith(BookmarkPrefix, StringComparison.Ordinal))
                continue;
            string name = arg[BookmarkPrefix.Length..];
            return BookmarkField("res://bookmarks/" + name + ".json");
        }
        return null;
    }

    private static float? BookmarkField(string path)
    {
        // A missing file means no scale, not an error.
        if (!FileAccess.FileExists(path))
            return null;
        return ScreenScaleIn(FileAccess.GetFileAsString(path));
    }

    /// <summary>
    /// Reads the field from bookmark text, on its own so it is testable without a file.
    /// A bookmark that is not valid JSON carries no scale.
    /// </summary>
    public static float? ScreenScaleIn(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return ScreenScaleField(document.RootElement);
        }
        catch (JsonException)
        {
            // Only parse errors are caught here.
            return null;
        }
    }

    private static float? ScreenScaleField(JsonElement root)
    {
        // Any other shape, such as an array root or a string "1.5", carries no scale.
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        if (!root.TryGetProperty(BookmarkScreenScaleField, out var element))
            return null;
        if (element.ValueKind != JsonValueKind.Number)
            return null;
        // TryGetSingle fails on a number it cannot read as a float, and a value it does read must
        // still pass the positive check.
        return element.TryGetSingle(out float value) ? Positive(value) : null;
    }

    // NumberStyles.Float also parses non-finite spellings; those are rejected below.
    private static float? Positive(string text) => float.TryParse(text,
        NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
        ? Positive(value)
        : null;

    /// <summary>
    /// Zero, negatives, NaN and infinities give null. For example, "1.25" yields 1.25, while "0"
    /// and "-2" yield null.
    /// </summary>
    private static float? Positive(float scale) =>
        float.IsFinite(scale) && scale > 0f ? scale : null;
}
