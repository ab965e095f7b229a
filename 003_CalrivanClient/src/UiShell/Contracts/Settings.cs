/*
 * Immutable records with value equality that carry new-game choices, save-list entries and hint
 * text.
 */
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// By default money and goals are on and research is off.
/// </summary>
public sealed record NewGameOptions(bool Money = true, bool Research = false, bool Goals = true);

public sealed record SaveListEntry(string Path, string ParkName, System.DateTime SavedAtUtc, string ParkDateText,
    long MoneyCents, int GuestCount, int RatingPermille, SaveFileKind Kind, bool IsAutosave,
    Godot.Texture2D Preview, IReadOnlyList<string> Mods);

public sealed record HintMessage(string Id, string Title, string Text);
