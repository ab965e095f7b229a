/*
 * Runs the Rune Bench for one client context. Attach collects the window controller, localizer and
 * hotkeys. In played sessions it also installs a sink that sends rune intents. It then adds a
 * holder node whose per-frame Tick repaints the open window only when a hashed signature of
 * weapon, coins, gear and bag changes or a new reject arrives. Open builds the window from a model
 * that comes from the Test hook or from the client's own gear. It wires the window's events to
 * Sink and clears Window once the frame closes.
 */
using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Runes.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Runes;

/// <summary>The Rune Bench: shows a weapon's sockets and the bag's runes, and
/// forwards socket and unsocket requests to the sink.</summary>
public sealed class RuneBenchPart : ILaunchPart
{
    private WindowController? _windows;
    private ILocalizer? _text;
    private WindowHotkeys? _keys;
    private NetSimHost? _host;
    private Node? _holder;
    /// <summary>
    /// Weapon slot the bench shows; set in Open and flipped by the window's SwitchWeapon event.
    /// </summary>
    private ItemSlot _weapon;
    /// <summary>
    /// Last signature painted; Tick sets it to 0 to force a repaint, which is skipped only if the
    /// fresh signature is also 0.
    /// </summary>
    private long _signature;
    /// <summary>
    /// Client reject count already seen; a different live count means a new reject to show.
    /// </summary>
    private int _rejects;
    /// <summary>
    /// Reject key shown under the bench; empty means no reject.
    /// </summary>
    private string _rejectKey = "";

    public string Id => "ui.runes";

    public int Order => 947;

    /// <summary>The open bench's window; <c>null</c> while closed.</summary>
    public RuneBenchWindow? Window { get; private set; }

    /// <summary>Where installs and removals go; <c>null</c> while nothing takes them.</summary>
    public IRuneBenchSink? Sink { get; set; }

    /// <summary>Test hook: the model the bench draws for a weapon slot.
    /// <c>null</c>: none.</summary>
    public Func<ItemSlot, RuneBenchModel>? Test { get; set; }

    /// <summary>Assurance: installs sent on the wire.</summary>
    public int Sockets { get; private set; }

    /// <summary>Assurance: removals sent on the wire.</summary>
    public int Unsockets { get; private set; }

    public bool IsOpen => Window?.Frame?.IsOpen == true;

    /// <summary>Script-driven rune reject for screenshot proof. Empty means none.</summary>
    public string TestReject { get; set; } = "";

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        // Without either service, Attach stops before creating a holder, hotkey, menu entry or
        // Provide, so Open stays a no-op.
        if (_windows == null || _text == null)
        {
            return;
        }
        // Only a played session with a simulation host gets the wire sink; otherwise Sink keeps
        // whatever was assigned.
        if (context.Played && context.Service<NetSimHost>() is { } sim)
        {
            _host = sim;
            Sink = new ClientSink(sim);
        }

        // The holder calls Tick from _Process, so repainting polls once per frame.
        _holder = new RuneBenchHolder(Tick)
        {
            Name = "RuneBenchHolder",
            State = StateText,
        };
        context.ScreenRoot.AddChild(_holder);

        _keys?.Bind("interfaceRuneBench", Toggle);

        if (context.Service<PauseMenu>() is { } menu)
        {
            menu.AddEntry("Runes", _text.Get("ui.runes.menu"),
                () =>
                {
                    menu.Close();
                    Open();
                });
        }

