using System.Diagnostics.CodeAnalysis;

namespace Obririx.Sim.Kernel;

/// <summary>
/// Assembly attribute naming a module type; the constructor annotations keep
/// the module type constructible under trimming.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class SimModuleAttribute : Attribute
{
    /// <summary>
    /// Same flag set as the annotations below. Keep them in step.
    /// </summary>
    public const DynamicallyAccessedMemberTypes Constructors =
        DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.NonPublicConstructors;

    public SimModuleAttribute(
        [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
            | DynamicallyAccessedMemberTypes.NonPublicConstructors)]
        Type moduleType) => ModuleType = moduleType;

    [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicParameterlessConstructor
        | DynamicallyAccessedMemberTypes.NonPublicConstructors)]
    public Type ModuleType { get; }
}

/// <summary>
/// A named save migration: a byte transform applied on load to data written
/// at FromVersion.
/// </summary>
public sealed record SaveMigration(
    string Name,
    int FromVersion,
    Func<byte[], byte[]> Transform);

/// <summary>Declared read and write sets of a system.</summary>
internal sealed record SystemAccess(HashSet<string> Reads, HashSet<string> Writes);

/// <summary>Per-system enforcement state; a non-null Access enables read
/// checks.</summary>
internal sealed class RunningSystem
{
    public SystemAccess? Access; // non-null = typed read-set form
    public string QualifiedId = null!;
}

/// <summary>
/// A view requested by a module before its owner is built; handles resolve
/// after every module is built. Reading one checks the running system's
/// declared reads.
/// </summary>
public sealed class ViewHandle<TView> where TView : class
{
    private readonly string _requester;
    private TView? _value;
    private string _key = "";
    private RunningSystem? _running;

    internal ViewHandle(string requester) => _requester = requester;

    /// <summary>
    /// True only after Resolve has set a view.
    /// </summary>
    public bool IsResolved => _value is not null;

    // throws when unresolved, or when the reading system did not declare the view
    public TView Value
    {
        get
        {
            var v = _value;
            if (v is null)
            {
                throw new InvalidOperationException(
                    $"view {typeof(TView).Name} requested by module '{_requester}' with ViewLater is not resolved yet " +
                    "(handles resolve after every module is built; do not read them in Build)");
            }
            // Resolve sets _running together with _value, so it is non-null once the check above
            // passes.
            var running = _running!;
            // A null Access skips the read check entirely.
            if (running.Access is not null && !running.Access.Reads.Contains(_key))
            {
                throw new UndeclaredAccessException(
                    $"{running.QualifiedId} reads {typeof(TView).Name} (through a ViewLater handle of module '{_requester}') without declaring it");
            }
            return v;
        }
    }

    internal void Resolve(TView view, string key, RunningSystem running)
    {
        // All three fields are set together, and a later call replaces them.
        _value = view;
        _key = key;
        _running = running;
    }
}

/// <summary>
/// Per-module registration record: the module, its tables, schema version,
/// migrations and section reader/writer.
/// </summary>
internal sealed class ModuleRegistration
{
    // the module table set: dictionary by type keeps this open —
    // modules add their own tables without the kernel naming them.
    public readonly Dictionary<Type, object> Tables = new();

    /// <summary>
    /// Defaults to 1 when a module sets no schema version.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public IReadOnlyList<SaveMigration> Migrations { get; set; } = Array.Empty<SaveMigration>();
    public List<string> AppliedMigrations { get; } = new();
    public List<Action<CommandReadContext>> LoadedValidators { get; } = new();
    public List<Action<CommandReadContext>> RestoredCallbacks { get; } = new();

    public ModuleRegistration(IModule module)
    {
        Module = module;
        Manifest = module.Manifest;
        // Derived from Id only, so changing Version or DependsOn keeps it, while renaming the Id
        // changes it.
        NumericId = StableHash.Fnv1a32(Manifest.Id);
    }

    public IModule Module { get; }

    /// <summary>
    /// The module's full identity: Version and DependsOn as well as the Id.
    /// </summary>
    public ModuleManifest Manifest { get; }

    public string Id => Manifest.Id;

    // stable numeric module id: FNV-1a hash of the manifest Id
    public uint NumericId { get; }

    // bound once at registration
    public SectionWriter WriteSection { get; set; } = null!;
    public SectionReader ReadSection { get; set; } = null!;

    public T? GetOwnTable<T>() where T : class
    {
        // Lookup is by exact type. The result is null when no table was added under T, even if one
        // was added under a base or derived type.
        return Tables.TryGetValue(typeof(T), out var t) ? (T)t : null;
    }
}
