/*
 * Holds key groups, action mappings and per-platform default bindings, and registers them into an
 * IKeyMappingRegistry. One process-wide catalog is set once through Register and read through
 * Current, which falls back to an empty catalog until then. MappingsFor replaces the default
 * binding of each mapping whose Id the platform lists, using Godot's OS name unless a name is
 * given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.KeyInput;

public sealed record KeyCatalog(
    IReadOnlyList<KeyGroup> Groups,
    IReadOnlyList<KeyMapping> Mappings
)
{
    private static readonly KeyCatalog Empty = new([], []);

    private static KeyCatalog? _registered;

    public const string MacOsName = "macOS";

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, InputBinding>> PlatformDefaults { get; init; } =
        new Dictionary<string, IReadOnlyDictionary<string, InputBinding>>(StringComparer.Ordinal);

    public IReadOnlyList<string> PlayButtons { get; init; } = Array.Empty<string>();

    public IReadOnlyList<KeyMapping> MappingsFor(string platformName)
    {
        // An unlisted platform gets Mappings unchanged; with the default dictionary the name
        // lookup is case-sensitive.
        return PlatformDefaults.TryGetValue(platformName, out var platformKeys) is false
            ? Mappings
            : Mappings.Select(mapping => WithPlatformDefault(mapping, platformKeys)).ToList();
    }

    private static KeyMapping WithPlatformDefault(
        KeyMapping mapping,
        IReadOnlyDictionary<string, InputBinding> platformKeys
    )
    {
        return platformKeys.TryGetValue(mapping.Id, out var binding)
            ? mapping with { DefaultBinding = binding }
            : mapping;
    }

    public static string CurrentPlatformName() =>
        Godot.OS.GetName();

    public static KeyCatalog Current =>
        System.Threading.Volatile.Read(ref _registered) ?? Empty;

    public static void Register(KeyCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        // Stores the catalog only while none is set, so a second registration, even a concurrent
        // one, throws instead of replacing the first.
        if (System.Threading.Interlocked.CompareExchange(ref _registered, catalog, null) is not null)
        {
            throw new InvalidOperationException("the key catalog was registered twice");
        }
    }

    public void RegisterInto(IKeyMappingRegistry registry, string? platformName = null)
    {
        foreach (var group in Groups)
        {
            registry.RegisterGroup(group);
        }

        foreach (var mapping in MappingsFor(platformName ?? CurrentPlatformName()))
        {
            registry.Register(mapping);
        }
    }
}
