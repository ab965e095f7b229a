using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace Obririx.Sim.Kernel;

/// <summary>Pack identity is folded into the def DB hash.</summary>
public sealed record PackRef(string Id, string Version);

/// <summary>One cell of the merge-audit trail: (pack, file, round[, field]).</summary>
public sealed record DefProvenance(string Pack, string File, int Round, string? Field = null);

/// <summary>Immutable definition store keyed by (module, type, id); its hash covers the packs and every def in canonical order.</summary>
public sealed class DefDb
{
    /// <summary>
    /// Frozen with no packs and no defs, so its hash covers just two zero counts.
    /// </summary>
    public static readonly DefDb Empty = new DefDbBuilder().Freeze();

    /// <summary>
    /// The type is part of the key, so one id may name different def types in the same module.
    /// </summary>
    private readonly Dictionary<(string Owner, Type Type, string Id), IDef> _defs;
    private readonly Dictionary<(string Owner, Type Type, string Id), IReadOnlyList<DefProvenance>> _provenance;

    internal DefDb(
        IReadOnlyList<PackRef> packs,
        Dictionary<(string, Type, string), IDef> defs,
        Dictionary<(string, Type, string), IReadOnlyList<DefProvenance>> provenance,
        ulong hash)
    {
        Packs = packs;
        _defs = defs;
        _provenance = provenance;
        Hash = hash;
    }

    public IReadOnlyList<PackRef> Packs { get; }
    public ulong Hash { get; }
    public int Count => _defs.Count;

    public bool TryGet<T>(string module, string id, [MaybeNullWhen(false)] out T def) where T : class, IDef
    {
        if (_defs.TryGetValue((module, typeof(T), id), out var found))
        {
            def = (T)found;
            return true;
        }
        def = null;
        return false;
    }

    public T Get<T>(string module, string id) where T : class, IDef
        => TryGet<T>(module, id, out var d)
            ? d
            : throw new KeyNotFoundException($"no {typeof(T).Name} '{id}' in module '{module}'");

    /// <summary>Definitions of one type owned by one module, sorted by id with Ordinal comparison for deterministic iteration.</summary>
    public IReadOnlyList<T> All<T>(string module) where T : class, IDef
        => _defs.Where(kv => kv.Key.Owner == module && kv.Key.Type == typeof(T))
            .Select(kv => (T)kv.Value)
            .OrderBy(d => d.Id, StringComparer.Ordinal)
            .ToList();

    /// <summary>Merge-audit provenance of a def, empty for one without recorded provenance.</summary>
    public IReadOnlyList<DefProvenance> ProvenanceOf<T>(string module, string id) where T : class, IDef
        => _provenance.TryGetValue((module, typeof(T), id), out var p) ? p : [];
}

/// <summary>Mutable build artifact; <see cref="Freeze"/> freezes and hashes.</summary>
public sealed class DefDbBuilder
{
    private readonly List<PackRef> _packs = [];
    private readonly Dictionary<(string Owner, Type Type, string Id), IDef> _defs = [];
    private readonly Dictionary<(string Owner, Type Type, string Id), List<DefProvenance>> _provenance = [];
    private bool _frozen;

    public DefDbBuilder AddPack(PackRef pack)
    {
        Guard();
        _packs.Add(pack);
        return this;
    }

    public DefDbBuilder Set<T>(string module, T def, DefProvenance provenance) where T : class, IDef
    {
        Guard();
        var key = (module, typeof(T), def.Id);
        // A repeated key replaces the def, while its provenance list keeps every Set call in call
        // order as the merge trail.
        _defs[key] = def;
        if (!_provenance.TryGetValue(key, out var list))
            _provenance[key] = list = [];
        list.Add(provenance);
        return this;
    }

    /// <summary>
    /// Stores an already-typed def under its schema's module and type (used when
    /// materializing a frozen DefDb from packs). Provenance entries are appended.
    /// </summary>
    internal DefDbBuilder SetUntyped(string module, Type type, IDef def, IReadOnlyList<DefProvenance> provenance)
    {
        Guard();
        var key = (module, type, def.Id);
        _defs[key] = def;
        if (!_provenance.TryGetValue(key, out var list))
            _provenance[key] = list = [];
        list.AddRange(provenance);
        return this;
    }

    public DefDb Freeze()
    {
        Guard();
        // Marked frozen before hashing, so a second Freeze or any later Set or AddPack throws.
        _frozen = true;
        var w = new SimWriter(256);
        // Packs are hashed in insertion order, so the same packs added in another order give a
        // different hash.
        w.WriteInt32(_packs.Count);
        foreach (var p in _packs)
        {
            w.WriteString(p.Id);
            w.WriteString(p.Version);
        }
        // An ordinal sort on owner, type full name and id makes the hash independent of dictionary
        // enumeration order.
        var sorted = _defs.Keys.OrderBy(k => k.Owner, StringComparer.Ordinal)
            .ThenBy(k => k.Type.FullName, StringComparer.Ordinal)
            .ThenBy(k => k.Id, StringComparer.Ordinal).ToList();
        w.WriteInt32(sorted.Count);
        foreach (var key in sorted)
        {
            w.WriteString(key.Owner);
            w.WriteString(key.Type.FullName ?? key.Type.Name);
            w.WriteString(key.Id);
            // Each def is encoded into its own buffer and appended as one chunk after its key.
            var body = new SimWriter(256);
            _defs[key].WriteCanonical(body);
            w.WriteBytes(body.Span);
        }
        // Collections are copied, so the DB holds no list the builder owns. Def instances
        // themselves are shared, not cloned.
        return new DefDb(
            _packs.ToList(),
            new Dictionary<(string, Type, string), IDef>(_defs),
            _provenance.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<DefProvenance>)kv.Value.ToList()),
            StableHash.Hash64(w.Span));
    }

    private void Guard()
    {
        if (_frozen)
            throw new InvalidOperationException("def DB is frozen");
    }
}

/// <summary>
/// Contact between a file and a module's schema: one
/// def type, named by `type_name`; `parse` materializes the typed definition.
/// </summary>
public sealed record DefSchema(
    string Module,
    string TypeName,
    Type ClrType,
    Func<JsonElement, IDef> Parse);
