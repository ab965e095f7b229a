using System;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Talents.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Talents;

/// <summary>Adds the feature to the process: the launch catalog's registration.</summary>
internal static class TalentsLaunchParts
{
    /// <summary>
    /// Runs when the assembly loads, so the part registers without an explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
        => LaunchPartCatalog.Register("ui.talents", () => new TalentsPart());
}

/// <summary>The talent tree window (the <c>interfaceTalents</c> hotkey and a pause menu entry): the player's own definitions read from
/// <see cref="ClientCore.GameClient.TalentDefs">its loaded book</see>, with its live state, level and weapon runes folded in. A per-frame
/// poll on its own holder node repaints the open window whenever the folded inputs change, and prebuilds the next window ahead of time.</summary>
public sealed class TalentsPart : ILaunchPart
{
    /// <summary>The window's id: a prebuild yields when a talents window already exists.</summary>
    private const string WindowId = "talents";

    private WindowController? _windows;
    private ILocalizer? _text;
    private WindowHotkeys? _keys;
    private NetSimHost? _host;
    private Node? _holder;

    /// <summary>The tree the window shows, as the window last switched it.</summary>
    private int _tree;

    /// <summary>The rejected-intent count last folded into the window.</summary>
    private int _rejects;

    /// <summary>The last folded picture's cheap signature.</summary>
    private long _signature;

    /// <summary>The node the prebuilds queue on (the client shell's screen root) and the re-arm flag: the part needs a model before
    /// its window can exist, so the prebuild waits until one can be built.</summary>
    private Node? _anchor;
    private bool _aheadPending;

    /// <summary>The prebuilt window, framed but not yet open: the next open commits it while its frame is still prepared.</summary>
    private TalentsWindow? _ahead;
    private WindowFrame? _aheadFrame;

    /// <summary>The fold signature the prebuilt model carries: an open repaints the prebuild when the signature moved since.</summary>
    private long _aheadSignature;

    public string Id => "ui.talents";
    public int Order => 948;

    /// <summary>The open window, nulled when it closes.</summary>
    public TalentsWindow? Window { get; private set; }

    /// <summary>Where intents go; null without a played host.</summary>
    public ITalentsSink? Sink { get; set; }

    /// <summary>Test-only alternative to the live state: a state and level to model. Null under the game.</summary>
    public Func<(TalentStatePacket State, int Level)>? Test { get; set; }

    /// <summary>Intent sends the sink accepted this session.</summary>
    public int Sent { get; private set; }

    /// <summary>Whether the window is open.</summary>
    public bool IsOpen => Window?.Frame?.IsOpen == true;

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();

        // Without a window controller or localizer the part stays inert: no poll node, no hotkey,
        // no menu entry, and it is not provided.
        if (_windows is null || _text is null)
        {
            return;
        }

        // The sink is set only in a played session with a host; otherwise Send counts nothing
        // unless one is set from outside.
        if (context.Played && context.Service<NetSimHost>() is { } host)
        {
            _host = host;
            Sink = new ClientSink(host);
        }

        _anchor = context.ScreenRoot;
        _aheadPending = true;

        _holder = new TalentsHolder(Tick) { Name = "TalentsHolder", State = StateText };
        context.ScreenRoot.AddChild(_holder);

