/*
 * Reads typed values out of a def's JSON element for module parsers and turns every wrong shape
 * into a SimFormatException that names the field. Required readers go through Field, which fails
 * on a missing key. Each defaulting overload tests only whether the key is present, so a present
 * key with a value of the wrong kind, JSON null included, still throws instead of falling back.
 * Enum readers map snake_case text to members through a per-type table built once from SnakeCase.
 * The array readers return read-only copies.
 */
using System.Text;
using System.Text.Json;

namespace Obririx.Sim.Kernel;

/// <summary>Helpers for module-author def parsers: strict field readers
/// (unknown keys fail loudly, docs/sim-kernel.md §5) and the snake_case↔enum-name
/// convention (`NonCombative` ↔ "non_combative").</summary>
public static class DefJson
{
    /// <summary>Throws unless <paramref name="e"/> is an object whose keys are
    /// all within <paramref name="fields"/>.</summary>
    public static void Only(JsonElement e, params string[] fields)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw new SimFormatException("def must be an object");
        // Names match by ordinal equality, so "Name" does not satisfy "name". An empty object
        // passes, and an empty fields list rejects any key.
        foreach (var p in e.EnumerateObject())
            if (Array.IndexOf(fields, p.Name) < 0)
                throw new SimFormatException(
                    $"unknown field '{p.Name}' (known: {string.Join(", ", fields)})");
    }

    public static string Str(JsonElement e, string name) =>
        Field(e, name) is { ValueKind: JsonValueKind.String } v
            ? v.GetString()! : throw new SimFormatException($"field '{name}' must be a string");

    public static long Long(JsonElement e, string name)
    {
        if (Field(e, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n))
            return n;
        throw new SimFormatException($"field '{name}' must be an integer");
    }

    public static long Long(JsonElement e, string name, long dflt) =>
        e.TryGetProperty(name, out _) ? Long(e, name) : dflt;

    public static int Int(JsonElement e, string name)
    {
        var v = Long(e, name);
        // 3000000000 passes Long but exceeds int.MaxValue (2147483647), so it is rejected here
        // instead of wrapping in the cast below.
        if (v is < int.MinValue or > int.MaxValue)
            throw new SimFormatException($"field '{name}' out of int range");
        return (int)v;
    }

    public static int Int(JsonElement e, string name, int dflt) =>
        e.TryGetProperty(name, out _) ? Int(e, name) : dflt;

    public static string? OptStr(JsonElement e, string name) =>
        e.TryGetProperty(name, out _) ? Str(e, name) : null;

    public static string Str(JsonElement e, string name, string dflt) =>
        OptStr(e, name) ?? dflt;

    public static bool Bool(JsonElement e, string name) =>
        Field(e, name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new SimFormatException($"field '{name}' must be true or false"),
        };

    public static bool Bool(JsonElement e, string name, bool dflt) =>
        e.TryGetProperty(name, out _) ? Bool(e, name) : dflt;

    public static T Enum<T>(JsonElement e, string name) where T : struct, Enum
    {
        var v = Str(e, name);
        // For a member NonCombative the only accepted text is "non_combative". Lookup is ordinal,
        // so "NonCombative" fails and the error lists the allowed names.
        return EnumNames<T>.Map.TryGetValue(v, out var m) ? m
            : throw new SimFormatException(
                $"field '{name}': unknown value '{v}' (allowed: {EnumNames<T>.Allowed})");
    }

    public static T Enum<T>(JsonElement e, string name, T dflt) where T : struct, Enum =>
        e.TryGetProperty(name, out _) ? Enum<T>(e, name) : dflt;

    /// <summary>Optional enum: null when absent (for "inherit from a parent"
    /// def fields, docs/sim-kernel.md §5).</summary>
    public static T? OptEnum<T>(JsonElement e, string name) where T : struct, Enum =>
        e.TryGetProperty(name, out _) ? Enum<T>(e, name) : null;

    /// <summary>snake_case for PascalCase enum members: "NonCombative" →
    /// "non_combative".</summary>
    public static string SnakeCase(string pascal)
    {
        var sb = new StringBuilder(pascal.Length + 4);
        for (var i = 0; i < pascal.Length; i++)
        {
            var c = pascal[i];
            // Only ASCII A–Z start a new word: each one gets an underscore unless it comes first,
            // and adding 32 makes it lowercase. Digits and other characters pass through
            // unchanged.
            if (c is >= 'A' and <= 'Z')
            {
                if (i > 0) sb.Append('_');
                sb.Append((char)(c + 32));
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The runtime builds one Map and Allowed per enum type on first use and reuses them
    /// afterwards.
    /// </summary>
    private static class EnumNames<T> where T : struct, Enum
    {
        /// <summary>
        /// Build assigns Allowed through its out parameter during Map's initializer. Allowed has no
        /// initializer of its own; giving it one would overwrite that value.
        /// </summary>
        public static readonly Dictionary<string, T> Map = Build(out Allowed);
        public static readonly string Allowed;

        private static Dictionary<string, T> Build(out string allowed)
        {
            var d = new Dictionary<string, T>(StringComparer.Ordinal);
            var names = new List<string>();
            foreach (var v in System.Enum.GetValues<T>())
            {
                var n = SnakeCase(v.ToString());
                // A value shared by two members renders to the same name, so TryAdd keeps one
                // entry and the allowed list shows it once.
                if (d.TryAdd(n, v)) names.Add(n);
            }
            allowed = string.Join(", ", names);
            return d;
        }
    }

    public static IReadOnlyList<string> Strs(JsonElement e, string name)
    {
        if (Field(e, name) is not { ValueKind: JsonValueKind.Array } a)
            throw new SimFormatException($"field '{name}' must be an array of strings");
        var list = new List<string>();
        // One bad element rejects the whole field. An empty array gives an empty list.
        foreach (var v in a.EnumerateArray())
            list.Add(v.ValueKind == JsonValueKind.String ? v.GetString()!
                : throw new SimFormatException($"field '{name}' must be an array of strings"));
        // Copy returns null only for null input, so the ! holds. The caller gets a read-only array
        // copy, not this list.
        return FrozenList.Copy(list)!;
    }

    public static IReadOnlyList<long> Longs(JsonElement e, string name)
    {
        if (Field(e, name) is not { ValueKind: JsonValueKind.Array } a)
            throw new SimFormatException($"field '{name}' must be an array of integers");
        var list = new List<long>();
        foreach (var v in a.EnumerateArray())
            list.Add(v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n
                : throw new SimFormatException($"field '{name}' must be an array of integers"));
        return FrozenList.Copy(list)!;
    }

    /// <summary>
    /// Every required reader goes through this, so a missing key reports "missing field" before any
    /// check of the value's kind.
    /// </summary>
    private static JsonElement Field(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v
            : throw new SimFormatException($"missing field '{name}'");
}
