namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// Pure rules for stepping a list's selection with item-cycling presses, kept free of UI types.
/// </summary>
public static class ItemCycling
{
    /// <summary>
    /// True when an item-cycling press on a list window should move its selection: the
    /// window is open and the foremost one, and nothing else is taking the gesture.
    ///
    /// A <b>text field</b> owns the arrows, and cycling from inside one is how a list and
    /// its search box end up disagreeing about which row the player is looking at. While
    /// <paramref name="inputLocked"/> holds (the host maps a turn in progress here) the
    /// press is ignored, and a window with a tab row takes no item-cycling press either.
    /// The seam stays UI-agnostic and headless-testable.
    /// </summary>
    public static bool Allowed(
        bool windowOpen, bool foremost, bool textFocused, bool inputLocked, bool windowHasTabs)
    {
        // Every condition must pass; any single one refuses the press, so their order does not
        // change the result.
        if (!windowOpen)
        {
            return false;
        }

        if (!foremost)
        {
            return false;
        }

        if (textFocused)
        {
            return false;
        }

        if (inputLocked)
        {
            return false;
        }

        if (windowHasTabs)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The index after stepping by <paramref name="direction"/>, wrapping at either end.
    /// With no valid selection a forward step lands on the first item and any other on
    /// the last. <c>null</c> when there is nothing to step onto.
    /// </summary>
    public static int? Next(int current, int direction, int count)
    {
        // An empty or negative count gives nothing to select.
        if (count <= 0)
        {
            return null;
        }

        // Any index outside [0, count), -1 included, counts as no selection. In range, the wrap
        // gives 4 for -1 from 0 over 5 items, and 3 for -7, because direction % count keeps the
        // sum above -count before count is added.
        var noSelection = current < 0 || current >= count;
        if (noSelection && direction > 0)
        {
            return 0;
        }

        if (noSelection)
        {
            return count - 1;
        }

        // true mod, not C#'s truncated %.
        return ((current + (direction % count)) + count) % count;
    }
}
