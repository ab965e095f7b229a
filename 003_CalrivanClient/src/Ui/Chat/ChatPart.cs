using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Trade;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Chat;

/// <summary>
/// The chat that lives over the game itself, so it runs after the world rather than before it:
/// it needs the relation to each speaker and the port all of it talks through, and it wants
/// the pause menu to exist to put itself in. Pushes the model first and the screen last.
/// </summary>
public sealed class ChatPart : ILaunchPart
{
    public string Id => "ui.chat";
    public int Order => 943;

    public ChatViewModel? Model { get; private set; }
    public ChatBox? Box { get; private set; }
    public ChatBubbles? Bubbles { get; private set; }
    public UiContextMenu? Menu { get; private set; }

    private WindowController? _windows;
    private ILocalizer? _text;
    private WindowHotkeys? _keys;
    private IEscapeHierarchy? _escape;
    private CanvasLayer? _canvas;
    private UiTheme? _theme;
    private Control? _root;
    private NetSimHost? _host;
    private Action<double>? _poll;
    private Action<NetSessionState>? _state;
    private Calrivan.ClientCore.GameClient? _session;
    private int _transfers;
    private IActiveInput? _input;
    /// <summary>
    /// The delegate is held once so Push and Remove on the escape hierarchy always receive the same
    /// instance.
    /// </summary>
    private readonly Action _collapse;

    public ChatPart() => _collapse = Collapse;

