using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Sound;

/// <summary>
/// Plays <c>ui_click</c> when a button inside the scope is pressed. Internal children count as part of the subtree. Already-built controls are
/// connected on enter; later insertions arrive through the scene tree's node-added event.
/// </summary>
public partial class ButtonClickCues : Node {
    private readonly IUiCueSink _sink;
    private readonly Callable _onPressed;
    private SceneTree _tree;

    public ButtonClickCues(IUiCueSink sink, Node scope) {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        // Built once so that Clicks can compare against this exact callable. Connecting the same
        // callable twice is an error in Godot.
        _onPressed = new Callable(this, MethodName.OnButtonPressed);
        Name = "ButtonClicks";
        ProcessMode = ProcessModeEnum.Always;
    }

    public Node Scope { get; }

    /// <summary>Whether the button already plays the click cue when pressed.</summary>
    public bool Clicks(BaseButton button) => button.IsConnected(BaseButton.SignalName.Pressed, _onPressed);

    public override void _EnterTree() {
        _tree = GetTree();
        _tree.NodeAdded += OnNodeAdded;
        // A freed or not-yet-entered scope is skipped here, so only buttons added later get
        // connected.
        if (GodotObject.IsInstanceValid(Scope) && Scope.IsInsideTree()) {
            ConnectSubtree(Scope);
        }
    }

    public override void _ExitTree() {
        // Unsubscribes from the same tree it joined on enter.
        if (_tree is not null) {
            _tree.NodeAdded -= OnNodeAdded;
        }

        _tree = null;
    }

    private void OnNodeAdded(Node node) {
        if (node is not BaseButton button || !InScope(button)) {
            return;
        }

        Connect(button);
    }

    private bool InScope(Node node) {
        if (!GodotObject.IsInstanceValid(Scope)) {
            return false;
        }

        // The scope node itself counts, so a scope that is a button clicks too.
        return ReferenceEquals(node, Scope) || Scope.IsAncestorOf(node);
    }

    private void ConnectSubtree(Node node) {
        if (node is BaseButton button) {
            Connect(button);
        }

        // Internal children are included so that buttons built inside other controls click as
        // well.
        foreach (var child in node.GetChildren(includeInternal: true)) {
            ConnectSubtree(child);
        }
    }

    private void Connect(BaseButton button) {
        // A button can be seen both by the subtree walk and by the node-added event. This guard
        // keeps it to one connection.
        if (Clicks(button)) {
            return;
        }

        button.Connect(BaseButton.SignalName.Pressed, _onPressed);
    }

    private void OnButtonPressed() => _sink.QueueInputCue("ui_click");
}
