using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
/// A stack of modal menus on their own canvas layer. Escape closes them last-opened-first.
/// </summary>
public partial class MenuLayer : CanvasLayer
{
    /// <summary>The canvas layer the stack owns.</summary>
    public const int CanvasLayerIndex = 95;

    private UiTheme? _theme;

    /// <summary>
    /// The modal dim opacity, applied to the alpha of the <c>scrim</c> token.
    /// </summary>
    public const float LightDim = 0.35f;

    private readonly List<Modal> _stack = [];

    /// <summary>Builds the layer.</summary>
    public MenuLayer()
    {
        Name = "Menus";
        // Always keeps menus and Frame running while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        Layer = CanvasLayerIndex;

        Root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Ignore };
        // The scrim stops mouse input so clicks never reach the play view. Root and every holder
        // ignore the mouse, so clicks that miss a panel land on the scrim.
        Scrim = new ColorRect { Name = "Scrim", MouseFilter = Control.MouseFilterEnum.Stop, Visible = false };
        // Added first, the scrim stays Root's first child and draws beneath every holder added
        // later.
        Root.AddChild(Scrim);
        AddChild(Root);
    }

    /// <summary>The escape hierarchy fed by each panel's cancel action.</summary>
    public IEscapeHierarchy? Escape { get; set; }

    /// <summary>Fired after the stack changes.</summary>
    public event Action? Changed;

    /// <summary>The root control the panels sit under.</summary>
    public Control Root { get; }

    /// <summary>The dim behind the panels.</summary>
    public ColorRect Scrim { get; }

    /// <summary>The open panels, bottom first.</summary>
    public IReadOnlyList<Control> Open
    {
        get
        {
            // A fresh list is built on each read, so callers can close panels while iterating it.
            var panels = new List<Control>(_stack.Count);

            foreach (Modal modal in _stack)
            {
                panels.Add(modal.Panel);
            }

            return panels;
        }
    }

    /// <summary>The panel on top, or null when none is open.</summary>
    public Control? Top => _stack.Count is 0 ? null : _stack[^1].Panel;

    /// <summary>Whether any menu is open.</summary>
    public bool ModalOpen => _stack.Count > 0;

    /// <summary>Applies <paramref name="settings"/>' values and listens to them.</summary>
    /// <param name="settings">The profile settings store.</param>
    public void UseTheme(ISettingsStore settings)
    {
        // The previous theme is disposed so only one stays attached to Root.
        _theme?.Dispose();
        _theme = new UiTheme(Root, settings);
        ApplyTokens();
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        Root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        Scrim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        ApplyTokens();
    }

    /// <summary>Fired once per processed frame.</summary>
    public event Action? Frame;

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        Frame?.Invoke();
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        while (_stack.Count > 0)
        {
            // Closing top-first lets each Close retire its cancel from Escape and raise Changed.
            // The loop ends because every Close removes one entry.
            Close(_stack[^1].Panel);
        }

        _theme?.Dispose();
        _theme = null;
    }

    /// <summary>Adds <paramref name="panel"/> on top with its back action on Escape.</summary>
    /// <param name="panel">The menu control.</param>
    /// <param name="cancel">Invoked when Escape or Back would close it; null keeps Escape away.</param>
    public void Push(Control panel, Action? cancel) => Add(panel, cancel, anchor: null);

    /// <summary>
    /// Adds <paramref name="panel"/> inset from the left edge and centred vertically, so the world behind
    /// stays in view.
    /// </summary>
    /// <param name="panel">The component.</param>
    /// <param name="cancel">Invoked when Escape or Back would close it; null keeps Escape away.</param>
    public void PushAside(Control panel, Action? cancel) => Add(panel, cancel, anchor: null, aside: true);

    /// <summary>
    /// Adds a pull-down, its top edge a small gap below <paramref name="anchor"/>'s bottom edge at the anchor's left.
    /// </summary>
    /// <param name="panel">The menu control.</param>
    /// <param name="anchor">The control the panel hangs below.</param>
    /// <param name="cancel">Invoked when Escape or Back would close it; null keeps Escape away.</param>
    public void PushAnchored(Control panel, Control anchor, Action? cancel) => Add(panel, cancel, anchor);

    /// <summary>Whether <paramref name="panel"/> is open.</summary>
    /// <param name="panel">The menu control.</param>
    /// <returns>True while it is on the stack.</returns>
    public bool IsOpen(Control panel) => IndexOf(panel) >= 0;

    /// <summary>Removes the panel from the stack. A panel that is not open is a no-op.</summary>
    /// <param name="panel">The menu control.</param>
    public void Close(Control panel)
    {
        int index = IndexOf(panel);
        if (index < 0)
        {
            return;
        }

        Modal modal = _stack[index];
        // The entry is removed before Changed fires, so listeners see the new stack.
        _stack.RemoveAt(index);

        if (modal.Cancel is not null)
        {
            Escape?.Remove(modal.Cancel);
        }

        // Only a holder still parented to Root is detached. QueueFree then frees the holder and
        // the panel inside it.
        if (modal.Holder.GetParent() == Root)
        {
            Root.RemoveChild(modal.Holder);
        }

        modal.Holder.QueueFree();
        // The scrim hides only when the last panel closes. Closing a lower panel leaves it up.
        Scrim.Visible = _stack.Count > 0;

        Changed?.Invoke();
    }

    /// <summary>
    /// Registers or retires an open panel's back rung.
    /// </summary>
    /// <param name="panel">The open panel.</param>
    /// <param name="active">Whether Escape closes it.</param>
    public void SetCancelActive(Control panel, bool active)
    {
        int index = IndexOf(panel);
        // Panels pushed without a cancel have no rung to register or retire.
        if (index < 0 || _stack[index].Cancel is not { } cancel)
        {
            return;
        }

        if (active)
        {
            Escape?.Push(cancel);
        }
        else
        {
            Escape?.Remove(cancel);
        }
    }

    private void Add(Control panel, Action? cancel, Control? anchor, bool aside = false)
    {
        ArgumentNullException.ThrowIfNull(panel);

        // A panel already open is ignored, so its cancel is never registered twice.
        if (IsOpen(panel))
        {
            return;
        }

        Control holder = anchor is not null ? Anchored(panel, anchor)
            : aside ? Aside(panel)
            : Centred(panel);
        // Later holders draw above earlier ones, matching the bottom-first stack.
        Root.AddChild(holder);
        _stack.Add(new Modal(panel, holder, cancel));

        if (cancel is not null)
        {
            Escape?.Push(cancel);
        }

        Scrim.Visible = true;
        ApplyTokens();
        Changed?.Invoke();
    }

    private Control Aside(Control panel)
    {
        var holder = new MarginContainer
        {
            Name = panel.Name + "Holder",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        // The inset is twice the space_6 token once the tokens can be read, so a Space(6) of 24
        // gives 48. Before that, a fixed 64 is used.
        int margin = Root.IsInsideTree() && Root.HasThemeConstant("space_6", "Tokens") ? 2 * new UiTokens(Root).Space(6) : 64;
        holder.AddThemeConstantOverride("margin_left", margin);

        panel.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        panel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        holder.AddChild(panel);
        return holder;
    }

    private static Control Centred(Control panel)
    {
        var holder = new CenterContainer
        {
            Name = panel.Name + "Holder",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        holder.AddChild(panel);
        return holder;
    }

    private Control Anchored(Control panel, Control anchor)
    {
        var holder = new Control
        {
            Name = panel.Name + "Holder",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        holder.AddChild(panel);

        // An anchor outside the tree gives an empty rect, which puts the panel at the left edge
        // one gap below the top.
        Rect2 frame = anchor.IsInsideTree() ? anchor.GetGlobalRect() : new Rect2(Vector2.Zero, Vector2.Zero);
        panel.Position = new Vector2(frame.Position.X, frame.End.Y + new UiTokens(Root).Space(1));

        return holder;
    }

    private int IndexOf(Control panel)
    {
        for (int i = 0; i < _stack.Count; i++)
        {
            // Panels match by reference, never by equality.
            if (ReferenceEquals(_stack[i].Panel, panel))
            {
                return i;
            }
        }

        return -1;
    }

    private void ApplyTokens()
    {
        // Before _Ready or without a theme, the colour is left alone. _Ready and UseTheme apply it
        // again later.
        if (!Root.IsInsideTree() || Root.Theme is null)
        {
            return;
        }

        UiTokens tokens = new UiTokens(Root);
        Color scrim = tokens.Colour("scrim");
        // The scrim token's own alpha is scaled rather than replaced, so a token alpha of 1.0
        // gives 0.35 and 0.8 gives 0.28.
        Scrim.Color = new Color(scrim, scrim.A * LightDim);
    }

    private sealed record Modal(Control Panel, Control Holder, Action? Cancel);
}
