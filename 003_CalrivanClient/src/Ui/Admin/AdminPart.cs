using System.Linq;
using Calrivan.ClientCore;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;

namespace Calrivan.Client.Ui.Admin;

// The admin bench: one window that sends commands as chat over the played
// connection and shows the server's replies. It opens from the
// `interfaceAdmin` hotkey or the pause menu, and only for an admin.
public sealed class AdminPart : ILaunchPart
{
    private WindowController _windows;
    private ILocalizer _text;
    private WindowHotkeys _keys;

    // Lets a test stand up an admin without a connected client.
    public bool TestAdmin { get; set; }
    private NetSimHost _host;
    private global::Godot.Node _holder;

    // Commands typed in the window go out as chat on the bound client; every
    // chat line that client receives is handed to the model.
    public AdminModel Model { get; }

    private GameClient _bound;

    public string Id => "ui.admin";
    public int Order => 949;

    public AdminWindow Window { get; private set; }

    public AdminPart()
    {
        // With no host or no client, the send yields 0 and the command goes nowhere.
        Model = new AdminModel(text =>
            _host?.Client?.SendChat(Calrivan.Protocol.ChatOp.Say, text) ?? 0);
    }

    /// <summary>
    /// Read live, so admin status follows whichever client the host holds at the moment of asking.
    /// </summary>
    public bool IsAdmin => TestAdmin || _host?.Client?.IsAdmin == true;

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        // If any of these services is missing, the part stays inert: no hotkey, holder or menu
        // entry, and Toggle returns at once.
        if (_windows is null || _text is null || _keys is null)
        {
            return;
        }

        // Only a played session has a host, so outside one only TestAdmin can make IsAdmin true.
        _host = context.Played ? context.Service<NetSimHost>() : null;

        _keys.Bind("interfaceAdmin", Toggle);

        // The holder forwards every frame to Tick, which binds to whichever
        // client the host holds at that moment.
        _holder = new AdminHolder(Tick)
        {
            Name = "AdminHolder",
            State = StateText,
        };
        context.ScreenRoot.AddChild(_holder);

        // The menu only offers it to an admin, and Toggle checks again.
        context.Service<PauseMenu>()?.AddEntry("Admin", "Admin",
            () => { context.Service<PauseMenu>()?.Close(); Toggle(); },
            () => IsAdmin);

        context.Provide(this);
    }

    public void Detach()
    {
        _keys?.Unbind("interfaceAdmin");
        // Unsubscribes from the bound client so its chat stops reaching the model after detach.
        Bind(null);
        Window?.Frame?.Close();
        if (_holder is not null && GodotObject.IsInstanceValid(_holder))
        {
            _holder.QueueFree();
        }
        _holder = null;
        _windows = null;
    }

    public void Toggle()
    {
        if (_windows is null || _text is null)
        {
            return;
        }

        // An open window closes even for a non-admin; the admin check only guards opening.
        if (Window?.Frame is { IsOpen: true } f)
        {
            f.Close();
            return;
        }

        if (!IsAdmin)
        {
            return;
        }

        var w = new AdminWindow(Model, _text);
        Window = w;
        // Clears Window only if it is still this window, so a late Closing from an older window
        // cannot drop a newer one.
        _windows.SpawnContent(w).Closing += () =>
        {
            if (ReferenceEquals(Window, w))
            {
                Window = null;
            }
        };
    }

    private void Tick() => Bind(_host?.Client);

    private void Bind(GameClient client)
    {
        // Same client, including null to null, is no change; returning here keeps Take from being
        // subscribed twice to one client.
        if (ReferenceEquals(client, _bound))
        {
            return;
        }
        if (_bound is { })
        {
            _bound.ChatReceivedLine -= Take;
        }
        _bound = client;
        if (_bound is { })
        {
            _bound.ChatReceivedLine += Take;
        }
    }

    private void Take(ChatLine line) => Model.Take(in line);

    // A flat line for headless checks: whether the window is open, whether
    // the player is an admin, and the window's own state.
    public string StateText()
    {
        // An open window for an admin gives "open=1 admin=1 " followed by the window's own state.
        return $"open={((Window?.Frame?.IsOpen == true) ? 1 : 0)}" +
               $" admin={(IsAdmin ? 1 : 0)}" +
               $" {Window?.StateText() ?? ""}";
    }
}
