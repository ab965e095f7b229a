/*
 * Reads pack.json manifests from the subdirectories of a packs root and orders the packs so each
 * comes after every pack it depends on. Discover parses the manifests and can filter them by
 * manifest id, then hands the list to Order, which DefLoader also calls on its own input. Among
 * packs whose dependencies are all placed, the one with the alphabetically first id always goes
 * next.
 */
using System.Text.Json;

namespace Obririx.Sim.Kernel;

public sealed record PackManifest(
    string Id,
    string Version,
    IReadOnlyList<string> Depends,
    string Directory,
    /// <summary>Optional interpreter assembly containing the pack's modules.</summary>
    string? Assembly = null);

/// <summary>Discovers packs on disk and computes a load order (alphabetical
/// among whatever the dependency constraints allow, docs/sim-kernel.md §10).</summary>
public static class PackLoader
{
    /// <param name="onlyIds">If given, keep just these packs — the run's
    /// dependency closure; everything else on disk stays unloaded.</param>
    public static IReadOnlyList<PackManifest> Discover(
        string packsRoot, IEnumerable<string>? onlyIds = null)
    {
        var keep = onlyIds?.ToHashSet(StringComparer.Ordinal);
        var packs = new List<PackManifest>();
        // Directories without pack.json are skipped. The filter tests the manifest id, not the
        // directory name. Filtering out a pack that a kept pack depends on makes Order report that
        // dependency as missing.
        foreach (var dir in Directory.GetDirectories(packsRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            var manifest = Path.Combine(dir, "pack.json");
            if (!File.Exists(manifest)) continue;
            var p = Parse(File.ReadAllText(manifest), dir);
            if (keep is null || keep.Contains(p.Id)) packs.Add(p);
        }
        return Order(packs);
    }

    public static PackManifest Parse(string json, string directory)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // GetProperty throws KeyNotFoundException when the key is absent, and GetString throws for
        // a non-string value. The SimFormatException covers only an explicit JSON null.
        var id = r.GetProperty("id").GetString() ?? throw new SimFormatException("pack.json: id missing");
        var version = r.GetProperty("version").GetString() ?? throw new SimFormatException("pack.json: version missing");
        var deps = new List<string>();
        if (r.TryGetProperty("depends", out var da))
            foreach (var d in da.EnumerateArray()) deps.Add(d.GetString() ?? "");
        var assembly = r.TryGetProperty("assembly", out var asm) ? asm.GetString() : null;
        return new PackManifest(id, version, deps, directory, assembly);
    }

    public static IReadOnlyList<PackManifest> Order(IReadOnlyList<PackManifest> packs)
    {
        var byId = new Dictionary<string, PackManifest>(StringComparer.Ordinal);
        foreach (var p in packs)
            if (!byId.TryAdd(p.Id, p)) throw new InvalidOperationException($"duplicate pack id '{p.Id}'");

        var ordered = new List<PackManifest>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        var remaining = packs.OrderBy(p => p.Id, StringComparer.Ordinal).ToList();

        while (remaining.Count > 0)
        {
            // Example: a depends on c; b and c have no dependencies. Sorted remaining is [a, b,
            // c]. b is the first ready, then c, then a, giving the order b, c, a.
            var ready = remaining.FirstOrDefault(p => p.Depends.All(placed.Contains));
            if (ready is null)
            {
                // When nothing is ready, any dependency on an id absent from the set is reported.
                // Only if no id is absent is it called a cycle, which includes a pack that depends
                // on itself.
                var missing = remaining.SelectMany(p => p.Depends.Where(d => !byId.ContainsKey(d))
                                                       .Select(d => p.Id + " -> " + d)).ToList();
                throw new InvalidOperationException(missing.Count > 0
                    ? "missing pack dependencies: " + string.Join(", ", missing)
                    : "pack dependency cycle among: " + string.Join(", ", remaining.Select(p => p.Id)));
            }
            ordered.Add(ready);
            placed.Add(ready.Id);
            remaining.Remove(ready);
        }
        return ordered;
    }
}
