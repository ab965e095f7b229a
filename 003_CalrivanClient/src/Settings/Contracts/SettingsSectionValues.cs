using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// A package's settings sections, keyed by the section type, so a package can
/// carry its own typed settings objects across to another package.
/// </summary>
/// <remarks>
/// Immutable by value: every change returns a new registration, so handing a
/// package its settings cannot hand it the dictionary behind them.
/// </remarks>
public sealed class SettingsSectionValues : IEquatable<SettingsSectionValues>
{
    readonly ImmutableDictionary<Type, object> _values;

    SettingsSectionValues(ImmutableDictionary<Type, object> values)
    {
        _values = values;
    }

    /// <summary>
    /// A registration with no sections in it.
    /// </summary>
    public static SettingsSectionValues Empty { get; } = new(ImmutableDictionary<Type, object>.Empty);

    /// <summary>The registered value of type <typeparamref name="T" />.</summary>
    /// <exception cref="KeyNotFoundException">No section of that type was registered.</exception>
    public T Get<T>() where T : class =>
        (Get(typeof(T)) as T)
        ?? throw new KeyNotFoundException($"no settings section of type {typeof(T).Name} is registered");

    /// <summary>The registered value of <paramref name="type" />, or <see langword="null" />.</summary>
    public object? Get(Type type) =>
        _values.TryGetValue(type, out var value) ? value : null;

    /// <summary>A copy of the registration with <paramref name="value" /> under <typeparamref name="T" />.</summary>
    public SettingsSectionValues With<T>(T value) where T : class =>
        With(typeof(T), value);

    /// <summary>A copy of the registration with <paramref name="value" /> under <paramref name="type" />.</summary>
    /// <exception cref="ArgumentException">The value is not an instance of <paramref name="type" />.</exception>
    public SettingsSectionValues With(Type type, object value)
    {
        // Because nulls are refused, a null from Get(Type) only ever means no section.
        ArgumentNullException.ThrowIfNull(value);

        // A value stored under a type is always an instance of it, subtypes included, so the cast
        // in Get<T> never fails.
        if (!type.IsInstanceOfType(value))
        {
            throw new ArgumentException($"a {value.GetType().Name} is not a {type.Name}", nameof(value));
        }

        return new SettingsSectionValues(_values.SetItem(type, value));
    }

    /// <summary>
    /// Once the counts match, finding every key here in the other means both hold the same keys.
    /// Values compare with their own Equals.
    /// </summary>
    public bool Equals(SettingsSectionValues? other) =>
        other is not null
        && other._values.Count == _values.Count
        && _values.All(entry => other._values.TryGetValue(entry.Key, out var value)
            && Equals(entry.Value, value));

    public override bool Equals(object? obj) => Equals(obj as SettingsSectionValues);

    /// <summary>
    /// Equal registrations always hold the same number of entries, so this hash agrees with Equals
    /// whatever order entries were added in.
    /// </summary>
    public override int GetHashCode() => _values.Count;
}
