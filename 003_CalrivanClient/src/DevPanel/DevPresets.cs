using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calrivan.Client.DevPanel;

public sealed class DevPresets
{
    private readonly string _folder;

    public DevPresets(string folder) => _folder = folder;

    /// <summary>preset names, ordinally sorted, so the combo box reads the same on every machine</summary>
    public IReadOnlyList<string> Names()
    {
        if (!Directory.Exists(_folder))
            return [];

        // Only top-level .json files count; the extension is dropped to give the name.
        return Directory.GetFiles(_folder, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .OrderBy(name => name, System.StringComparer.Ordinal)
            .ToList();
    }

    public string Save(string name, DevSettingValues values)
    {
        var safe = SafeName(name);
        Directory.CreateDirectory(_folder);
        // An existing preset with the same safe name is overwritten.
        File.WriteAllText(PathOf(safe), values.ToJson());
        return safe;
    }

    public System.Collections.Generic.IReadOnlyList<string> Load(string name, DevSettingValues values)
        => values.LoadJson(File.ReadAllText(PathOf(SafeName(name))));

    /// <summary>
    /// Sanitising again changes nothing for a name that is already safe, so Save and Load reach the
    /// same file.
    /// </summary>
    public string PathOf(string name) => Path.Combine(_folder, SafeName(name) + ".json");

    // Keep any letter or digit, whatever the script - names are the player's - and write only
    // what can't fail to become a filename.
    private static bool IsFileSafe(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_';

    public static string SafeName(string name)
    {
        // Example: " my preset! " trims to "my preset!", maps to "my-preset-", then trims to
        // "my-preset".
        var kept = new string(name.Trim().Select(c => IsFileSafe(c) ? c : '-').ToArray()).Trim('-');
        // An empty name, or one of only unsafe characters, becomes "preset".
        return kept.Length == 0 ? "preset" : kept;
    }
}
