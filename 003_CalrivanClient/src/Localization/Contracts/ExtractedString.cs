/*
 * Holds one extracted string with its context and optional plural form.
 */
namespace Calrivan.Client.Localization.Contracts;

public readonly record struct ExtractedString(string Context, string Text, string? PluralText = null);
