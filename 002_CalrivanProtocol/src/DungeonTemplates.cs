/*
 * Holds the room templates from one templates file, in file order in All and by id in a
 * dictionary, and rejects a repeated id. Parse checks that the version is 1 before reading any
 * template, and Find looks upward from a given file's directory.
 */
namespace Calrivan.Protocol;

using System.Text.Json;

/// The room templates a dungeon file places by id, read from data/dungeons/templates.json.
internal sealed class DungeonTemplates
{
    public const string Path = "data/dungeons/templates.json";

    private readonly Dictionary<string, RoomTemplate> _byId;

    public IReadOnlyList<RoomTemplate> All { get; }

    private DungeonTemplates(List<RoomTemplate> all)
    {
        All = all;
        // Ids are compared ordinally, so ids that differ only by case are different templates.
        _byId = new Dictionary<string, RoomTemplate>(StringComparer.Ordinal);
        foreach (var t in all)
            if (!_byId.TryAdd(t.Id, t)) throw new FormatException("room template " + t.Id + " is listed twice");
    }

    /// <summary>
    /// A missing id throws FormatException, like the dungeon reader's other dangling references.
    /// </summary>
    public RoomTemplate this[string id] => _byId.TryGetValue(id, out var t)
        ? t
        : throw new FormatException("no room template " + id);

    public static DungeonTemplates Load(string path) => Parse(File.ReadAllBytes(path));

    public static string? Find(string from)
    {
        // The search starts at the directory holding from, made absolute first, and a root path
        // falls back to ".". System.IO.Path is spelled out because this class's Path constant
        // hides it.
        for (var d = new DirectoryInfo(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(from)) ?? "."); d != null; d = d.Parent)
        {
            var candidate = System.IO.Path.Combine(d.FullName, Path);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    public static DungeonTemplates Parse(ReadOnlySpan<byte> utf8)
    {
        var reader = new Utf8JsonReader(utf8);
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        var version = root.GetProperty("version").GetInt32();
        if (version != 1) throw new FormatException($"room templates version {version}, expected 1");

        var list = new List<RoomTemplate>();
        foreach (var t in root.GetProperty("templates").EnumerateArray()) list.Add(RoomTemplate.Read(t));
        return new DungeonTemplates(list);
    }

    /// <summary>
    /// The eight point-list keys, in the same order the dungeon reader passes them to Points.
    /// </summary>
    internal static readonly string[] PointKeys =
        ["lanterns", "vents", "brand_hearths", "rest_hearths", "exits",
         "tar_barrels", "rot_floors", "flood_floors"];
}
