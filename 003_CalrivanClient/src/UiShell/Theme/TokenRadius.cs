/*
 * Four radius tokens, Small as zero, then Medium, Large and Pill.
 */
using Godot;

namespace Calrivan.Client.UiShell.Theme;

public enum TokenRadius
{
    Small,
    Medium,
    Large,
    Pill
}
