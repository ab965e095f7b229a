using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Dialogue;

/// <summary>
/// The owner of conversations. An `OP_DIALOGUE_OPEN` / `NODE` opens the
/// panel, spawned through the <see cref="WindowController"/>; a `CLOSE`
/// closes it. The choice, the trade and the bank hand-off go back THROUGH
/// the sink, which reaches the NetSimHost's client. The part ticks from
/// its holder child, added to ScreenRoot in Attach.
/// </summary>
public sealed class DialoguePart : ILaunchPart
{
    public string Id => "ui.dialogue";
    public DialoguePanel? Panel { get; private set; }

    /// <summary>
    /// Where a trade "buy/sell" goes -- raised with the npc after the vendor
    /// open is sent, so a listener can show the shop panel.
    /// </summary>
    public event Action<uint>? VendorRequested;

    /// <summary>
    /// Where a "Take a portrait" goes -- raised with the npc after this
    /// panel has closed.
    /// </summary>
    public event Action<uint>? RenderRequested;

    public IDialogueSink? Sink { get; set; }
    public int Chosen { get; private set; }
    public int Closes { get; private set; }
    public int VendorOpens { get; private set; }

    /// <summary>
    /// TEST SEAM: a conversation and a catalog to render with no server.
    /// A missing catalog falls back to the NetWorldView's, then to the
    /// shipped one.
    /// </summary>
    public (DialogueOpenPacket? Dialogue, NpcCatalog? Catalog)? Test { get; set; }

    /// <summary>
    /// The part's place in the launch order.
    /// </summary>
    public int Order => Ordered;
    private const int Ordered = 945;

    private WindowController? _windows;
    private ILocalizer? _text;
    private NetSimHost? _host;
    private Node? _holder;
    private bool _serverClosed;
    private (uint, byte)? _dismissed;
    private Func<NetWorldView?> _view = () => null;

    public void Attach(ClientContext context)
    {
        // Outside play, or without a host, nothing is attached; the holder is never added, so Tick
        // never runs.
        if (!context.Played) return;
        if (context.Service<NetSimHost>() is not { } host) return;
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        // Tick needs both of these too; without them the part stays inert and no panel can open.
        if (_windows is null || _text is null) return;
        _host = host;
        // The view is looked up on each call, so a NetWorldView provided after Attach is still
        // found.
        _view = () => context.Service<NetWorldView>();
        Sink = new ClientSink(host);
        _holder = new DialogueHolder(Tick)
        {
            Name = "DialogueHolder",
            State = StateText,
        };
        context.ScreenRoot.AddChild(_holder);
        context.Provide<DialoguePart>(this);
    }

    public void Detach()
    {
        // Closes as the server would, so detaching sends no close request and records no
        // dismissal.
        CloseFromServer();
        if (_holder is not null && GodotObject.IsInstanceValid(_holder))
            _holder.QueueFree();
        _holder = null;
        _windows = null;
    }

    /// <summary>
    /// Reads like "open=1 chosen=2 closes=0 vendor=1 " followed by the panel's own state.
    /// </summary>
    public string StateText() =>
        $"open={(Panel?.Frame?.IsOpen == true ? 1 : 0)} chosen={Chosen} closes={Closes} vendor={VendorOpens} {Panel?.StateText() ?? ""}";

    /// <summary>
    /// The peer's conversation, read every frame: a `NODE` for the same
    /// `npc` is shown in place, one for a different `npc` re-spawns the
    /// panel, and no conversation closes it.
    /// </summary>
    public void Tick()
    {
        if (_windows is null || _text is null) return;
        // Catalog order: the test seam's, then the world view's, then the shipped one.
        var npcs = Test?.Catalog ?? _view()?.Npcs ?? NpcCatalog.Shipped;
        if ((Test is { } test ? test.Dialogue : _host?.Client?.Dialogue) is not { } open)
        {
            // A new conversation after the server ends this one may reuse the dismissed npc and
            // seq.
            _dismissed = null;
            CloseFromServer();
            return;
        }
        // The server keeps reporting the node the player just closed; without this check the panel
        // would respawn every frame. A new npc or seq opens again.
        if (_dismissed == (open.Npc, open.Seq)) return;
        _dismissed = null;
        if (Panel?.Frame?.IsOpen == true && Panel.Model.Same(in open)) return;
        var model = new DialogueModel(open, npcs);
        // Same npc with a different node: the window stays and only its content changes.
        if (Panel?.Frame?.IsOpen == true && Panel.Model.Open.Npc == open.Npc)
        {
            Panel.ShowNode(model);
            return;
        }
        // The old panel is closed as server-driven, so switching npc sends no close request.
        CloseFromServer();
        Open(model, _windows, _text);
    }

    private void Open(DialogueModel model, WindowController windows, ILocalizer text)
    {
        var panel = new DialoguePanel(model, text);
        panel.Chose += index =>
        {
            // Counts only choices the sink reports as sent.
            if (Sink?.Choose(index) == true) Chosen++;
        };
        panel.Goodbye += () => panel.Frame?.Close();
        panel.Trade += () =>
        {
            // Read before Close, which runs the Closing handler and sends the dialogue close after
            // the vendor open.
            var npc = panel.Model.Open.Npc;
            if (Sink?.OpenVendor(npc) == true) VendorOpens++;
            // Raised even when the vendor open was not sent.
            VendorRequested?.Invoke(npc);
            panel.Frame?.Close();
        };
        panel.Bank += () =>
        {
            Sink?.OpenBank(panel.Model.Open.Npc);
            panel.Frame?.Close();
        };
        panel.Render += () =>
        {
            var npc = panel.Model.Open.Npc;
            panel.Frame?.Close();
            RenderRequested?.Invoke(npc);
        };
        Panel = panel;
        // Reset before the frame exists, so a close from the player on this panel is sent to the
        // server.
        _serverClosed = false;
        var frame = windows.SpawnContent(panel)!;
        frame.Closing += () =>
        {
            // A server-driven close must not echo a close request or be remembered as a dismissal.
            if (!_serverClosed)
            {
                _dismissed = (panel.Model.Open.Npc, panel.Model.Open.Seq);
                if (Sink?.Close() == true) Closes++;
            }
            // A late Closing from an older panel must not clear the panel that replaced it.
            if (ReferenceEquals(Panel, panel)) Panel = null;
        };
    }

    /// <summary>
    /// A close the SERVER drove -- the Esc path the player drives has
    /// already closed.
    /// </summary>
    private void CloseFromServer()
    {
        if (Panel?.Frame is not { IsOpen: true } frame) return;
        // Set before Close so the Closing handler treats this close as server-driven.
        _serverClosed = true;
        frame.Close();
        Panel = null;
    }

    private sealed class ClientSink(NetSimHost host) : IDialogueSink
    {
        public bool Choose(int index) =>
            host.Client?.RequestDialogueChoice(index, host.NowMs) == true;

        public bool Close() =>
            host.Client?.RequestDialogueClose(host.NowMs) == true;

        /// <summary>
        /// Vendor and bank opens go out only once the client is welcomed; a zero return means
        /// nothing was sent.
        /// </summary>
        public bool OpenVendor(uint npc) =>
            host.Client is { Welcomed: true } client &&
            client.SendVendorIntent(VendorOp.Open, npc, 0, 0, 0, 0, 0) != 0;

        public bool OpenBank(uint npc) =>
            host.Client is { Welcomed: true } client &&
            client.SendBankIntent(BankOp.Open, npc, 0, 0, 0) != 0;
    }
}
