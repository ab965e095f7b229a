namespace Calrivan.Client.Shell.Contracts;

using System;

/// <summary>
/// Activates a tool, derives the feature disallowance set and the tool-updating flag, manages
/// pointer visibility (game inputs and mouse tools, never UI clients), reports the
/// mouse-usable-for condition, and suppresses Escape.
/// </summary>
public interface IMouseToolStack
{
    /// <summary>
    /// Nullable, because having no tool active is a valid state.
    /// </summary>
    IMouseTool? Active { get; }

    /// <summary>
    /// Enable and Remove change the active tool, and ActiveToolChanged reports the change.
    /// </summary>
    void Enable(IMouseTool tool);

    void Remove(IMouseTool tool);

    /// <summary>
    /// Builder toolbar windows opt into pointer visibility through this presence pair: a window
    /// extends the in-build-tool mouse-usable test while it is registered. Windows carry only a
    /// visibility flag and this presence (ShowMouseCursor); there is no pickable mode.
    /// </summary>
    void RegisterBuilderWindow(object window);

    /// <summary>
    /// Pass the same object given to RegisterBuilderWindow. Otherwise the window's presence keeps
    /// InBuildTool true.
    /// </summary>
    void UnregisterBuilderWindow(object window);

    /// <summary>True while a tool with IsBuilder is active, or while a toolbar window is open.</summary>
    bool InBuildTool { get; }

    /// <summary>
    /// Mouse-usable-for(F): no Picking, Delete or DragDelete (cleared features included) in the
    /// disallowance set and InBuildTool. Mouse-routed interactions must require MouseUsableFor.
    /// </summary>
    bool MouseUsableFor(GameFeature feature);

    /// <summary>The host wires the pointer over the Windows canvas and the modal-open flag here.</summary>
    IUiPointerState? UiPointer { get; set; }

    /// <summary>Emitted whenever the active tool changes.</summary>
    event Action<IMouseTool>? ActiveToolChanged;
}