    public void Attach(ClientContext context)
    {
        // Outside a played session with a net host nothing is attached, and Detach then finds only
        // nulls.
        if (!context.Played || context.Service<NetSimHost>() is not { } host) return;
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        // This returns before anything is subscribed, so an early exit leaves Detach nothing to
        // undo.
        if (_windows is null || _text is null || _keys is null) return;
        _escape = context.Service<IEscapeHierarchy>();

        // The client is read through a lambda on every poll because the host's client can be
        // replaced.
        NetChatSource source = new(() => host.Client);
        _host = host;
        _poll = _ =>
        {
            source.Poll();
            // Transfers are checked every frame, right after that frame's chat has been polled.
            CloseOnTransfer(host.Client);
        };
        host.FrameStarting += _poll;
        // Leaving the world for any state closes every screen here.
        _state = state => { if (state != NetSessionState.InWorld) CloseScreens(); };
        host.StateChanged += _state;
        IActiveInput? input = _input = context.Service<IActiveInput>();

        Model = new ChatViewModel(source, _text);

        _canvas = new CanvasLayer { Name = "ChatHud", Layer = 50 };
        // Ignore keeps the full-screen root from swallowing clicks meant for the world underneath.
        _root = new Control { Name = "ChatRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _canvas.AddChild(_root);
        _theme = new UiTheme(_root, context.Settings);

        Box = new ChatBox(Model, _text, _escape);
        // On a gamepad the panel keeps focus only while no window is open in front of it.
        Box.Panel.KeepsPadFocus = () => input?.Device == InputDevice.Gamepad && _windows?.Foremost is not { IsOpen: true };
        Box.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        // The panel grows upward from the bottom-left corner, 16 pixels in from each edge.
        Box.GrowVertical = Control.GrowDirection.Begin;
        Box.OffsetLeft = 16;
        Box.OffsetBottom = -16;
        Action<ChatRow> trade = row => TradeWith(context, host, row);
        Box.Panel.Trade = trade;
        Box.ActionsRequested += (row, origin)
            => Menu?.Open(origin, ChatActions.For(Model, _text, row, WhisperFromBox, reasons => Menu?.Open(origin, reasons), trade));
        _root.AddChild(Box);

        Menu = new UiContextMenu(_escape);
        _root.AddChild(Menu);
        // The canvas joins the screen only after its children exist, so it appears complete.
        context.ScreenRoot.AddChild(_canvas);

        // Bubbles live in the scene, over the unit, and need the world's height for each unit.
        if (context.Service<IWorldTooltipController>() is { } tips && context.Service<NetWorldView>() is { } view)
        {
            Bubbles = new ChatBubbles(tips, view.EntityPosition) { Lift = view.MarkLift };
            context.ScreenRoot.AddChild(Bubbles);
            // Bubbles is read on each line because Detach clears it while this handler stays
            // subscribed to the model.
            Model.SayArrived += line => Bubbles?.Show(line.Entity, Model.BubbleText(line));
        }

        _keys.Bind("interfaceChat", OnChatKey);
        context.Provide(this);
        // The world screen's own door to this chat.
        context.Service<PauseMenu>()?.AddEntry("Chat", _text.Get("ui.chat.title"),
            () => { context.Service<PauseMenu>()?.Close(); Toggle(); });
    }

    public void Detach()
    {
        _keys?.Unbind("interfaceChat");
        if (_host is not null && _poll is not null) _host.FrameStarting -= _poll;
        if (_host is not null && _state is not null) _host.StateChanged -= _state;
        // Collapsing first takes the escape entry out before the nodes are freed.
        Collapse();
        _theme?.Dispose();
        // The scene may already have freed these nodes, so each one is checked before QueueFree.
        if (Bubbles is not null && GodotObject.IsInstanceValid(Bubbles)) Bubbles.QueueFree();
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Bubbles = null;
        Box = null;
        Menu = null;
        _windows = null;
    }

    /// <summary>Opens or collapses the panel and its escape entry as one.</summary>
    public void Toggle()
    {
        if (Box is null) return;
        if (Box.IsExpanded) Collapse();
        else
        {
            Box.Expand();
            // The escape entry is pushed only on expand. Every path that collapses the panel
            // removes it.
            _escape?.Push(_collapse);
        }
    }

    public void Collapse()
    {
        _escape?.Remove(_collapse);
        if (Box is not null && GodotObject.IsInstanceValid(Box)) Box.Collapse();
    }

    /// <summary>The interface screens and this panel. The scene has gone under all of them.</summary>
    public void CloseScreens()
    {
        Collapse();
        Menu?.Close();
        Box?.Close();
        Bubbles?.Clear();
    }

    /// <summary>
    /// A transfer rebases every id in the world. Every menu here names rows by id, and the
    /// panel's most recent rows are the ids most likely to mean somebody else now.
    /// </summary>
    private void CloseOnTransfer(Calrivan.ClientCore.GameClient? client)
    {
        if (!ReferenceEquals(client, _session))
        {
            // A different client, or the first one seen, only records its transfer count as a
            // baseline and closes nothing.
            _session = client;
            _transfers = client?.Transfers ?? 0;
            return;
        }

        // No client, or an unchanged count, means no transfer has happened since the last frame.
        if (client is null || client.Transfers == _transfers) return;
        _transfers = client.Transfers;
        CloseScreens();
    }

    /// <summary>Opens the panel for typing, unless a control already holds the focus.</summary>
    private void OnChatKey()
    {
        // Another focused control keeps the chat key as ordinary typing.
        if (Box is null || _root?.GetViewport()?.GuiGetFocusOwner() is not null) return;
        Box.Open("");
    }

    /// <summary>Opening a whisper to somebody the menu here said. From the world menu and the
    /// trade one it is the same act: open, keyboard up, the name in front of the caret.</summary>
    public void WhisperTo(string name)
    {
        if (Box is null) return;
        // Outside gamepad input this opens the whisper tab for typing. On a gamepad the panel is
        // expanded and given the name instead.
        if (_input?.Device != InputDevice.Gamepad) WhisperFromBox(name);
        else
        {
            if (!Box.IsExpanded) Toggle();
            Box.Panel.WhisperTo(name);
        }
    }

    /// <summary>
    /// Name or person, to whoever the panel names.
    /// </summary>
    private static void TradeWith(ClientContext context, NetSimHost host, ChatRow row)
    {
        // uint.MaxValue means the row carries no entity, so the player is looked up by name. An
        // unknown name still passes uint.MaxValue on.
        uint id = row.Line.Entity != uint.MaxValue ? row.Line.Entity
            : host.Client?.PlayerNamed(row.Line.Name) ?? uint.MaxValue;
        context.Service<TradePart>()?.RequestWith(id);
    }

    /// <summary>Whisper is how it gets talked to: the named tab open and the keyboard up
    /// with the draft ready.</summary>
    private void WhisperFromBox(string name)
    {
        Model?.SetChannel(ChatChannel.Whisper, name);
        Box?.Open("");
    }
}
