using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// Which monster breed makes which monster sound. Each breed belongs to one
/// family, and a family maps battle event IDs to its own voice for them.
/// `Parse` refuses a breed whose family is not in the file.
/// </summary>
public sealed class MonsterVoices
{
    /// <summary>A client with no voices data: every breed resolves to the plain event id.</summary>
    public static readonly MonsterVoices None = new();

    readonly Dictionary<string, string> _species = new(StringComparer.Ordinal);
    readonly Dictionary<string, Dictionary<string, string>> _families = new(StringComparer.Ordinal);

    /// <summary>The breed -> family table.</summary>
    public IReadOnlyDictionary<string, string> Species => _species;

    /// <summary>Every event a family's breeds carry a voice for.</summary>
    public IEnumerable<string> VoicedEvents()
    {
        // A voice shared by several families is yielded once per family; nothing removes repeats.
        foreach (var family in _families.Values)
            foreach (var eventId in family.Values)
                yield return eventId;
    }

    /// <summary>Map a battle event to the sound <paramref name="species"/> makes.
    /// An event the breed carries no voice for falls back to its own id.</summary>
    public string Resolve(string eventId, string? species)
    {
        // A null species, or one not in the table, plays the plain event id; None always takes
        // this path.
        if (species is null || !_species.TryGetValue(species, out var family)) return eventId;
        // The indexer cannot miss, because Parse only stores a breed whose family it has already
        // stored.
        return _families[family].GetValueOrDefault(eventId, eventId);
    }

    public static MonsterVoices Parse(JsonElement voices)
    {
        var parsed = new MonsterVoices();

        // Families are read before species so the check below can see every family; a repeated
        // family name keeps the later object.
        foreach (var family in voices.GetProperty("families").EnumerateObject())
        {
            var events = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in family.Value.EnumerateObject())
                events[e.Name] = e.Value.GetString() ??
                    throw new FormatException($"voices {family.Name}: null event");
            parsed._families[family.Name] = events;
        }

        foreach (var s in voices.GetProperty("species").EnumerateObject())
        {
            var family = s.Value.GetString() ?? "";
            if (!parsed._families.ContainsKey(family))
                throw new FormatException($"voices: species {s.Name} has unknown family {family}");
            // A repeated breed keeps the later family.
            parsed._species[s.Name] = family;
        }
        return parsed;
    }
}