        context.Provide(this);
    }

    public void Detach()
    {
        // Unbinds and closes first, then frees the holder only if Godot still considers it valid.
        _keys?.Unbind("interfaceRuneBench");
        Close();
        if (_holder != null && GodotObject.IsInstanceValid(_holder))
        {
            _holder.QueueFree();
        }
        _holder = null;
        _windows = null;
    }

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
            return;
        }
        Open();
    }

    public void Open()
    {
        if (_windows == null || _text == null || IsOpen)
        {
            return;
        }

        // Picks the slot of the predicted weapon, cast through byte; with no client it falls back
        // to MainHand.
        _weapon = _host?.Client is { } gear ? (ItemSlot)(byte)RuneRules.WeaponSlot(gear.PredictedActions.Weapon) : ItemSlot.MainHand;
        // Snapshots the current reject count so rejects from before opening are not shown.
        _rejects = _host?.Client?.RuneRejects ?? 0;
        _rejectKey = "";
        var model = Model();
        // No model (no Test hook and no client with gear) means no window.
        if (model == null)
        {
            return;
        }

        var window = new RuneBenchWindow(model, _text);
        // A send counts only when the sink returns true; a null Sink yields false.
        window.Socket += (weapon, socket, bag) =>
        {
            if (Sink?.Socket(weapon, socket, bag) ?? false)
            {
                Sockets++;
            }
        };
        window.Unsocket += (weapon, socket, bag) =>
        {
            if (Sink?.Unsocket(weapon, socket, bag) ?? false)
            {
                Unsockets++;
            }
        };
        window.SwitchWeapon += () =>
        {
            // OffHand goes to MainHand, any other slot goes to OffHand; Signature folds in
            // _weapon, so the next Tick also sees a change.
            _weapon = _weapon == ItemSlot.OffHand ? ItemSlot.MainHand : ItemSlot.OffHand;
            if (Model() is { } next)
            {
                window.Show(next, _rejectKey);
            }
        };
        window.Closed += () => { window.Frame?.Close(); };
        Window = window;
        _signature = Signature();
        // The guard keeps a later window's reference from being cleared by an earlier window's
        // Closing.
        _windows.SpawnContent(window).Closing += () =>
        {
            // However the window went away, the part's reference goes.
            if (Window == window)
            {
                Window = null;
            }
        };
    }

    public void Close()
    {
        if (Window?.Frame is { IsOpen: true } frame)
        {
            frame.Close();
        }
        // Window is cleared even if the frame was already closed.
        Window = null;
    }

    /// <summary>Repaints the open bench when a reject arrives or the gear,
    /// bag or coins change.</summary>
    public void Tick()
    {
        if (!IsOpen || Window == null)
        {
            return;
        }
        // A live reject takes precedence; TestReject is checked only when the client's count is
        // unchanged.
        if (_host is { Client: { } client } && client.RuneRejects != _rejects)
        {
            _rejects = client.RuneRejects;
            _rejectKey = RuneBenchModel.RejectKey(client.LastRuneReject.Item2);
            _signature = 0;
        }
        else if (TestReject.Length > 0 && _rejectKey != RuneBenchModel.RejectKey(TestReject))
        {
            _rejectKey = RuneBenchModel.RejectKey(TestReject);
            _signature = 0;
        }
        var signature = Signature();
        // An unchanged signature skips rebuilding the model entirely.
        if (signature == _signature)
        {
            return;
        }
        _signature = signature;
        if (Model() is { } model)
        {
            Window.Show(model, _rejectKey);
        }
    }

    private RuneBenchModel? Model()
    {
        if (Test != null)
        {
            return Test(_weapon);
        }
        if (_host is not { Client: { HasGear: true } client })
        {
            return null;
        }
        var items = ItemCatalog.Shipped;
        // The item lookup returns null for handles missing from the shipped catalog.
        return RuneBenchModel.Of(_weapon, client.OwnGear, client.OwnBag, client.Coins,
            h => items.TryGet(h, out var def) ? def : null, client.RuneDefs);
    }

    private long Signature()
    {
        if (Test != null)
        {
            var test = Test(_weapon);
            // Folds values base 31: starting at t, slot runes 3 then 5 give (t*31+3)*31+5, and
            // each bag rune adds rune plus bag slot.
            var total = ((byte)_weapon) * 31L + test.Coins;
            foreach (var slot in test.Slots)
            {
                total = total * 31 + slot.Rune;
            }
            foreach (var rune in test.Runes)
            {
                total = total * 31 + rune.Rune + rune.BagSlot;
            }
            // XOR with 7919 only marks whether a reject is present, so a switch between two
            // non-empty keys leaves the hash unchanged; Tick zeroes _signature for that case.
            return total ^ (_rejectKey.Length > 0 ? 7919 : 0);
        }
        if (_host?.Client is not { } client)
        {
            // Without a client the signature is 0.
            return 0;
        }
        // Weighs the shown weapon by 1000003 plus coins, then folds the definition and three runes
        // of both weapon slots whichever is shown.
        long s = ((byte)_weapon) * 1000003L + client.Coins;
        foreach (var wslot in new[] { ItemSlot.MainHand, ItemSlot.OffHand })
        {
            var entry = client.OwnGear[(byte)wslot];
            s = s * 31 + entry.Def;
            s = s * 31 + entry.Rune0;
            s = s * 31 + entry.Rune1;
            s = s * 31 + entry.Rune2;
        }
        for (var i = 0; i < client.OwnBag.Length; i++)
        {
            // Each bag entry adds Def*7+Count after multiplying by 31; for example, Def 2 and
            // Count 3 add 17.
            s = s * 31 + client.OwnBag[i].Def * 7u + client.OwnBag[i].Count;
        }
        return s ^ (_rejectKey.Length > 0 ? 7919 : 0);
    }

    /// <summary>State-dump line.</summary>
    public string StateText() =>
        $"open={(IsOpen ? 1 : 0)} sockets={Sockets} unsockets={Unsockets} {Window?.StateText()}";

    /// <summary>A socket sink that sends rune requests on the wire; the
    /// server decides.</summary>
    private sealed class ClientSink(NetSimHost host) : IRuneBenchSink
    {
        public bool Socket(ItemSlot weapon, int socket, int bagSlot)
        {
            // Negative bag slots are refused before sending; socket and bag slot are then cast to
            // byte.
            if (bagSlot < 0)
            {
                return false;
            }
            var sequence = host.Client?.SendRuneIntent(RuneOp.Socket, weapon, (byte)socket, (byte)bagSlot);
            // True only for a positive sequence; a missing client gives null and so false.
            return sequence is > 0;
        }

        public bool Unsocket(ItemSlot weapon, int socket, int bagSlot)
        {
            if (bagSlot < 0)
            {
                return false;
            }
            var sequence = host.Client?.SendRuneIntent(RuneOp.Unsocket, weapon, (byte)socket, (byte)bagSlot);
            return sequence is > 0;
        }
    }
}

/// <summary>The rune bench's own node: drives the per-frame tick and the
/// state-dump line.</summary>
public partial class RuneBenchHolder(Action tick) : Node
{
    /// <summary>
    /// Parameterless constructor with a no-op tick, for building the node without a part.
    /// </summary>
    public RuneBenchHolder() : this(() => { })
    {
    }

    /// <summary>The state-dump line.</summary>
    public Func<string> State { get; init; } = () => "";

    public override void _Process(double delta) => tick();

    public string StateText() => State();
}
