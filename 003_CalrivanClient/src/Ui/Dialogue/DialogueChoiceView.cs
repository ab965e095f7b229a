/*
 * Immutable value holding a dialogue choice's index, key, end flag and optional tag.
 */
using System;
using Godot;

namespace Calrivan.Client.Ui.Dialogue;

public readonly record struct DialogueChoiceView(int Index, string Key, bool Ends, string Tag = "");
