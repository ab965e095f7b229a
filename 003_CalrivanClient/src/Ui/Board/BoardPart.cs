using System;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Board;

/// <summary>
/// Package <c>ui.board</c> — the BOARD window on a modeless holder at <see cref="BoardWindow.PositionY"/>
/// (`interfaces.md`'s *"the window sits in supply"*), visible without taking input (`ui.md` Rule 3).
/// </summary>
/// <remarks>
/// The window is <b>server-open</b> (`requirements.md` *Window state, Navigation, and Modality*): the server opens
/// it and the close button asks the server.  So the part watches the client's board
/// line each tick and shows or closes to match:
/// <list type="bullet">
/// <item><description>a listing appears → the window appears (and focus moves into it); only
/// the part's <c>ClientSink</c> adapts the buttons to the client.  Tests inject a fixed listing.  <c>Takes</c>/
/// <c>TurnIns</c>/<c>Closes</c> count what the sink accepted.</description></item>
/// <item><description>the player's close is the one way the window closes from this side — and it tells
/// the server (<c>GameClient.RequestBoardClose</c>) while the server still holds the window;
/// <see cref="Closes"/> counts those asks.</description></item>
/// <item><description>a <i>different</i> listing arriving (<c>S_BOARD_LIST</c> supersedes) re-shows in
/// place; the same listing arriving again changes nothing but the age line, refreshed once a minute.</description></item>
/// </list>
/// </remarks>
public sealed class BoardPart : ILaunchPart
{
    private WindowController? _windows;
    private ILocalizer? _text;
    private NetSimHost? _host;
    private Node? _holder;
    private bool _serverClosed;
    /// <summary>
    /// Board id the player closed, or 0 for none. While that board stays listed, Tick keeps the
    /// window shut.
    /// </summary>
    private uint _dismissed;
    // NowMs, not Environment.TickCount64: the window reports a server age, and age starts at arrival — the
    // open 60-second refresh below reads this too, so using another kind of clock there would never come due.
    private long _openedMs;

    public string Id => "ui.board";
    public int Order => 946;
    /// <summary>The shown window — <see langword="null"/> while the board is away or after the close.</summary>
    public BoardWindow? Window { get; private set; }

    /// <summary>
    /// The server adapter, or <see langword="null"/> for quiet UI proof.  A played client gets a sink that
    /// forwards each button to the game client.
    /// </summary>
    public IBoardSink? Sink { get; set; }

    /// <summary>
    /// Listing + catalog injected for a test; from <c>Shell.Test</c> (`agent-testing`), cleared after the pass.
    /// The listing is optional — absent means "no offering" and closes the window.
    /// </summary>
    public (BoardEntry? Board, BoardCatalog? Catalog)? Test { get; set; }

    /// <summary>Actions the sink accepted.</summary>
    public int Takes { get; private set; }
    public int TurnIns { get; private set; }

    /// <summary>Closes the sink accepted.</summary>
    public int Closes { get; private set; }

    public void Attach(ClientContext context)
    {
        // If either service is missing, the part stays inert and Tick returns at once.
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        if (_windows is null || _text is null)
        {
            return;
        }
        // Only a played client with a host gets a sink. Otherwise Sink keeps whatever was set, and
        // null forwards nothing.
        if (context.Played && context.Service<NetSimHost>() is { } host)
        {
            _host = host;
            Sink = new ClientSink(host);
        }
        _holder = new BoardHolder(Tick) { Name = "BoardHolder", State = StateText };
        context.ScreenRoot.AddChild(_holder);
        context.Provide(this);
    }

    /// <summary>
    /// A string read in place of this part's Control tree: whether the window is open, the sink counts,
    /// and what the window holds.
    /// </summary>
    public string StateText() =>
        $"open={(Window?.Frame is { IsOpen: true } ? 1 : 0)} takes={Takes} turnins={TurnIns} closes={Closes} {Window?.StateText()}";

    // ------------------------------------------------------------------

