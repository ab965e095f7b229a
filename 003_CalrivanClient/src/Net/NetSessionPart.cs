using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Perf;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Net;

// Owns the simulated session for the lifetime of the selector run, and provides what the rest of
// the stack needs: the host as its own service and as the perf window's world source, the zone,
// and the login gate the selector screens follow.
public sealed class NetSessionPart : ILaunchPart
{
    Action? _afterHold;
    ServerEndpoint? _server;
    KeyControlSource? _controls;
    ServerProbe? _probe;

    public string Id => "net.session";
    public int Order => 100;
    public NetSimHost Host { get; private set; } = null!;

    // The camps of the loaded zone; empty when no zone was loaded.
    public IReadOnlyList<ZoneCamp> Camps { get; private set; } = Array.Empty<ZoneCamp>();

    public void Attach(ClientContext context)
    {
        // Created and provided even when the context is not played; only the probe and controls
        // below depend on Played.
        Host = new NetSimHost();

        // The zone the host simulates over: .zone only - the glade is content, not an engine
        // default. A launch without a zone just leaves the default.
        var environment = context.Launch.Values.TryGetValue("zone", out var zone) ? zone : null;
        if (WorldSpace.LoadZone(environment) is { } content)
        {
            WorldSpace.UseZone(content.Zone);
            Host.Config = Host.Config with { Zone = content.Zone };
            Camps = content.Camps;
            // The same zone file the gate reads, for the view to classify what stands there.
            context.Provide(content);
        }

        // Before the presenter parts, which add themselves to it.
        context.ScreenRoot.AddChild(Host);
        // Under the host's own service, so a perf window resolves the session's transport
        // without knowing what its viewport is called.
        context.Provide<INetSimHost>(Host);
        context.Provide<IPerfWorldSource>(Host);
        context.Provide(Host);
        context.Provide(this);
        // When not played, _controls stays null, so Join and LogIn return without doing anything.
        if (!context.Played) return;

        _server = ServerEndpoint.Parse(context.Launch.Values);
        var gate = context.Locks;
        _controls = new KeyControlSource(context.Keys)
        {
            // Keyboard never authors while the UI holds the game input.
            Enabled = () => !gate.GameInput.IsLocked,
            // The overlays are not modal: the world behind them keeps reading the axes, the
            // buttons just must not act.
            ButtonsOff = () => context.Service<UiInputMode>()?.GameButtonsOff == true,
            MovementOff = () => context.Service<UiInputMode>()?.MovementOff == true,
            // Last device read picks cursor vs stick for the aim path.
            PadAims = () => (context.Service<IActiveInput>()?.Device
                ?? ActiveInputTracker.Last) == InputDevice.Gamepad,
        };

        // The transport's own state words.
        Host.StateChanged += state => GD.Print($"net: {state} ({_server.Host}:{_server.Port})");
        // The input reader's diagnostics, with the lock count the gate reads.
        var live = _controls;
        // Captures the local, so the lambda always reads this reader.
        Host.InputDiagnostics = () => live.Diagnostics(gate.GameInput.Count);

        context.Launch.Values.TryGetValue("look", out var lookText);

        // ONE probe against `--server` (carrying any explicit `--world`, which wins over the
        // advert). A hello with a world fills it in when none was given; no answer keeps the
        // endpoint as given and logs it.
        _probe = new ServerProbe(_server.Host, _server.Port);
        _probe.Done += hello => OnHello(hello, lookText);
        // The probe is polled once per host frame until OnHello unhooks it.
        Host.FrameStarting += PollProbe;
        Gate = LoginGate.Probing;
    }

    void PollProbe(double _)
    {
        if (_probe == null || Host == null) return;
        _probe.Poll(Host.NowMs);
    }

