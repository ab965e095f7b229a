using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Localization.Format;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>The tooltip, composed: the figure, where it came from, and what gives.</summary>
public sealed record CauseTooltipModel(
    string Value,
    string? Change,
    FeedbackTone ChangeTone,
    IReadOnlyList<CauseLine> Lines,
    string? More,
    string? Sentence,
    string? Footer);

public sealed record CauseLine(string Label, string Amount, FeedbackTone Tone);

/// <summary>
/// Builds the cause tooltip from a <see cref="CauseReport"/>.
///
/// A report in cents or hundredths is rendered through <see cref="UiFormat.Money"/>;
/// any other unit is rendered as a count.
/// </summary>
public static class CauseTooltipContent
{
    /// <summary>
    /// Only report is null-checked; the other arguments are used as given.
    /// </summary>
    public static CauseTooltipModel Build(
        CauseReport report,
        CauseTooltipTunables tunables,
        bool canOpen,
        InputDevice device,
        ILocalizer localizer,
        UiFormat format)
    {
        ArgumentNullException.ThrowIfNull(report);
        // Take caps the shown lines at TooltipContributions; the rest of the list is not shown but
        // is still counted in hidden.
        var shown = report.Contributions.Take(tunables.TooltipContributions).ToList();
        // Hidden counts both the contributions cut here and those the report already left out.
        // Example: 7 contributions, a cap of 5 and 3 omitted give 5 lines and "and 5 more".
        var hidden = report.Contributions.Count - shown.Count + report.OmittedContributions;

        var lines = shown.Select(cause => Line(cause, report.Unit, localizer, format)).ToList();
        return new CauseTooltipModel(
            Value: Amount(report.Value, report.Unit, format),
            Change: Change(report, format),
            ChangeTone: ChangeTone(report),
            Lines: lines,
            More: More(hidden, localizer, format),
            Sentence: BiggestCause(report, localizer, format),
            Footer: Footer(canOpen, device, localizer));
    }

    /// <summary>The big figure: money as money, a count as a count.</summary>
    public static string Amount(long value, CauseUnit unit, UiFormat format) => unit switch
    {
        CauseUnit.Cents => format.Money(value),
        CauseUnit.Hundredths => format.Money(value),
        _ => format.Count(value),
    };

    /// <summary>A signed change: money as a signed money delta, anything else as a signed count.</summary>
    public static string SignedAmount(long change, CauseUnit unit, UiFormat format) => unit switch
    {
        CauseUnit.Cents => format.SignedMoneyDelta(change),
        CauseUnit.Hundredths => format.SignedMoneyDelta(change),
        _ => format.SignedDelta(change),
    };

    /// <summary>
    /// How the player opens the full breakdown, worded for their input device.
    /// Null when the breakdown cannot be opened.
    /// </summary>
    public static string? Footer(bool canOpen, InputDevice device, ILocalizer localizer)
    {
        if (!canOpen)
        {
            return null;
        }
        return device switch
        {
            InputDevice.Gamepad => localizer.Get("Press A for the full breakdown"),
            InputDevice.Touch => localizer.Get("Tap for the full breakdown"),
            _ => localizer.Get("Click for the full breakdown"),
        };
    }

    /// <summary>
    /// The line's tone follows the sign of its own amount, not of the overall change.
    /// </summary>
    private static CauseLine Line(CauseContribution cause, CauseUnit unit, ILocalizer localizer, UiFormat format) =>
        new(
            Label: localizer.Get(cause.LabelKey, Arguments(cause.LabelArgs, unit, localizer, format)),
            Amount: SignedAmount(cause.Amount, unit, format),
            Tone: FeedbackStyle.ToneOf(cause.Amount));

    /// <summary>The change since last week, or null when there is no last week to compare.</summary>
    private static string? Change(CauseReport report, UiFormat format)
    {
        // With no week-ago value there is no change text, and ChangeTone returns Neutral for the
        // same case, so a tone never appears without a figure.
        if (report.ValueWeekAgo is not { } weekAgo)
        {
            return null;
        }
        // The difference is formatted in the report's unit, so Cents and Hundredths both render as
        // a money delta.
        return SignedAmount(report.Value - weekAgo, report.Unit, format);
    }

    private static FeedbackTone ChangeTone(CauseReport report)
    {
        if (report.ValueWeekAgo is not { } weekAgo)
        {
            return FeedbackTone.Neutral;
        }
        return FeedbackStyle.ToneOf(report.Value - weekAgo);
    }

    private static string? More(int hidden, ILocalizer localizer, UiFormat format)
    {
        // Zero or a negative count shows no "more" line at all.
        if (hidden <= 0)
        {
            return null;
        }
        return localizer.Get("and {0} more", format.Count(hidden));
    }

    /// <summary>The one-sentence biggest-cause line, already translated, or null.</summary>
    public static string? BiggestCause(CauseReport report, ILocalizer localizer, UiFormat format)
    {
        if (report.BiggestCause is not { } sentence)
        {
            return null;
        }
        return localizer.Get(sentence.Key, Arguments(sentence.Args, report.Unit, localizer, format));
    }

    /// <summary>
    /// The substitution arguments for a translated string. Text is translated, and a
    /// count or an amount is formatted here before substitution.
    /// </summary>
    private static object[] Arguments(
        IReadOnlyList<CauseArgument> args,
        CauseUnit unit,
        ILocalizer localizer,
        UiFormat format) =>
        args.Select(argument => Argument(argument, unit, localizer, format)).ToArray<object>();

    /// <summary>
    /// Every argument is formatted in the report's unit. A Text argument must carry a TextKey, and
    /// any kind other than Text or Amount is rendered as a count.
    /// </summary>
    private static string Argument(CauseArgument argument, CauseUnit unit, ILocalizer localizer, UiFormat format) =>
        argument.Kind switch
        {
            CauseArgumentKind.Text => localizer.Get(argument.TextKey!),
            CauseArgumentKind.Amount => Amount(argument.Number, unit, format),
            _ => format.Count(argument.Number),
        };
}
