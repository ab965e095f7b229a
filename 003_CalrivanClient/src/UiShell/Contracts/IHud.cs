namespace Calrivan.Client.UiShell.Contracts;

using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;

public interface IHud
{
    IReadOnlyList<IMenuButton> BottomButtons { get; }

    IReadOnlyList<IMenuButton> SideButtons { get; }

    /// <summary>
    /// The side flag picks SideButtons over BottomButtons.
    /// </summary>
    void AddButton(IMenuButton button, bool side);

    /// <summary>
    /// The order value places the readout among the others.
    /// </summary>
    void AddReadout(string id, Control readout, int order);

    /// <summary>
    /// A readout that opens its cause on hover (architecture's HUD UI): the observer
    /// follows the live value, consults the cause registry for this <paramref name="id"/>,
    /// hands the caller's pointer transition per-event facts the positions cannot recover,
    /// and reports <paramref name="options"/>' trend into the record the tooltip lays out
    /// from. The shipped catalogues' term "trend" replaces the abandoned "flowrate" on
    /// every surface; the system and file identifiers keep their spelling.
    /// </summary>
    void AddTrendReadout(string id, Control readout, int order, Func<long> value, TrendOptions options);

    /// <summary>The same readout's own fixed identifier; null closes what anchors at it.</summary>
    void SetReadoutContext(string id, Func<string>? context);

    /// <summary>The readout control, the dialog's placement anchor.</summary>
    Control ReadoutAnchor(string id);

    /// <summary>Readout tooltips close while Act Now covers this HUD readout (architecture).</summary>
    void SetReadoutCoveredByActNow(string id, bool covered);

    Control? QuestTracker { get; set; }

    Control? TopThoughtsPanel { get; set; }

    /// <summary>
    /// This is settable, so callers can hide or restore the side menu.
    /// </summary>
    bool SideMenuHidden { get; set; }
}