    void OnHello(ServerHello.Info? hello, string? lookText)
    {
        // Disposed and unhooked before the hold check, so a deferred hello replays the same result
        // rather than probing again.
        _probe?.Dispose();
        _probe = null;
        if (Host != null) Host.FrameStarting -= PollProbe;
        if (_server == null) return;

        // Still holding join: remember the hello and run once released.
        if (Held)
        {
            _afterHold = () => OnHello(hello, lookText);
            return;
        }

        Hello = hello;
        // An explicit nonzero world wins over the advertised one.
        if (hello is { WorldId: > 0 } ep && _server.WorldId == 0)
            _server = _server with { WorldId = ep.WorldId };
        GD.Print(hello is { } h
            ? $"net: server {_server.Host}:{_server.Port} world {h.WorldId}, "
                + $"key login {(h.Login ? "on" : "off")}"
            : $"net: server {_server.Host}:{_server.Port} did not answer the hello; "
                + $"world {(_server.WorldId > 0 ? _server.WorldId : 1)}");

        if (lookText != null)
        {
            // An unknown `--look=` logs in without a look, and a warning names what was wrong.
            LookChoice? preset;
            if (!LookChoice.TryParse(lookText, out var parsed) || !parsed.IsValid)
            {
                GD.PushWarning("net: --look=" + lookText + " is not a pilot look (build,outfit,skin,hair[,freckles]); the server picks one");
                preset = null;
            }
            else preset = parsed;
            // Assigned directly rather than through SetGate, so GateChanged does not fire for
            // None.
            Gate = LoginGate.None;
            Join(preset);
            return;
        }

        var hasTicket = _server.Invite != null || KeyFileLogin.CanLogIn(_server);
        // A server with key login: LogIn with a ticket, else Invite. A server without key login:
        // Look. No answer: LogIn with a ticket, else Unreachable.
        var gate = hello is { Login: true } ? (hasTicket ? LoginGate.Login : LoginGate.Invite)
            : hello != null ? LoginGate.Look : (hasTicket ? LoginGate.Login : LoginGate.Unreachable);
        SetGate(gate);
    }

    // Join hold: set from the shell before its transition; OnHello runs only after the hold
    // releases.
    public bool Held { get; private set; }
    public void Hold() => Held = true;

    public void Release()
    {
        Held = false;
        var deferred = _afterHold;
        // Cleared before the call, so a Hold taken inside the replay can defer again without being
        // wiped.
        _afterHold = null;
        deferred?.Invoke();
    }

    // The selector wires each screen to the session: the login window on Probing, the
    // let-me-pick form on Look.
    public LoginGate Gate { get; private set; }
    public ServerHello.Info? Hello { get; private set; }
    public event Action<LoginGate>? GateChanged;

    public void SetGate(LoginGate gate)
    {
        // Setting the same gate twice raises GateChanged once.
        if (Gate == gate) return;
        Gate = gate;
        GateChanged?.Invoke(gate);
    }

    // The server answered its hello without key login, and the pilot has not joined yet.
    public bool AwaitingLook => Gate == LoginGate.Look && !_joined;

    // The endpoint the session resolved.
    public ServerEndpoint? Server => _server;

    // The device reader the host was started with - the shell polls its AimFromStick to render the
    // prompts; null before the host starts.
    public KeyControlSource? Controls => _controls;

    bool _joined;

    public void Join(LookChoice? look)
    {
        if (Host == null || _server == null || _controls == null) return;
        _joined = true;
        Host.Part<AppearanceSendPart>()?.SendOnStart(look);
        // The look path asks the host to send the character login; LogIn below passes false.
        Host.Start(_server, new LiteNetTransport(), _controls, sendCharacterLogin: true);
    }

    public void LogIn(string? invite = null)
    {
        if (Host == null || _server == null || _controls == null) return;
        _joined = true;
        Host.Part<AppearanceSendPart>()?.SendOnStart(null);
        // `invite` wins over `--invite=`, and is used once: the field is cleared so a later
        // press does not spend it again.
        var endpoint = invite != null ? _server with { Invite = invite } : _server;
        Host.Start(endpoint, new LiteNetTransport(), _controls, sendCharacterLogin: false);
        // Cleared from _server, not from endpoint, so an invite from `--invite=` is spent by the
        // first press as well.
        _server = _server with { Invite = null };
    }

    // The cursor can only be read once the world view exists, so the view hands its read
    // operation over here. null is "no aim from the mouse this frame".
    public void SetMouseAim(Func<(int X, int Y)?> aim)
    {
        if (_controls != null) _controls.MouseAim = aim;
    }

    // Sends a chosen look to the live session's client.
    public bool SendLook(LookChoice look)
        => AppearanceSendPart.Send(Host?.Client, look);

    public void Detach()
    {
        _probe?.Dispose();
        _probe = null;
        LaunchNodes.Free(Host);
    }
}
