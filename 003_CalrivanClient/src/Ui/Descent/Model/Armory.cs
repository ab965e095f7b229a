using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.Ui.Descent.Model;

/// <summary>The run's kit slots as the HUD holds them.</summary>
public static class Armory
{
    /// <summary>The slots copied out, so a view never shares the list it was read from; empty
    /// slots stay null.</summary>
    public static IReadOnlyList<string> SlotsView(IReadOnlyList<string> slots) => slots.ToArray();
}
