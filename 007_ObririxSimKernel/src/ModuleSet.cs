#pragma warning disable CA1034 // Nested types: Entry only has meaning inside its set.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Obririx.Sim.Kernel;

/// <summary>
/// The ordered, validated set of modules one world boots with. FAIL-FAST: a bad module set
/// throws (it is a wiring bug), exactly like a bad schedule. Ordering is by manifest Id
/// (ordinal), never discovery order, so a rebuild is deterministic.
/// </summary>
public sealed class ModuleSet
{
    /// <summary>A module with its manifest, held unconstructed (a fresh instance per world).</summary>
    public sealed record Entry(ModuleManifest Manifest, Func<IModule> Factory);

    /// <summary>
    /// Built straight through the private constructor, so it skips the checks in Of. That is
    /// harmless here because it has no entries.
    /// </summary>
    public static readonly ModuleSet Empty = new([]);

    private ModuleSet(IReadOnlyList<Entry> entries) =>
        Entries = entries;

    public IReadOnlyList<Entry> Entries { get; }

    public IEnumerable<string> Ids => System.Linq.Enumerable.Select(Entries, static e => e.Manifest.Id);

    public static ModuleSet Of(params Func<IModule>[] factories) => Of((IEnumerable<Func<IModule>>)factories);

    public static ModuleSet Of(IEnumerable<Func<IModule>> factories)
    {
        // Each factory is called once here only to read its manifest, and that instance is thrown
        // away. Ordinal sort by Id makes the order independent of the order the factories were
        // supplied in.
        var entries = factories
            .Select(static f => { var m = f(); return new Entry(m.Manifest, f); })
            .OrderBy(static e => e.Manifest.Id, StringComparer.Ordinal)
            .ToList();

        var problems = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in entries)
        {
            var id = e.Manifest.Id;
            if (!IsKebabId(id))
            {
                problems.Add($"module id '{id}' is not lowercase kebab-case");
            }

            if (id == "kernel")
            {
                problems.Add("module id 'kernel' is reserved");
            }

            // Ids that failed the kebab or reserved checks still enter seen, so their duplicates
            // and dependents are judged against them too.
            if (!seen.Add(id))
            {
                problems.Add($"duplicate module id '{id}'");
            }
        }

        // The numeric id is the id's 32-bit FNV-1a hash; a collision would silently alias two
        // modules, so it is rejected here.
        var byNumeric = new Dictionary<uint, string>();
        foreach (var e in entries)
        {
            var n = StableHash.Fnv1a32(e.Manifest.Id);
            // Equal ids hash equally and were already reported as duplicates. The inequality check
            // keeps them from being reported twice.
            if (byNumeric.TryGetValue(n, out var other) && other != e.Manifest.Id)
            {
                problems.Add($"module ids '{other}' and '{e.Manifest.Id}' collide on their numeric id (FNV-1a 32); rename one");
            }
            else
            {
                byNumeric[n] = e.Manifest.Id;
            }
        }

        foreach (var e in entries)
        {
            // Checks presence only. Entry order stays by Id, not by DependsOn, so a dependency can
            // sort after its dependent.
            foreach (var dep in e.Manifest.DependsOn)
            {
                if (!seen.Contains(dep))
                {
                    problems.Add($"module '{e.Manifest.Id}' depends on missing module '{dep}'");
                }
            }
        }

        if (problems.Count > 0)
        {
            throw new InvalidOperationException("invalid module set:\n  " + string.Join("\n  ", problems));
        }

        return new ModuleSet(entries);
    }

    /// <summary>Lowercase kebab-case: [a-z0-9]+(-[a-z0-9]+)*.</summary>
    internal static bool IsKebabId(string id)
    {
        var len = id.Length;
        if (len > 0 && id[len - 1] == '\n')
        {
            len--;
        }

        // The first character must be a letter. "9a" and "" are rejected, although digits are
        // allowed after it.
        if (len == 0 || id[0] is < 'a' or > 'z')
        {
            return false;
        }

        for (var i = 1; i < len; i++)
        {
            var c = id[i];
            var ok = c is >= 'a' and <= 'z' or >= '0' and <= '9';
            // A hyphen must be followed by a letter or digit. "a-b" passes, while "a-" and "a--b"
            // fail.
            if (!ok && (c != '-' || i + 1 >= len || id[i + 1] == '-'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The subset this build wants (web 2D-only, headless-no-rendering, …). Throws on an unknown id.</summary>
    public ModuleSet Only(IEnumerable<string> ids)
    {
        var want = ids.ToList();
        // Duplicates in ids are tolerated. Only ids absent from this set throw.
        var missing = want.Where(id => Entries.All(e => e.Manifest.Id != id)).ToList();
        if (missing.Count > 0)
        {
            throw new InvalidOperationException("modules not available: " + string.Join(", ", missing));
        }

        // The subset is rebuilt through Of, so every factory runs again and all checks repeat. A
        // kept module whose dependency was left out makes this throw. The order of ids has no
        // effect.
        return Of(Entries.Where(e => want.Contains(e.Manifest.Id)).Select(static e => e.Factory));
    }
}
