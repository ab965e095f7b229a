/*
 * Holds inspector sizing constants and the rules for how an inspector is presented. Floating is
 * allowed only with keyboard and mouse input, or when no active input is known. A pinned entry
 * sits side by side on wide reference screens and collapses to a tab otherwise.
 */
using System;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>Inspector width and floating/pinned presentation rules (<c>InspectorPresentationRules</c>).</summary>
public static class InspectorPresentationRules
{
    public const int InspectorWidth = 360;
    public const int SecondInspectorMinReferenceWidth = 1600;

    public static bool FloatingAllowed(Calrivan.Client.Settings.Contracts.IActiveInput? activeInput) =>
        activeInput is null || activeInput.Device == Calrivan.Client.Settings.Contracts.InputDevice.KeyboardMouse;

    public static InspectorPinnedPresentation PinnedPresentation(bool hasPinned, double referenceScreenWidth)
    {
        // Width is checked before hasPinned, so NaN, infinite or negative widths throw even with
        // nothing pinned; 1600 gives SideBySide, 1599.9 gives CollapsedTab.
        if (!double.IsFinite(referenceScreenWidth) || referenceScreenWidth < 0) throw new ArgumentOutOfRangeException(nameof(referenceScreenWidth));
        if (!hasPinned) return InspectorPinnedPresentation.None;
        return referenceScreenWidth >= SecondInspectorMinReferenceWidth ? InspectorPinnedPresentation.SideBySide : InspectorPinnedPresentation.CollapsedTab;
    }
}

/// <summary>Result of selecting something hidden behind the inspector (<c>InspectorSelectionCovered</c>).</summary>
public sealed record InspectorSelectionCovered(Godot.Vector3 WorldPoint, Godot.Rect2 FreeScreenRect);
