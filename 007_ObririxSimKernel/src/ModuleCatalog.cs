using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Obririx.Sim.Kernel;

/// <summary>
/// Discovers a module set from assemblies carrying <see cref="SimModuleAttribute"/>, so adding a
/// pack means registering its assembly, never editing a hand written list.
/// </summary>
public static class ModuleCatalog
{
    /// <summary>
    /// Attributes are read in the order the assemblies are given, so that order is the order the
    /// factories are declared in. Each attribute yields a factory, not an instance.
    /// </summary>
    public static ModuleSet Discover(IEnumerable<Assembly> assemblies)
    {
        var declared = new List<Func<IModule>>();
        foreach (var assembly in assemblies)
        {
            foreach (var attribute in assembly.GetCustomAttributes<SimModuleAttribute>())
            {
                var type = attribute.ModuleType;
                // Checked here so a bad attribute fails at discovery and names its assembly, not
                // later when Create casts the new instance.
                if (!typeof(IModule).IsAssignableFrom(type))
                {
                    throw new InvalidOperationException(
                        $"{type.FullName} in {assembly.GetName().Name} does not implement IModule");
                }
                // Construction is deferred: every call of Create builds a fresh module, and
                // private constructors are allowed.
                declared.Add(new ModuleFactory(type).Create);
            }
        }
        return ModuleSet.Of(declared);
    }

    /// <summary>
    /// Loads every pack assembly in a directory, then discovers. Assemblies with no
    /// <see cref="SimModuleAttribute"/> load too so their scenario attributes find them.
    ///
    /// Host tooling, never the headless server path: a process that may belong to a network game
    /// must not load a directory by name.
    /// </summary>
    public static ModuleSet LoadFromDirectory(string directory)
        => LoadFromDirectory(directory, path => Assembly.Load(AssemblyName.GetAssemblyName(path)));

    /// <summary>Overload with a caller-supplied assembly loader.</summary>
    public static ModuleSet LoadFromDirectory(string directory, Func<string, Assembly> load)
        => Discover(LoadAssemblies(directory, packAssemblies: null, load));

    /// <summary>
    /// Loads exactly the pack assemblies a manifest set names, then discovers. Unlike
    /// <see cref="LoadFromDirectory"/>, modules of packs outside the set stay unloaded, so they
    /// never enter the def hash.
    /// </summary>
    public static ModuleSet LoadForPacks(
        string directory,
        IEnumerable<PackManifest> packs,
        Func<string, Assembly>? load = null)
        => Discover(LoadAssembliesForPacks(directory, packs, load));

    /// <summary>
    /// <see cref="LoadForPacks"/>, from one pack id and a flat packs root.
    /// </summary>
    public static ModuleSet LoadForPack(
        string directory,
        string packsRoot,
        string packId,
        Func<string, Assembly>? load = null)
        => LoadForPacks(directory, PackSet(packsRoot, packId), load);

    /// <summary>The dependency closure of <paramref name="packId"/></summary>
    public static IReadOnlyList<PackManifest> PackSet(string packsRoot, string packId)
        => PackSet(packsRoot, new[] { packId });

    /// <summary>
    /// The dependency closure of <paramref name="packIds"/>, from the manifests under
    /// <paramref name="packsRoot"/>. Order is the loader's resolved order, so the module graph
    /// is the same on every machine a def hash is compared across: the set enters the component
    /// list, and a different order across binaries is a divergence.
    /// </summary>
    public static IReadOnlyList<PackManifest> PackSet(string packsRoot, IReadOnlyList<string> packIds)
    {
        // An empty request would resolve to an empty closure, so it is rejected outright.
        if (packIds.Count == 0)
        {
            throw new ArgumentException("give at least one pack id");
        }

        var packs = ReadPackManifests(packsRoot);
        // Used only in the unknown-pack message, sorted so the listing reads the same on every
        // machine.
        var known = packs.Select(p => p.Id).Distinct(StringComparer.Ordinal).OrderBy(i => i, StringComparer.Ordinal).ToList();

        var closure = new SortedSet<string>(StringComparer.Ordinal);
        var pending = new Stack<(string Id, string? DependedOnBy)>();
        // Pushed in reverse so the first requested id pops first.
        for (var i = packIds.Count - 1; i >= 0; i--)
        {
            pending.Push((packIds[i], null));
        }

        var chosen = new List<PackManifest>();
        while (pending.Count > 0)
        {
            var (id, parent) = pending.Pop();
            // A pack reached twice, through a shared dependency or a cycle, is expanded once, so
            // this walk always terminates.
            if (!closure.Add(id))
            {
                continue;
            }
            var matches = packs.Where(p => p.Id == id).ToList();
            if (matches.Count == 0)
            {
                throw new ArgumentException(parent is null
                    ? $"unknown pack '{id}' under {packsRoot} (packs: {string.Join(", ", known)})"
                    : $"pack '{parent}' depends on unknown pack '{id}' under {packsRoot}");
            }
            // Two directories declaring one id would make the choice depend on directory layout,
            // so this is an error rather than a pick.
            if (matches.Count > 1)
            {
                throw new ArgumentException(
                    $"pack id '{id}' is declared by {matches.Count} directories under {packsRoot}");
            }
            chosen.Add(matches[0]);
            foreach (var dependency in matches[0].Depends)
            {
                pending.Push((dependency, id));
            }
        }

        // Final order comes from PackLoader.Order, not from the traversal order of chosen.
        try
        {
            return PackLoader.Order(chosen);
        }
        catch (InvalidOperationException e)
        {
            // Ordering failures are rethrown as ArgumentException naming the requested ids, so bad
            // pack sets surface as one exception type.
            throw new ArgumentException($"pack set of {string.Join(", ", packIds)}: {e.Message}", e);
        }
    }

