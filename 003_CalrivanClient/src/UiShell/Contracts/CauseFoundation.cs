/*
 * Holds immutable cause data for UI explanations and a registry that maps readout ids to
 * providers. Sentences and contributions check their keys through CauseText and copy argument
 * lists into new read-only arrays, so later edits to a caller's list don't reach them. CauseReport
 * ranks contributions by absolute amount, keeps up to a cap and counts the rest as omitted.
 * CauseRegistry holds one provider per readout id, compared ordinally, and Report passes the same
 * id to that provider. Tooltip tunables carry hover and long-press timing and report whether they
 * are in range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// Small data context for one cause sentence. Generic screens know the argument
/// roles; the producer and presenter own actual game labels and raw amounts.
/// </summary>
public sealed record CauseArgument
{
    public CauseArgumentKind Kind { get; private init; }
    public string TextKey { get; private init; }
    public long Number { get; private init; }

    /// <summary>
    /// Private, so instances come only from the factories below; `with` cannot change the
    /// private-init properties from outside. Text leaves Number at zero, and Count and Amount leave
    /// TextKey unset.
    /// </summary>
    private CauseArgument()
    {
    }

    public static CauseArgument Text(string textKey) => new()
    {
        Kind = CauseArgumentKind.Text,
        TextKey = CauseText.RequireKey(textKey, nameof(textKey)),
    };

    /// <summary>
    /// Count and Amount differ only in Kind; neither checks the number, so negative values are
    /// accepted.
    /// </summary>
    public static CauseArgument Count(long number) => new()
    {
        Kind = CauseArgumentKind.Count,
        Number = number,
    };

    public static CauseArgument Amount(long amount) => new()
    {
        Kind = CauseArgumentKind.Amount,
        Number = amount,
    };
}

/// <summary>One producer-reported cause row.</summary>
public sealed record CauseSentence
{
    public string Key { get; }

    public IReadOnlyList<CauseArgument> Args { get; }

    /// <summary>
    /// A null list throws ArgumentNullException and a null element throws ArgumentException, both
    /// from CopyArgs.
    /// </summary>
    public CauseSentence(string key, IReadOnlyList<CauseArgument> args)
    {
        Key = CauseText.RequireKey(key, nameof(key));
        Args = CauseText.CopyArgs(args, nameof(args));
    }
}

/// <summary>
/// One causal input with its signed effect and optional Notification subject.
/// <see cref="LabelKey"/> remains the localizable sentence input;
/// <see cref="LabelArgs"/> are resolved by the closed producer key.
/// </summary>
public sealed record CauseContribution
{
    public string LabelKey { get; }

    public IReadOnlyList<CauseArgument> LabelArgs { get; }

    public long Amount { get; }

    public NotificationSubject? Subject { get; }

    public Godot.Vector3? Location { get; }

    public string? ActionId { get; }

    /// <summary>
    /// The parameters share the property names, which is why the assignments use `this.`. A null
    /// LabelArgs becomes an empty list, and ActionId may be null but not blank.
    /// </summary>
    public CauseContribution(
        string LabelKey,
        long Amount,
        NotificationSubject? Subject = null,
        Godot.Vector3? Location = null,
        string? ActionId = null,
        IReadOnlyList<CauseArgument>? LabelArgs = null)
    {
        this.LabelKey = CauseText.RequireKey(LabelKey, nameof(LabelKey));
        this.LabelArgs = CauseText.CopyArgs(LabelArgs ?? [], nameof(LabelArgs));
        this.Amount = Amount;
        this.Subject = Subject;
        this.Location = Location;
        this.ActionId = CauseText.RequireOptionalKey(ActionId, nameof(ActionId));
    }
}

/// <summary>
/// A closed display-shaped explanation. Exactly one frozen sentence owns
/// <see cref="BiggestCause"/>; ordered rows keep the largest contributions and
/// count the rest in <see cref="OmittedContributions"/>.
/// </summary>
public sealed class CauseReport
{
    public const int DefaultMaxContributions = 8;

    public string ReadoutId { get; }

    public CauseUnit Unit { get; }

    /// <summary>Source-of-truth current value; never recomputed from rows.</summary>
    public long Value { get; }

    public long? ValueWeekAgo { get; }

    public IReadOnlyList<CauseContribution> Contributions { get; }

    public int OmittedContributions { get; }

    public CauseSentence BiggestCause { get; }

    /// <summary>
    /// Value and biggestCause are stored as given; neither is checked against the rows, and
    /// biggestCause is not null-checked.
    /// </summary>
    public CauseReport(
        string readoutId,
        CauseUnit unit,
        long value,
        long? valueWeekAgo,
        IEnumerable<CauseContribution> contributions,
        CauseSentence biggestCause,
        int maxContributions = DefaultMaxContributions)
    {
        if (!CauseRegistry.IsValidReadoutId(readoutId))
        {
            throw new ArgumentException("invalid readout id", nameof(readoutId));
        }

        ArgumentNullException.ThrowIfNull(contributions);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxContributions, 1,
            nameof(maxContributions));

        // Materialised once so the sequence is enumerated a single time and ranked.Length counts
        // every input for OmittedContributions.
        var ranked = contributions.ToArray();
        if (Array.IndexOf(ranked, null) >= 0)
        {
            throw new ArgumentException("null contribution", nameof(contributions));
        }

        // Sorts by absolute amount, largest first, then by ordinal LabelKey. For example, amounts
        // +5, -7 and +3 with a cap of 2 keep -7 and +5, and OmittedContributions becomes 1. Rows
        // that tie on both keys keep their input order.
        var ordered = ranked
            .OrderByDescending(contribution => Magnitude(contribution.Amount))
            .ThenBy(contribution => contribution.LabelKey, StringComparer.Ordinal)
            .Take(maxContributions)
            .ToArray();

        ReadoutId = readoutId;
        Unit = unit;
        Value = value;
        ValueWeekAgo = valueWeekAgo;
        Contributions = Array.AsReadOnly(ordered);
        OmittedContributions = ranked.Length - ordered.Length;
        BiggestCause = biggestCause;
    }

    /// <summary>
    /// Returns ulong because the magnitude of long.MinValue, 2^63, does not fit in long. A worked
    /// case: -5 gives -(-4) + 1 = 5.
    /// </summary>
    private static ulong Magnitude(long amount)
    {
        if (amount >= 0)
        {
            return (ulong)amount;
        }

        // Exact two's-complement absolute value; avoids the long.MinValue edge.
        return (ulong)(-(amount + 1) + 1);
    }
}

/// <summary>
/// Foundation-owned registry keyed by readout id. <see cref="Register"/> rejects a
/// registered key while <see cref="Replace"/> makes the same producer
/// idempotent; <see cref="Unregister"/> clears only its exact current instance.
/// </summary>
public sealed class CauseRegistry : ICauseRegistry
{
    /// <summary>
    /// Ordinal comparison treats ids that differ only in case as separate keys.
    /// </summary>
    private readonly Dictionary<string, ICauseProvider> _providers =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns a new sorted array, so later registrations do not change a list that was already
    /// returned.
    /// </summary>
    public IReadOnlyList<string> ReadoutIds() =>
        _providers.Keys.OrderBy(id => id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Rejects a whitespace character anywhere in the id, not only blank ids. NotNullWhen lets
    /// callers treat the id as non-null after a true result.
    /// </summary>
    public static bool IsValidReadoutId([NotNullWhen(true)] string? readoutId) =>
        !string.IsNullOrEmpty(readoutId)
        && !readoutId.Any(char.IsWhiteSpace);

    public CauseRegistration Register(string readoutId, ICauseProvider provider)
    {
        RequireRegistration(readoutId, provider);
        // A taken id is refused with Rejected instead of an exception, even when the same provider
        // is passed again.
        if (_providers.ContainsKey(readoutId))
        {
            return CauseRegistration.Rejected;
        }

        _providers.Add(readoutId, provider);
        return CauseRegistration.Added;
    }

    public CauseRegistration Replace(string readoutId, ICauseProvider provider)
    {
        RequireRegistration(readoutId, provider);
        // Captured before the write so the result can tell Replaced from Added.
        bool existed = _providers.ContainsKey(readoutId);
        _providers[readoutId] = provider;
        return existed ? CauseRegistration.Replaced : CauseRegistration.Added;
    }

    /// <summary>
    /// Returns false for an invalid id, an empty slot or a different provider instance. The match
    /// uses ReferenceEquals, not Equals.
    /// </summary>
    public bool Unregister(string readoutId, ICauseProvider provider)
    {
        var current = Find(readoutId);
        return current is not null
            && ReferenceEquals(current, provider)
            && _providers.Remove(readoutId);
    }

    /// <summary>
    /// Invalid ids, including null, return null here instead of reaching the dictionary, which
    /// would throw on a null key.
    /// </summary>
    public ICauseProvider? Find(string readoutId)
    {
        return IsValidReadoutId(readoutId)
            ? _providers.GetValueOrDefault(readoutId)
            : null;
    }

    /// <summary>
    /// Null when no provider is registered; otherwise the provider's own result for this id.
    /// </summary>
    public CauseReport? Report(string readoutId) =>
        Find(readoutId)?.Report(readoutId);

    private static void RequireRegistration(string readoutId, ICauseProvider provider)
    {
        if (!IsValidReadoutId(readoutId))
        {
            throw new ArgumentException(
                "readout ids are non-empty and contain no whitespace",
                nameof(readoutId));
        }

        ArgumentNullException.ThrowIfNull(provider);
    }
}

/// <summary>
/// Subject and origin used when opening the inspector from a cause.
/// </summary>
public sealed record CauseOpenTarget(
    NotificationSubject? Subject,
    InspectorOrigin Origin);

/// <summary>Projection settings for one hover or long-press summary.</summary>
public sealed record CauseTooltipTunables
{
    /// <summary>
    /// The default HoverDelay of 0.5 s lies inside these bounds. init can still set a value outside
    /// them, and IsValid reports that case without throwing.
    /// </summary>
    public static readonly TimeSpan MinHoverDelay = TimeSpan.FromSeconds(0.3);
    public static readonly TimeSpan MaxHoverDelay = TimeSpan.FromSeconds(0.8);

    public TimeSpan HoverDelay { get; init; } = TimeSpan.FromSeconds(0.5);

    public TimeSpan TouchLongPress { get; init; } = TimeSpan.FromSeconds(0.4);

    public int TooltipContributions { get; init; } = 3;

    /// <summary>
    /// For example, a HoverDelay of 0.9 s or TooltipContributions of 0 makes this false.
    /// </summary>
    public bool IsValid =>
        HoverDelay >= MinHoverDelay
        && HoverDelay <= MaxHoverDelay
        && TouchLongPress > TimeSpan.Zero
        && TooltipContributions >= 1;
}

internal static class CauseText
{
    /// <summary>
    /// Only null, empty or all-whitespace keys fail. A key with inner spaces passes, unlike readout
    /// ids.
    /// </summary>
    public static string RequireKey(string key, string name)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("key must not be blank", name);
        }

        return key;
    }

    public static IReadOnlyList<CauseArgument> CopyArgs(
        IReadOnlyList<CauseArgument> args, string name)
    {
        if (args is null)
        {
            throw new ArgumentNullException(name);
        }

        foreach (var arg in args)
        {
            if (arg is null)
            {
                throw new ArgumentException("null argument", name);
            }
        }

        // ToArray makes a private copy, so the returned list stays the same if the caller later
        // changes its list.
        return Array.AsReadOnly(args.ToArray());
    }

    public static string? RequireOptionalKey(string? key, string name) =>
        key is null ? null : RequireKey(key, name);
}
