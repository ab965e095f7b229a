/*
 * Keeps a stack of mouse tools whose top, while alive, is the active tool, and fires enable,
 * disable and remove callbacks as tools are pushed or removed. Every change goes through Change,
 * which queues it, so a change started from inside a callback runs after the current one instead
 * of nesting. Tick drops destroyed Godot tools from the top and cancels the active tool when the
 * cancel key is down. Exceptions from callbacks and listeners go to ListenerError instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Shell.Input;

public sealed class MouseToolStack : IMouseToolStack
{
    private readonly IGameLocks _locks;
    private readonly Func<object> _foremostWindow;
    private readonly List<IMouseTool> _tools = new();
    /// <summary>
    /// Uses reference equality, so windows match by identity even if their type overrides Equals.
    /// </summary>
    private readonly HashSet<object> _builders = new(ReferenceEqualityComparer.Instance);
    private readonly Queue<Action> _pending = new();
    private bool _changing;
    private IWorldPointer _pointer;

    public MouseToolStack(IGameLocks locks, Func<object> foremostWindow = null, IWorldPointer pointer = null)
    {
        _locks = locks ?? throw new ArgumentNullException(nameof(locks));
        _foremostWindow = foremostWindow ?? (() => null);
        // Passes a lambda instead of the current value, so UiPointer is read each time the lambda
        // runs, after any later assignment.
        _pointer = pointer ?? new MouseWorldPointer(null, () => UiPointer);
    }

    public IUiPointerState UiPointer { get; set; }

    public IWorldPointer Pointer
    {
        get => _pointer;
        set => _pointer = value ?? throw new ArgumentNullException(nameof(value));
    }

    public Action<string, Exception> ListenerError { get; set; } = SafeEvents.PushError;
    public event Action<IMouseTool> ActiveToolChanged;
    /// <summary>
    /// A destroyed top tool yields null here but stays in the list until it is pruned.
    /// </summary>
    public IMouseTool Active => _tools.Count > 0 && Alive(_tools[^1]) ? _tools[^1] : null;
    public bool InBuildTool => (Active?.IsBuilder ?? false) ||
                               _foremostWindow() is { } w && _builders.Contains(w);

    public void Enable(IMouseTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        if (!Alive(tool)) throw new ArgumentException("Cannot enable a destroyed tool.", nameof(tool));
        Change(() =>
        {
            if (!Alive(tool)) return;                     // tool destroyed since it was queued
            var previous = Active;
            if (previous == tool) return;                 // already active
            // Removing first moves an already listed tool to the top instead of duplicating it.
            // The list changes before the callbacks run, so the outgoing tool's OnDisable already
            // sees the new Active.
            _tools.RemoveAll(t => t == tool);
            _tools.Add(tool);
            Call(previous, t => t.OnDisable(), "disable");
            Call(tool, t => t.OnEnable(), "enable");
            Notify();
        });
    }

    public void Remove(IMouseTool tool)
    {
        ArgumentNullException.ThrowIfNull(tool);
        Change(() =>
        {
            // This is captured before removal. Only the top tool was enabled, so only it gets
            // OnDisable, while OnRemove runs even if the tool was not on top or not listed.
            var wasTop = _tools.Count > 0 && _tools[^1] == tool;
            _tools.RemoveAll(t => t == tool);
            if (wasTop) Call(tool, t => t.OnDisable(), "disable");
            Call(tool, t => t.OnRemove(), "remove");
            if (!wasTop) return;
            PruneDeadTop();                               // onRemove may have destroyed tools under the top
            Call(Active, t => t.OnEnable(), "enable");
            Notify();
        });
    }

    public void RegisterBuilderWindow(object window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _builders.Add(window);
    }

    public void UnregisterBuilderWindow(object window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _builders.Remove(window);
    }

    /// <summary>
    /// Returns false if game input is locked, the pointer is over UI, a modal is open (a null
    /// UiPointer counts as none), or the active tool disallows any bit of the feature.
    /// </summary>
    public bool MouseUsableFor(GameFeature feature) =>
        !_locks.GameInput.IsLocked && !Pointer.IsOverUi && UiPointer?.ModalOpen != true &&
        ((Active?.DisallowedFeatures ?? GameFeature.None) & feature) == 0;

    public bool CancelActive()
    {
        var active = Active;
        if (active == null || !active.CanEscape) return false;
        Remove(active);
        return true;
    }

    public bool Tick(IKeyMappingRegistry keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        Change(() =>
        {
            if (_tools.Count == 0 || Alive(_tools[^1])) return;
            PruneDeadTop();
            Call(Active, t => t.OnEnable(), "enable");
            Notify();
        });
        // Short-circuits, so the tool is cancelled only when the key is down, the mouse is usable
        // and the active tool can escape. True means it was removed.
        return keys.IsDown(new[] { "generalCancel" }) && MouseUsableFor(GameFeature.None) && CancelActive();
    }

    private void PruneDeadTop()
    {
        while (_tools.Count > 0 && !Alive(_tools[^1])) _tools.RemoveAt(_tools.Count - 1);
    }

    /// <summary>
    /// Non-Godot tools always count as alive, while Godot objects count as alive until freed.
    /// </summary>
    private static bool Alive(IMouseTool tool) => tool is not Godot.GodotObject g || Godot.GodotObject.IsInstanceValid(g);
    // ------------------------------------------------------------------ helpers
    private void Call(IMouseTool tool, Action<IMouseTool> callback, string what)
    {
        if (tool == null || !Alive(tool)) return;
        try { callback(tool); }
        catch (Exception e) { ListenerError("MouseToolStack." + what, e); }
    }

    private void Notify() => SafeEvents.Raise(ActiveToolChanged, Active, nameof(MouseToolStack) + "." +
        nameof(ActiveToolChanged), ListenerError);

    private void Change(Action mutation)
    {
        _pending.Enqueue(mutation);
        // On a re-entrant call the mutation stays queued, and the outer loop runs it after the
        // current one.
        if (_changing) return;
        _changing = true;
        try
        {
            while (_pending.Count > 0) _pending.Dequeue()();
        }
        finally
        {
            // Reset even when a mutation throws, so later calls to Change still drain the queue.
            _changing = false;
        }
    }
}