    /// <summary>Read the listing each frame; show, re-show, or close to match it.</summary>
    public void Tick()
    {
        if (_windows is null || _text is null)
        {
            return;
        }
        // What's on offer: a test's listing, else the client's current board line (the newest wins).
        var catalog = Test?.Catalog ?? BoardCatalog.Shipped;
        // A set Test wins even when its Board is null, and that null closes the window.
        var reported = Test.HasValue ? Test.Value.Board : _host?.Client?.Board;
        if (reported is not { } entry)
        {
            // With no listing the dismissal is forgotten, so the same board listed again later
            // reopens.
            _dismissed = 0;
            CloseFromServer();
            return;
        }
        // Dismissed: the player closed this board — stay shut until another board is listed.
        if (_dismissed == entry.Board)
        {
            return;
        }
        // Any other board id clears the dismissal.
        _dismissed = 0;
        var game = _host?.Client;
        // Clamped so a received time ahead of NowMs reads as age 0 rather than a negative age.
        var age = game is null ? 0L : Math.Max(0L, _host!.NowMs - game.BoardReceivedMs);

        // The same listing again: leave the window be.  An open window re-shows the current board roughly
        // once a minute to refresh its age line.
        if (Window?.Frame is { IsOpen: true } && Window.Model.Same(entry))
        {
            // With no host the refresh never comes due, so test listings are shown once.
            if (_host is not null && _host.NowMs - _openedMs >= 60_000)
            {
                _openedMs = _host.NowMs;
                Window.Show(new BoardModel(entry, catalog, age));
            }
            return;
        }
        var model = new BoardModel(entry, catalog, age);
        // The refresh timer restarts with every new model.
        _openedMs = _host?.NowMs ?? 0;

        // A different listing for the same board (traded/selected between looks): re-show in place.
        if (Window?.Frame is { IsOpen: true } && Window.Model.Entry.Board == entry.Board)
        {
            Window.Show(model);
            return;
        }
        // A different board replaces the old window as a server close, so no close request is sent
        // for it.
        CloseFromServer();

        var window = new BoardWindow(model, _text);
        window.Take += request => { if (Sink?.Take(request) == true) Takes++; };
        window.TurnIn += request => { if (Sink?.TurnIn(request) == true) TurnIns++; };
        // The close button only asks the frame to close. The Closing handler below decides whether
        // the server is told.
        window.Closed += () => window.Frame?.Close();
        Window = window;
        // Reset before spawning, because the flag is shared and a previous CloseFromServer left it
        // true.
        _serverClosed = false;
        _windows.SpawnContent(window).Closing += () =>
        {
            // The player's close is the one way this window closes from this side — tell the server it can let go.
            // A close the server caused itself sends nothing.
            if (!_serverClosed)
            {
                _dismissed = window.Model.Entry.Board;
                if (Sink?.Close() == true) Closes++;
            }
            // CloseFromServer may already have cleared Window or a newer window may be assigned,
            // so clear only this one.
            if (ReferenceEquals(Window, window))
            {
                Window = null;
            }
        };
    }

    /// <summary>Close locally because the server already closed it (board-end or superseded) — no request sent.</summary>
    private void CloseFromServer()
    {
        if (Window?.Frame is not { IsOpen: true } frame)
        {
            return;
        }
        // Set before Close so the Closing handler, whenever it runs, sees a server close and sends
        // nothing.
        _serverClosed = true;
        frame.Close();
        Window = null;
    }

    public void Detach()
    {
        // Teardown closes like a server close, so detaching never sends a close request.
        CloseFromServer();
        if (_holder is not null && GodotObject.IsInstanceValid(_holder))
        {
            _holder.QueueFree();
        }
        _holder = null;
        _windows = null;
    }

    /// <summary>Forwards the window's requests to the game client.</summary>
    private sealed class ClientSink : IBoardSink
    {
        private readonly NetSimHost _host;

        public ClientSink(NetSimHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Without a client these return false, and the counters stay unchanged.
        /// </summary>
        public bool Take(int request) => _host.Client?.RequestBoard(request, false, _host.NowMs) ?? false;

        public bool TurnIn(int request) => _host.Client?.RequestBoard(request, true, _host.NowMs) ?? false;

        public bool Close() => _host.Client?.RequestBoardClose(_host.NowMs) ?? false;
    }
}

/// <summary>Registers the part with the launch catalog.</summary>
internal static class BoardLaunchParts
{
    /// <summary>Module initializer; runs before anything reads the catalog.</summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.board", () => new BoardPart());
}
