/*
 * Enumerations for text-entry modes and save-list sort order.
 */
namespace Calrivan.Client.Settings.Contracts;

using Godot;

public enum TextEntryMode { SingleLine, Multiline, Password }

public enum SaveListSort { Date, FileName }