    /// <summary>
    /// The manifests under <paramref name="packsRoot"/>, one per top level directory that holds
    /// a pack.json, deterministic by directory name.
    /// </summary>
    public static IReadOnlyList<PackManifest> ReadPackManifests(string packsRoot)
    {
        if (!Directory.Exists(packsRoot))
        {
            throw new ArgumentException($"packs root {packsRoot} does not exist");
        }
        var manifests = new List<PackManifest>();
        // Sorted ordinally so manifest order does not depend on how the file system enumerates.
        // Directories without a pack.json are skipped without error.
        foreach (var dir in Directory.GetDirectories(packsRoot).OrderBy(d => d, StringComparer.Ordinal))
        {
            var manifestFile = Path.Combine(dir, "pack.json");
            if (File.Exists(manifestFile))
            {
                manifests.Add(PackLoader.Parse(File.ReadAllText(manifestFile), dir));
            }
        }
        return manifests;
    }

    public static IReadOnlyList<Assembly> LoadAssembliesForPacks(
        string directory,
        IEnumerable<PackManifest> packs,
        Func<string, Assembly>? load = null)
    {
        // Packs without an assembly add nothing. Two packs naming the same assembly load it once.
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var pack in packs)
        {
            if (pack.Assembly is { } a)
            {
                names.Add(a);
            }
        }
        return LoadAssemblies(
            directory,
            names,
            load ?? (path => Assembly.Load(AssemblyName.GetAssemblyName(path))));
    }

    // shared shell and kernel assemblies are never loaded as packs; everything else is a pack
    // assembly and loads only when the manifest set named it.
    private static readonly HashSet<string> AlwaysLoad = new(StringComparer.Ordinal)
    {
        "Obririx.Sim.Kernel",
        "Obririx.Sim.Analyzers",
        "Obririx.Sim.Cli",
        "Obririx.Sim.Tests",
    };

    /// <summary>
    /// A null packAssemblies means no filtering: every Obririx.Pack.* file loads.
    /// </summary>
    private static List<Assembly> LoadAssemblies(
        string directory,
        SortedSet<string>? packAssemblies,
        Func<string, Assembly> load)
    {
        // Both shipped name shapes (Obririx.Sim.* and Obririx.Pack.*), ordered by full path, which in
        // one directory sorts as the names do.
        var assemblies = new List<Assembly>();
        foreach (var path in Directory.GetFiles(directory, "Obririx.Sim.*.dll")
            .Concat(Directory.GetFiles(directory, "Obririx.Pack.*.dll"))
            .OrderBy(p => p, StringComparer.Ordinal))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The filter goes by file name. AlwaysLoad names and *.Ports files are skipped in both
            // modes. Other Obririx.Sim.* files always load.
            if (AlwaysLoad.Contains(name)
                || name.EndsWith(".Ports", StringComparison.Ordinal)
                || (packAssemblies is not null
                    && name.StartsWith("Obririx.Pack.", StringComparison.Ordinal)
                    && !packAssemblies.Contains(name)))
            {
                continue;
            }
            assemblies.Add(load(path));
        }

        // A named pack whose assembly is missing loads as nothing, so a typo'd directory name
        // would hash the game without that module. Fail instead.
        if (packAssemblies is not null)
        {
            foreach (var want in packAssemblies)
            {
                // Compared against the loaded assembly's own name, so a file whose name matches
                // but whose assembly name differs still fails here.
                if (assemblies.All(a => a.GetName().Name != want))
                {
                    throw new InvalidOperationException(
                        $"pack assembly {want}.dll not found in {directory}");
                }
            }
        }
        return assemblies;
    }

    /// <summary>Scenarios declared by attributes, ordered by pack id for stable listing order.</summary>
    public static IReadOnlyList<ISimScenario> Scenarios(IEnumerable<Assembly> assemblies)
    {
        var declared = new List<ISimScenario>();
        foreach (var assembly in assemblies)
        {
            foreach (var attribute in assembly.GetCustomAttributes<SimScenarioAttribute>())
            {
                // Private constructors are allowed. The cast fails with InvalidCastException for a
                // type that is not an ISimScenario.
                declared.Add((ISimScenario)Activator.CreateInstance(attribute.ScenarioType, nonPublic: true)!);
            }
        }
        // OrderBy is stable, so scenarios sharing a pack id keep assembly and attribute order.
        return declared.OrderBy(s => s.PackId, StringComparer.Ordinal).ToList();
    }

    private sealed class ModuleFactory
    {
        /// <summary>
        /// Keeps the constructors Activator needs when the build is trimmed. The field, the
        /// parameter and the attribute's ScenarioType carry the same annotation.
        /// </summary>
        [DynamicallyAccessedMembers(
            DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
            | DynamicallyAccessedMemberTypes.NonPublicConstructors)]
        private readonly Type _type;

        public ModuleFactory(
            [DynamicallyAccessedMembers(
                DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
                | DynamicallyAccessedMemberTypes.NonPublicConstructors)] Type type)
        {
            _type = type;
        }

        public IModule Create()
            => (IModule)Activator.CreateInstance(_type, nonPublic: true)!;
    }
}