        _keys?.Bind("interfaceTalents", Toggle);
        PauseMenu? menu = context.Service<PauseMenu>();
        // The pause menu closes itself before the window opens.
        menu?.AddEntry("Talents", _text.Get("ui.talents.menu"), () => { menu.Close(); Open(); });
        context.Provide(this);
    }

    public void Detach()
    {
        // The hotkey is unbound first so it cannot reopen the window during teardown.
        _keys?.Unbind("interfaceTalents");
        Close();
        // The held prebuild's frame is unprepared, not just dropped.
        DropAhead();

        // The screen root may already have freed the holder.
        if (_holder is not null && GodotObject.IsInstanceValid(_holder))
        {
            _holder.QueueFree();
        }

        _holder = null;
        _windows = null;
    }

    /// <summary>The hotkey.</summary>
    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>Open it, if it is not already open: commits a prebuilt window (<see cref="BuildAhead"/>) when one is still prepared,
    /// repainting it when the signature it carries is no longer current, or builds a fresh one.</summary>
    public void Open()
    {
        if (_windows is null || _text is null || IsOpen)
        {
            return;
        }

        // Opening takes the current reject count and clears the note, so rejections from before
        // this open never show.
        _rejects = _host?.Client?.TalentRejects ?? 0;
        _reject = "";

        if (Model() is not { } model)
        {
            return;
        }

        TalentsWindow window = TakeAhead(out long? builtFor) ?? NewWindow(model, _text);

        Window = window;
        _signature = Signature();
        _windows.SpawnContent(window).Closing += () =>
        {
            // An older window's Closing can fire after a newer one was opened; only the window
            // that is still current clears the reference.
            if (ReferenceEquals(Window, window))
            {
                Window = null;
            }

            // The prebuild was consumed; re-arm so the next open starts warm (BuildAhead no-ops while one waits).
            if (_anchor is not null)
            {
                // Closing re-queues a prebuild so the next open can commit a ready window.
                PrebuildQueue.Enqueue(_anchor, BuildAhead, 1d);
            }
        };
        // A prebuild modelled on an older signature is repainted with the current model.
        if (builtFor is { } at && at != _signature)
        {
            window.Show(model, _reject);
        }
    }

    private TalentsWindow NewWindow(TalentsModel model, ILocalizer text)
    {
        TalentsWindow window = new(model, text);
        window.Rank += node => Send(TalentOp.Rank, 0, node);
        window.Refund += node => Send(TalentOp.Refund, 0, node);
        window.Spend += attribute => Send(TalentOp.Spend, (byte)attribute, 0);
        window.RefundAttribute += attribute => Send(TalentOp.RefundAttribute, (byte)attribute, 0);
        window.Bind += (slot, kind, value) => Send(TalentOp.Bind, (byte)slot, value, kind);
        window.Switch += build => Send(TalentOp.Switch, (byte)build, 0);
        window.TreeChanged += tree =>
        {
            // The shown tree changed: force the next tick's fold past the signature.
            _tree = tree;
            // Zero stands in for no signature, so the next tick's comparison sees a change and
            // repaints.
            _signature = 0L;
        };
        return window;
    }

    /// <summary>Build the next window during idle time once a model can be built; <see cref="Open"/> commits it through
    /// <see cref="TakeAhead"/>. No-op while one waits already, or a talents window is open or exists.</summary>
    private void BuildAhead()
    {
        // A talents window that exists but is not open still blocks a prebuild, so two never
        // coexist.
        if (_windows is null || _text is null || _ahead is not null || IsOpen || _windows.Find(WindowId) is not null)
        {
            return;
        }

        TalentsModel? model = Model();
        // Without a model yet, the prebuild re-arms, and Tick queues it again once state and stats
        // have arrived.
        _aheadPending = model is null;

        if (model is null)
        {
            return;
        }

        _ahead = NewWindow(model, _text);
        _aheadFrame = _windows.Prepare(_ahead);
        _aheadSignature = Signature();
    }

    /// <summary>The prebuild to commit, with the fold signature its model carries; the held one is released either way.</summary>
    private TalentsWindow? TakeAhead(out long? builtFor)
    {
        TalentsWindow? window = _ahead;
        // A prebuild is committed only while its frame is still prepared; otherwise it is released
        // and Open builds a fresh window.
        bool commit = window is not null && _windows is not null && _windows.IsPrepared(_aheadFrame);
        builtFor = commit ? _aheadSignature : null;
        _ahead = null;
        _aheadFrame = null;
        return commit ? window : null;
    }

    /// <summary>Discard the held prebuild: unprepares its frame.</summary>
    private void DropAhead()
    {
        _windows?.Unprepare(_aheadFrame);
        _ahead = null;
        _aheadFrame = null;
    }

    /// <summary>Close it, if open, and clear the reference.</summary>
    public void Close()
    {
        if (Window?.Frame is { IsOpen: true } frame)
        {
            frame.Close();
        }

        Window = null;
    }

    /// <summary>Pass an intent to the sink, counting it when the sink accepts it.</summary>
    private void Send(TalentOp op, byte arg, uint value, AbilityKind kind = AbilityKind.Talent)
    {
        if (Sink?.Send(op, arg, value, kind) == true)
        {
            Sent++;
        }
    }

    /// <summary>Poll tick, every frame: queues the pending prebuild once a model can be built, folds a new reject into the note,
    /// and repaints the open window when its signature changed.</summary>
    public void Tick()
    {
        // This check mirrors Model's null conditions, so a queued prebuild can build its model.
        if (_aheadPending && _anchor is not null && (Test is not null
                || _host?.Client is { TalentState: not null, HasStats: true }))
        {
            // The flag is cleared before queueing so each arming queues just one prebuild.
            _aheadPending = false;
            PrebuildQueue.Enqueue(_anchor, BuildAhead, 0d);
        }

        if (!IsOpen || Window is null)
        {
            return;
        }

        // A changed reject count means a new rejection, so its note is taken and a repaint forced.
        if (_host?.Client is { } c && c.TalentRejects != _rejects && _text is not null)
        {
            // A new rejection: its note is folded into the window.
            _rejects = c.TalentRejects;
            string intent = c.LastTalentReject.Item2;
            _reject = _text.Get(TalentText.RejectKey(intent), intent);
            _signature = 0L;
        }

        long now = Signature();
        if (now == _signature)
        {
            return;
        }

        _signature = now;

        if (Model() is { } model)
        {
            Window.Show(model, _reject);
        }
    }

    /// <summary>The window's model: the player's talent book (the shipped one when the client has none), its state and, from the
    /// stats block, its level. Null until both the state and the stats arrived.</summary>
    private TalentsModel? Model()
    {
        // The shipped book is used when there is no client or it has no definitions, including
        // under Test.
        TalentBook integration = _host?.Client?.TalentDefs ?? TalentBook.Shipped();

        if (Test is { } test)
        {
            (TalentStatePacket testState, int level) = test();
            return TalentsModel.Of(integration, testState, level, _tree, 0);
        }

        if (_host?.Client is not { } c || c.TalentState is not { } state || !c.HasStats)
        {
            return null;
        }

        return TalentsModel.Of(integration, state, c.OwnStats.Level, _tree, c.SwitchMsLeft(_host.NowMs), WeaponRunes(c));
    }

    /// <summary>The equipped weapon's rune name keys: empty names when there is no gear yet, the weapon's slot is empty, or a
    /// position holds no known rune.</summary>
    private static string[] WeaponRunes(ClientCore.GameClient c)
    {
        // One name per rune position; unknown or missing runes stay as empty names.
        var names = new string[3];
        Array.Fill(names, "");

        if (!c.HasGear)
        {
            return names;
        }

        // The weapon's slot follows the predicted weapon, not a confirmed one.
        ItemSlotEntry weapon = c.OwnGear[(byte)RuneRules.WeaponSlot(c.PredictedActions.Weapon)];

        if (weapon.Count == 0)
        {
            return names;
        }

        for (var position = 0; position < names.Length; position++)
        {
            RuneDef? rune = c.RuneDefs.Of(weapon.Rune(position));

            if (rune is not null)
            {
                names[position] = Hud.Model.RuneFoodRules.NameKey(rune.Id);
            }
        }

        return names;
    }

    /// <summary>The fold signature the poll gates the repaint on: the active tree, whether a reject note shows, the weapon runes,
    /// the count of states received, the level and the switch countdown in seconds.</summary>
    private long Signature()
    {
        // The tree is scaled and a visible reject note adds a fixed term, so switching trees or
        // showing or clearing a note moves the signature even when the talent state is unchanged.
        long signature = _tree * 7919 + (_reject.Length > 0 ? 104_729 : 0);

        if (Test is { } test)
        {
            (TalentStatePacket state, int level) = test();
            // The test path has no received-state counter, so it hashes the state's slots,
            // spreads, bars and active build directly.
            signature = signature * 31 + level;

            foreach (TalentSlotState slot in state.Slots)
            {
                signature = signature * 31 + slot.Spent * 97 + slot.Spread.Total;

                foreach (AbilityBinding binding in slot.Bar)
                {
                    signature = signature * 31 + (long)binding.Value + (uint)binding.Kind;
                }
            }

            return signature * 31 + state.Active;
        }

        if (_host?.Client is not { } c)
        {
            return signature;
        }

        foreach (string name in WeaponRunes(c))
        {
            signature = signature * 31 + StringComparer.Ordinal.GetHashCode(name);
        }

        // The countdown is cut to whole seconds, so it repaints about once a second rather than
        // every frame: 4500 ms and 4001 ms both give 4, and 3999 ms gives 3.
        return signature * 31 + c.TalentStatesReceived * 1009 + (c.HasStats ? c.OwnStats.Level : 0) * 13
            + c.SwitchMsLeft(_host.NowMs) / 1000L;
    }

    /// <summary>What the poll watches (the debug overlay): window state and the sends this session made.</summary>
    public string StateText() => $"open={(IsOpen ? 1 : 0)} sent={Sent} {Window?.StateText() ?? ""}";

    /// <summary>The player's last reject note, shown by the window.</summary>
    private string _reject = "";

    /// <summary>The client's sink: sends through the host's client, accepted when the send returns a non-zero id.</summary>
    private sealed class ClientSink(NetSimHost host) : ITalentsSink
    {
        public bool Send(TalentOp op, byte arg, uint value, AbilityKind kind)
            => host.Client?.SendTalentIntent(op, arg, value, kind) is > 0;
    }
}

/// <summary>The part's poll node: runs the part's tick every frame.</summary>
public partial class TalentsHolder(Action tick) : Node
{
    /// <summary>
    /// Godot needs a parameterless constructor to instance the node; this one ticks nothing.
    /// </summary>
    public TalentsHolder() : this(() => { }) { }

    public override void _Process(double delta)
    {
        tick();
    }

    /// <summary>The debug overlay's slice: what the poll sees.</summary>
    public Func<string> State { get; init; } = () => "";

    public string StateText() => State();
}
