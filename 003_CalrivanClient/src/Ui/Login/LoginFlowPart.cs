/*
 * Drives the connection screens from two sources: the session's login gate and the host's
 * connection state and character replies. Attach subscribes to both and replays a gate already
 * reached. OnGate chooses between the invite screen, an idle login screen, or an automatic login
 * when the server already holds an invite. OnState closes every screen on entering the world and,
 * on a disconnect, rebuilds the right screen with a message. Each screen goes through Push and
 * CloseAll, which share the _locked flag, so game input and camera locks are taken at most once
 * and released together.
 */
using System;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Hud;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Login
{
    /// <summary>
    /// The connection screens: ask the host where to connect, then ask for the
    /// invite the owner gave - or, for a host this computer has been on, just
    /// log in again, because its key is on disk.
    /// </summary>
    public sealed class LoginFlowPart : ILaunchPart
    {
        /// <summary>
        /// Null until Attach finds a host, layer and strings. Detach clears the session and host
        /// again.
        /// </summary>
        NetSessionPart? _session;
        NetSimHost? _host;
        MenuLayer? _layer;
        MenuStrings? _text;
        IGameLocks? _locks;
        /// <summary>
        /// True while this part holds one push on each of the game-input and camera locks.
        /// </summary>
        bool _locked;

        /// <summary>Tests press the screen's own buttons.</summary>
        public InviteScreen? Invite { get; private set; }

        public LoginScreen? Login { get; private set; }
        public CharacterSelect? Select { get; private set; }
        public Look.LookPicker? Create { get; private set; }

        public string Id => "ui.login";
        public int Order => 931;

        public void Attach(ClientContext context)
        {
            // Played clients only.
            if (!context.Played) return;
            _session = context.Service<NetSessionPart>();
            _layer = context.Service<MenuLayer>();
            _text = context.Service<MenuStrings>();
            // Without a host, layer or strings no screen can be built, so nothing is subscribed
            // and every later call stays idle.
            if (_session?.Host == null || _layer == null || _text == null) return;
            _host = _session.Host;
            _locks = context.Locks;

            _session.GateChanged += OnGate;
            _host.StateChanged += OnState;
            _host.CharacterReplied += OnReply;

            // The host may have answered before anything was listening.
            switch (_session.Gate)
            {
                case LoginGate.Invite:
                // Earlier gates are left to the GateChanged event once the handler is attached.
                case LoginGate.Login: OnGate(_session.Gate); break;
            }
        }

        public void Detach()
        {
            // Unsubscribes before CloseAll, so closing screens cannot re-enter the handlers.
            if (_session != null) _session.GateChanged -= OnGate;
            if (_host != null)
            {
                _host.StateChanged -= OnState;
                _host.CharacterReplied -= OnReply;
            }
            CloseAll();
            _session = null;
            _host = null;
        }

        string Address
        {
            get
            {
                var server = _session?.Server;
                return server == null ? "" : $"{server.Host}:{server.Port}";
            }
        }

        void OnGate(LoginGate gate)
        {
            if (gate == LoginGate.Invite) { OpenInvite(""); return; }
            // A server entry that already carries an invite logs in at once with a null code, and
            // the screen shows busy so Log in cannot be pressed twice.
            if (gate == LoginGate.Login && _session?.Server?.Invite != null)
            {
                OpenLogin(busy: true);
                _session.LogIn(null);
                return;
            }
            if (gate == LoginGate.Login) OpenLogin(busy: false);
        }

        void OpenInvite(string line = "")
        {
            CloseAll();
            var screen = new InviteScreen(_text!);
            // An empty line falls back to the plain server address. OnState passes the reason for
            // the last disconnect instead.
            screen.ShowServer(line.Length > 0 ? line : _text!.Get("Server {0}", Address));
            screen.Redeemed += code =>
            {
                screen.ShowServer(_text!.Get("Connecting to {0}", Address));
                // Stays disabled until OnState re-enables it after a failed attempt.
                screen.RedeemButton.Disabled = true;
                _session!.LogIn(code);
            };
            Invite = screen;
            Push(screen);
        }

        void OpenLogin(bool busy, string line = "")
        {
            CloseAll();
            var screen = new LoginScreen(_text!, KeyFileLogin.KeyIdOnFile(_session!.Server));
            screen.ShowServer(line.Length > 0 ? line : _text!.Get(busy ? "Connecting to {0}" : "Server {0}", Address), busy);
            screen.LogInPressed += () =>
            {
                screen.ShowServer(_text!.Get("Connecting to {0}", Address), busy: true);
                _session!.LogIn(null);
            };
            screen.InviteWanted += () => OpenInvite();
            Login = screen;
            Push(screen);
        }

        void OpenSelect()
        {
            CloseAll();
            var select = new CharacterSelect(_text!);
            select.EnterPressed += id => _host?.SendCharacter(CharacterOp.Enter, id, default);
            select.CreatePressed += OpenCreate;
            select.DeletePressed += (id, name) =>
                _host?.SendCharacter(CharacterOp.Delete, id, new Appearance(0, 0, 0, 0, 0, name));
            Select = select;
            Push(select);
        }

        void OpenCreate()
        {
            // Only one creation picker exists at a time. A second Create press is ignored.
            if (Create != null) return;
            var appearance = new Look.LookPicker(_text!, LookChoice.Default, beforeJoin: false, create: true);
            var keyboard = new PadKeyboard("NameKeyboard", "abcdefghijklmnopqrstuvwxyz\u00E5\u00E4\u00F6\u00E9\u00FC-",
                appearance.NicknameField, appearance.NicknameTyped, names: true,
                _text!.Get("Delete"), _text!.Get("Space"), space: false);
            appearance.NameSlot.AddChild(keyboard);
            appearance.Confirmed += look =>
            {
                _host?.SendCharacter(CharacterOp.Create, 0, look.ToAppearance());
                CloseCreate();
            };
            appearance.Cancelled += CloseCreate;
            Create = appearance;
            // CloseCreate is also the layer's cancel action, so backing out clears Create the same
            // way Cancel does.
            _layer!.Push(appearance, CloseCreate);
            keyboard.FocusFirst();
        }

        void CloseCreate()
        {
            if (Create == null) return;
            // The layer may already be freed during teardown, so it is checked before Close.
            if (_layer != null && GodotObject.IsInstanceValid(_layer)) _layer.Close(Create);
            Create = null;
            if (Select != null && GodotObject.IsInstanceValid(Select)) Select.FocusDefault();
        }

        void OnReply(CharacterReplyPacket reply)
        {
            // The first reply opens the select screen, and later replies refresh it.
            if (Select == null) OpenSelect();
            Select!.Show(reply);
        }

        /// <summary>Whether the session reached the world before it dropped.</summary>
        bool _wasInWorld;

        void OnState(NetSessionState state)
        {
            if (state == NetSessionState.InWorld)
            {
                _wasInWorld = true;
                CloseAll();
                return;
            }
            if (state != NetSessionState.Disconnected || _session == null || _host == null) return;

            var refusal = _host.Refusal;
            // The flag is copied and reset here, so only the first disconnect after reaching the
            // world reports the connection as lost.
            var wasInWorld = _wasInWorld;
            _wasInWorld = false;

            // Before the invite or login stage, only a refusal equal to the described
            // "login.required" moves the gate, to Login when a keyfile can log in and to Invite
            // otherwise.
            if (_session.Gate < LoginGate.Invite)
            {
                if (refusal == LoginRefusal.Describe("login.required"))
                    _session.SetGate(KeyFileLogin.CanLogIn(_session.Server) ? LoginGate.Login : LoginGate.Invite);
                return;
            }

            // A refusal takes priority over a kick, and a kick over a silent drop. For example, a
            // refusal text R gives "address: R".
            var line = refusal != null ? _text!.Get("{0}: {1}", Address, refusal)
                : _host.Kick != null ? _text!.Get("Disconnected from {0}: {1}.", Address, _host.Kick)
                : _text!.Get(wasInWorld ? "The connection to {0} was lost." : "{0} is not answering. Press Log in to try again.", Address);
            // When the invite screen is the only one open, it stays up with the reason and an
            // enabled Redeem. Rebuilding it would clear the typed code.
            if (Invite != null && Login == null && Select == null)
            {
                Invite.ShowServer(line);
                Invite.RedeemButton.Disabled = false;
                return;
            }
            if (KeyFileLogin.CanLogIn(_session.Server)) OpenLogin(busy: false, line);
            else OpenInvite(line);
        }

        /// <summary>
        /// The lock push is guarded by _locked, so a second Push while a screen is open adds no
        /// extra lock that CloseAll would not pop.
        /// </summary>
        void Push(Control screen, Action? cancel = null)
        {
            if (!_locked && _locks != null)
            {
                _locks.GameInput.Push();
                _locks.CameraControl.Push();
                _locked = true;
            }
            _layer!.Push(screen, cancel);
            HudHider.Hide(this, _layer);
        }

        void CloseAll()
        {
            // The creation picker sits on top of the select screen, so it is closed first.
            CloseCreate();
            foreach (Control? screen in new Control?[] { Invite, Login, Select })
                if (screen != null && _layer != null && GodotObject.IsInstanceValid(_layer)) _layer.Close(screen);
            Invite = null;
            Login = null;
            Select = null;
            HudHider.Show(this);
            if (_locked && _locks != null)
            {
                // Pops in the reverse order of the pushes in Push.
                _locks.CameraControl.Pop();
                _locks.GameInput.Pop();
                _locked = false;
            }
        }
    }
}
