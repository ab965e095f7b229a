using System;
using Godot;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Login
{
    /// <summary>
    /// Where to connect and the code. This answers to the pad - the on-screen
    /// keyboard types the code, or Paste takes it from the clipboard.
    /// </summary>
    public partial class InviteScreen : MenuPanel
    {
        readonly MenuStrings _text;
        readonly LineEdit _code;
        readonly Label _hint;
        readonly Label _server;

        public InviteScreen(MenuStrings text) : base("InviteScreen", text.Get("Tester invite"))
        {
            _text = text;
            WidthSteps = 16;

            AddText("Intro", text.Get("This server needs an invite. Paste the code the owner gave you, or type it. It makes a key for this computer; your invite is personal."));

            Body.AddChild(new Label { Text = text.Get("Invite code"), ThemeTypeVariation = "LabelMuted" });
            var row = new HBoxContainer { Name = "CodeRow" };
            // 40 characters leaves room beyond the 26-character placeholder format.
            _code = new LineEdit { Name = "Code", MaxLength = 40, PlaceholderText = "12-ABCDE-FGHJK-MNPQR-STVWX", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            _code.TextChanged += _ => Sync();
            _code.TextSubmitted += _ => Confirm();
            row.AddChild(_code);
            var paste = new Button { Name = "Paste", Text = text.Get("Paste"), ThemeTypeVariation = "SecondaryButton" };
            // Trim drops the spaces and line breaks that copied text often carries.
            paste.Pressed += () => SetCode(DisplayServer.ClipboardGet().Trim());
            row.AddChild(paste);
            Body.AddChild(row);

            // Crockford's base32 alphabet, with the dash.
            Keyboard = new PadKeyboard("Keyboard", "0123456789ABCDEFGHJKMNPQRSTVWXYZ-", _code, _ => Sync(), names: false, text.Get("Delete"), "", space: false);
            Body.AddChild(Keyboard);

            _hint = AddText("Hint", "");
            _server = AddText("Server", "");
            RedeemButton = AddButton("Redeem", text.Get("Redeem"), Confirm, primary: true);
            // An empty code starts with Redeem disabled and no hint.
            Sync();
        }

        /// <summary>Tests drive the pad, not the slot's delegates.</summary>
        public PadKeyboard Keyboard { get; }

        /// <summary>The menu's default button; it only answers when the code
        /// parses.</summary>
        public Button RedeemButton { get; }

        public event Action<string>? Redeemed;

        /// <summary>What changes while the host is asked, and what it answered.</summary>
        public void ShowServer(string line) => _server.Text = line;

        /// <summary>Put <paramref name="code"/> in the box and redeem it. What
        /// the pad's keys and Redeem do, for the tests that drive the screen.</summary>
        public void Submit(string code)
        {
            SetCode(code);
            Confirm();
        }

        /// <summary>State for the tests: what the field holds, whether it is a
        /// valid code, and the server line.</summary>
        public string StateText() => $"code='{_code.Text}' valid={!RedeemButton.Disabled} server='{_server.Text}'";

        public override void _Ready()
        {
            base._Ready();
            Keyboard.FocusFirst();
        }

        void SetCode(string code)
        {
            _code.Text = code;
            // Caret at the end, so the next pad key appends.
            _code.CaretColumn = code.Length;
            Sync();
        }

        void Sync()
        {
            // Only the pass/fail result is used; Confirm sends the trimmed text, not the parsed
            // value.
            bool valid = InviteCode.TryParse(_code.Text, out _);
            RedeemButton.Disabled = !valid;
            _hint.Text = _code.Text.Length == 0 ? ""
                : _text.Get(valid ? "Looks right. Press Redeem." : "An invite looks like 12-ABCDE-FGHJK-MNPQR-STVWX.");
        }

        void Confirm()
        {
            // Enter in the field also lands here, so this guard stops an invalid code, or a second
            // send while connecting.
            if (RedeemButton.Disabled) return;
            Redeemed?.Invoke(_code.Text.Trim());
        }
    }
}
