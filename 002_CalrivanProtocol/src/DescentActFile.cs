/*
 * Turns an act JSON file into a DescentAct. Parse checks the version and range-checks every
 * number, while content ids must pass ContentId.IsValid. Kit ids must be unique, as must pool and
 * roster entries. Load wraps Parse: it finds the arena file named by the run recipe, plus the card
 * file when one is named, searching from the act file's directory through DungeonFile.Find. Each
 * found file is loaded into a copy of the act, so Parse by itself leaves those files unloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

// One act of the descent: the level it begins at, the kits, the roster, the scaling and the run.

internal static class DescentActFile
{
    public const string Act1Path = "data/descent/act1.json";
    /// <summary>
    /// Serves both as the per-mille cap on scaling values and as the factor applied to bleed_out_s,
    /// so 30 becomes 30000.
    /// </summary>
    private const int MaxPerPlayerPerMille = 1000;
    /// <summary>
    /// Floor for the solo health per-mille values; the range is 500 to 1000.
    /// </summary>
    private const int MinSoloPerMille = 500;

    /// <summary>
    /// If the full path has no directory, the search starts at ".". A missing arena file, or a card
    /// file that is named but not found, throws FileNotFoundException.
    /// </summary>
    public static DescentAct Load(string path)
    {
        var act = Parse(File.ReadAllBytes(path));
        var above = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        var file = DungeonFile.Find(act.Run.Arenas, new[] { above });
        act = act with
        {
            Arenas = DescentArenas.Load(file
                ?? throw new FileNotFoundException($"descent act: no arena file {act.Run.Arenas} above {path}"))
        };
        if (act.Run.Cards is { } cardsName)
        {
            var cards = DungeonFile.Find(cardsName, new[] { above })
                ?? throw new FileNotFoundException($"descent act: no card file {cardsName} above {path}");
            act = act with { Cards = DescentCards.Load(cards) };
        }
        return act;
    }

    /// <summary>
    /// Version must be exactly 1, and it is checked before any other field. Range is inclusive at
    /// both ends, so act takes 1 to 4 and level 1 to 50.
    /// </summary>
    public static DescentAct Parse(ReadOnlySpan<byte> utf8)
    {
        var reader = new Utf8JsonReader(utf8);
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (root.GetProperty("version").GetInt32() != 1)
            throw new FormatException("descent act: version must be 1");

        var dungeon = Id(root, "dungeon", "dungeon");
        var scaling = root.GetProperty("scaling");
        var act = new DescentAct(
            Range(root, "act", 1, 4),
            dungeon,
            Range(root, "level", 1, 50),
            Range(root, "gear_tier", 1, 5),
            Range(root, "sparks", 0, 10),
            Range(root, "second_winds", 0, 10),
            Range(root, "bleed_out_s", 1, 120) * MaxPerPlayerPerMille,
            Kits(root, "families"),
            Kits(root, "weights"),
            Roster(root),
            new DescentScaling(
                Range(scaling, "pack_extra_from", 1, 16),
                Range(scaling, "health_per_player", 0, MaxPerPlayerPerMille),
                Range(scaling, "boss_health_per_player", 0, MaxPerPlayerPerMille))
            {
                BossExtraPatternFrom = Range(scaling, "boss_extra_pattern_from", 2, 5),
                SoloPackLess = Range(scaling, "solo_pack_less", 0, 16),
                SoloHealthPerMille = Range(scaling, "solo_health_per_mille", MinSoloPerMille, MaxPerPlayerPerMille),
                SoloBossHealthPerMille =
                    Range(scaling, "solo_boss_health_per_mille", MinSoloPerMille, MaxPerPlayerPerMille)
            })
        {
            // "objectives" and "route" are optional and stay null when absent.
            StandPercent = Range(root, "stand_percent", 1, 100),
            Levels = Range(root, "levels", 1, 20),
            LevelTier = Id(root, "level_tier", "level_tier"),
            Run = RunRecipe(root.GetProperty("run")),
            Objectives = root.TryGetProperty("objectives", out var objectives)
                ? DescentObjectiveFile.Parse(objectives) : null,
            Route = root.TryGetProperty("route", out var route)
                ? DescentRouteFile.Parse(route) : null,
            Economy = Id(root, "economy", "economy"),
        };

        // Kits accepts an empty array, so an empty families or weights list is rejected here,
        // after the whole act is built.
        if (act.Families.Count == 0 || act.Weights.Count == 0)
            throw new FormatException("descent act: at least one family and one weight");
        return act;
    }

    /// <summary>
    /// Pool ids must be non-empty and unique but are not checked as content ids. "boss" is
    /// optional, and a JSON null there also gives null. "cards", when present, must be a non-empty
    /// string.
    /// </summary>
    private static DescentRunRecipe RunRecipe(JsonElement run)
    {
        var pool = new List<string>();
        foreach (var e in run.GetProperty("pool").EnumerateArray())
        {
            var id = e.GetString() ?? "";
            if (id.Length == 0 || pool.Contains(id))
                throw new FormatException($"descent act: run pool '{id}' is empty or named twice");
            pool.Add(id);
        }
        var boss = run.TryGetProperty("boss", out var boss_) ? boss_.GetString() : null;
        return new DescentRunRecipe(
            Text(run, "arenas"), Range(run, "arenas_per_level", 1, 6), pool,
            Text(run, "landing"), Text(run, "stair"), boss)
        { Cards = run.TryGetProperty("cards", out _) ? Text(run, "cards") : null };
    }

    private static string Text(JsonElement e, string key)
    {
        var v = e.GetProperty(key).GetString();
        return v is { Length: > 0 } ? v : throw new FormatException($"descent act: run {key} is empty");
    }

    /// <summary>
    /// A kit id must be non-empty and unique within its list. Each item must be a valid content id,
    /// and every kit needs at least one item.
    /// </summary>
    private static List<DescentKit> Kits(JsonElement root, string key)
    {
        var kits = new List<DescentKit>();
        foreach (var obj in root.GetProperty(key).EnumerateArray())
        {
            var id = obj.GetProperty("id").GetString() ?? "";
            if (id.Length == 0 || kits.Exists(k => k.Id == id))
                throw new FormatException($"descent act: {key} '{id}' is empty or named twice");
            var items = new List<string>();
            foreach (var item in obj.GetProperty("items").EnumerateArray())
                items.Add(Valid(item.GetString(), $"{key} '{id}'"));
            if (items.Count == 0)
                throw new FormatException($"descent act: {key} '{id}' has no items");
            kits.Add(new DescentKit(id, items));
        }
        return kits;
    }

    /// <summary>
    /// Ordinal ordering fixes iteration to the species ids' ordinal order. TryAdd failing means the
    /// species was already listed.
    /// </summary>
    private static SortedDictionary<string, int> Roster(JsonElement root)
    {
        var roster = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in root.GetProperty("roster").EnumerateArray())
        {
            var species = Id(e, "species", "roster");
            if (!roster.TryAdd(species, Range(e, "level", 1, 50)))
                throw new FormatException($"descent act: roster names '{species}' twice");
        }
        return roster;
    }

    private static string Id(JsonElement e, string key, string where) =>
        Valid(e.GetProperty(key).GetString(), where);

    private static string Valid(string? id, string where)
    {
        if (id is null || !ContentId.IsValid(id))
            throw new FormatException($"descent act: {where}: '{id}' is not <pack>:<name>");
        return id;
    }

    /// <summary>
    /// GetInt32 throws on a non-integer value before the range test.
    /// </summary>
    private static int Range(JsonElement e, string key, int min, int max)
    {
        var v = e.GetProperty(key).GetInt32();
        if (v < min || v > max)
            throw new FormatException($"descent act: {key} is {min} to {max}");
        return v;
    }
}
