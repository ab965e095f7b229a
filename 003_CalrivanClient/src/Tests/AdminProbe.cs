/*
 * Test hook that finds the AdminPart service of a ClientShell, turns on its test-admin flag, and
 * feeds admin chat lines into its model so the resulting state text can be read back. Attach must
 * return true before MakeAdmin or Answer are called, since both use _admin directly.
 */
using GCol = System.Collections.Generic;
using System.Linq;
using System;
using Godot;
using GArr = Godot.Collections.Array;
using GDict = Godot.Collections.Dictionary;
using Godot.Bridge;
using Godot.NativeInterop;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Admin;
using GodotPlugins.Game;

namespace Calrivan.Client.Tests
{
    public partial class AdminProbe : Node
    {
        private AdminPart _admin;

        public bool Attach(Node shell)
        {
            if (shell is not ClientShell s) return false;
            _admin = s.Context.Service<AdminPart>();
            return _admin != null;
        }

        public void MakeAdmin() => _admin.TestAdmin = true;

        public void Answer(string text)
        {
            // Wraps the text in an admin-kind chat line named "Admin" and passes it to the model's
            // Take.
            var line = new Calrivan.ClientCore.ChatLine(1, Calrivan.Protocol.ChatKind.Admin,
                0, 0, 0, "Admin", text,
                null, 0);
            _admin.Model.Take(line);
        }

        public string AdminState() => _admin?.StateText() ?? "";
    }
}
