/*
 * Immutable value holding a gated dialogue entry's index, key, NeedKey, A and B.
 */
using System;

namespace Calrivan.Client.Ui.Dialogue;

public readonly record struct DialogueGatedView(int Index, string Key, string NeedKey, int A, int B);
