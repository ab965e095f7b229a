using System;
using Godot;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore;

namespace Calrivan.Client.Ui.Login
{
    /// <summary>
    /// The sign-in. With a keyfile for this address there is nothing to
    /// enter, so this is the button - and "Use an invite code" below it for
    /// a host that is new.
    /// </summary>
    public partial class LoginScreen : MenuPanel
    {
        readonly Label _server;

        public LoginScreen(MenuStrings text, ulong keyId) : base("LoginScreen", text.Get("Hearthgrove"))
        {
            WidthSteps = 12;

            // 0 means no key file for this address.
            AddText("Key", keyId != 0
                ? text.Get("Key {0} on this computer.", keyId)
                : text.Get("Logging in with your Steam account."));
            // No wrap, so the server line stays on one row.
            _server = AddText("Server", "");
            _server.AutowrapMode = TextServer.AutowrapMode.Off;

            AddButton("UseInvite", text.Get("Use an invite code"), () => InviteWanted?.Invoke());
            LogInButton = AddButton("LogIn", text.Get("Log in"), () => LogInPressed?.Invoke(), primary: true);
        }

        public Button LogInButton { get; }
        public event Action? LogInPressed;
        public event Action? InviteWanted;

        /// <summary>"Log in" is disabled while busy, and the row above it
        /// says why.</summary>
        public void ShowServer(string line, bool busy)
        {
            _server.Text = line;
            LogInButton.Disabled = busy;
        }

        /// <summary>What a human's button press does here. Tests call this,
        /// not the signal.</summary>
        public void LogIn()
        {
            // While busy the press is ignored, just as the disabled button would ignore it.
            if (!LogInButton.Disabled) LogInPressed?.Invoke();
        }

        /// <summary>What the screen shows, for the tests: the server line, and
        /// whether "Log in" is busy.</summary>
        public string StateText() => $"server='{_server.Text}' busy={LogInButton.Disabled}";

        public override void _Ready()
        {
            base._Ready();
            // Deferred, so the button is in the tree before it takes focus.
            Callable.From(() =>
            {
                // The screen may have been closed before the deferred call runs.
                if (GodotObject.IsInstanceValid(LogInButton) && LogInButton.IsInsideTree()) LogInButton.GrabFocus();
            }).CallDeferred();
        }
    }
}
