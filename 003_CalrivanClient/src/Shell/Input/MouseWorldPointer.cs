using System;
using Godot;
using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Shell.Input;

/// <summary>The mouse cursor's world pointer: over the interface when the host's pointer state
/// says so, soft-snapped only where a build grid answers.</summary>
public sealed class MouseWorldPointer : IWorldPointer
{
    private readonly Func<WorldPointerTarget?>? _softSnap;
    private readonly Func<IUiPointerState?> _uiPointer;

    public MouseWorldPointer(Func<WorldPointerTarget?>? softSnap, Func<IUiPointerState?> uiPointer)
    {
        _softSnap = softSnap;
        _uiPointer = uiPointer;
    }

    public Vector2 ScreenPosition => DisplayServer.MouseGetPosition();

    public WorldPointerKind Kind => WorldPointerKind.MouseCursor;

    public bool IsOverUi => _uiPointer()?.MouseOverUi ?? false;

    public WorldPointerTarget? SoftSnapTarget => _softSnap?.Invoke();
}
