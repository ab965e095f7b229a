/*
 * Registers the party part at module load and builds the party UI when attached. Attach resolves
 * services and places a mouse-passthrough HUD holder on its own canvas layer. It then chooses a
 * party source: a registered one, else the network source when playing with a host, else a fake
 * one. Finally it binds hotkeys and a pause-menu entry. UseSource rebuilds the view model, HUD
 * frame and invite toast around a source, closing windows tied to the old one. Each frame the
 * holder calls Tick, which polls the model and closes a finished ready check after OutcomeShownMs.
 * OnChanged shows the HUD only while in a party and opens a dialog for an open ready check.
 */
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Party;

/// <summary>パーティの外殻を起動部品として登録する。</summary>
internal static class PartyLaunchParts
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui.party", static () => new PartyPart());
}

/// <summary>
///     パーティの外殻。HUD、準備確認、招待トーストを置く。
/// </summary>
public sealed class PartyPart : ILaunchPart
{
    /// <summary>結果を見せるミリ秒。3 秒で閉じる。</summary>
    public const int OutcomeShownMs = 3000;

    private WindowController? _windows;
    private ILocalizer? _text;
    private WindowHotkeys? _keys;
    private CanvasLayer? _canvas;
    private Control? _holder;
    private ISettingsStore? _settings;

    public string Id => "ui.party";
    public int Order => 941;

    public PartyViewModel? Model { get; private set; }
    public PartyFrame? Hud { get; private set; }
    public PartyWindow? Window { get; private set; }
    public ReadyCheckDialog? Dialog { get; private set; }
    public PartyInviteToast? Toast { get; private set; }

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        _settings = context.Settings;
        // Without these services nothing is built, and UseSource later returns early because the
        // canvas and holder stay null.
        if (_windows is null || _text is null || _keys is null) return;

        _canvas = new CanvasLayer { Name = "PartyHud", Layer = 50 };
        _holder = new PartyHudHolder(Tick) { Name = "PartyHudHolder" };
        _holder.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        _holder.Position = new Vector2(16, 16);
        _canvas.AddChild(_holder);
        context.ScreenRoot.AddChild(_canvas);

        var source = context.Service<IPartySource>()
            ?? (context.Played && context.Service<NetSimHost>() is { } net
                    ? (IPartySource)new NetPartySource(net, _text.Get("ui.party.no_name"))
                    : new FakePartySource());
        UseSource(source);

        _keys.Bind("interfaceParty", Toggle);
        _keys.Bind("interfacePartyInvite", () => Model?.InviteNearest());

        context.Provide(this);
        context.Service<PauseMenu>()?.AddEntry(
            "Party", _text.Get("ui.party.title"), () =>
            {
                context.Service<PauseMenu>()?.Close();
                Toggle();
            });
    }

    /// <summary>読み先を差し替える。依存を足していない先から試せる最小の口。</summary>
    public void UseSource(IPartySource source)
    {
        if (_canvas is null || _holder is null || _text is null) return;

        // 差し替えの前に、開いている窓を閉じる。
        Window?.Frame?.Close();
        Dialog?.Frame?.Close();
        if (Model is not null) Model.Changed -= OnChanged;
        // Removing each old node from its parent takes it out of the tree at once, since QueueFree
        // only frees it at the end of the frame.
        foreach (var old in new Node?[] { Hud, Toast })
            if (old is not null)
            {
                old.GetParent()?.RemoveChild(old);
                old.QueueFree();
            }

        Model = new PartyViewModel(source);
        Model.Changed += OnChanged;
        // The HUD's member stack is the one frame drawn on its own plate.
        Hud = new PartyFrame(Model, _text, "PartyFrame", 200f, plated: true);
        _holder.AddChild(Hud);
        Toast = new PartyInviteToast(Model, _text, _settings);
        _canvas.AddChild(Toast);
        // Calling OnChanged right away sets HUD visibility and opens a ready-check dialog if the
        // new source already has one open.
        OnChanged();
    }

    /// <summary>解体する。入口の購読と画面の部品をここで剥がす。</summary>
    public void Detach()
    {
        _keys?.Unbind("interfaceParty");
        _keys?.Unbind("interfacePartyInvite");
        if (Model is not null) Model.Changed -= OnChanged;
        Window?.Frame?.Close();
        Dialog?.Frame?.Close();
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Hud = null;
        Toast = null;
        _holder = null;
        Window = null;
        Dialog = null;
        _windows = null;
    }

    public void Toggle()
    {
        if (_windows is null || Model is null || _text is null) return;
        // A second toggle closes the open window instead of spawning another.
        if (Window?.Frame is { IsOpen: true } open)
        {
            open.Close();
            return;
        }
        var window = new PartyWindow(Model, _text);
        Window = window;
        var spawned = _windows.SpawnContent(window, null, true);
        spawned.Closing += () =>
        {
            // Only the current window clears the property, so an older window that closes late
            // cannot null out a newer one.
            if (ReferenceEquals(Window, window)) Window = null;
        };
        // HUD に重なったら、次のフレームで画面の中央へ寄せる。
        Callable.From(() => KeepOffHud(spawned)).CallDeferred();
    }

    /// <summary>HUD に被さっていれば、画面の中央へ置き直す。アンカーは触らない。</summary>
    private void KeepOffHud(Control frame)
    {
        if (!GodotObject.IsInstanceValid(frame) || !frame!.IsInsideTree() ||
            Hud is null || !GodotObject.IsInstanceValid(Hud) || !Hud.IsVisibleInTree()) return;
        var now = frame.GetGlobalRect();
        // The HUD rect is grown by 8 pixels, so a window that only comes near it also counts as
        // overlapping.
        if (!now.Intersects(Hud.GetGlobalRect().Grow(8))) return;
        var vp = frame.GetViewportRect().Size;
        // The centered position is clamped at zero, so a frame larger than the viewport stays at
        // the top-left.
        frame.GlobalPosition = ((vp - frame.Size) * 0.5f).Max(Vector2.Zero);
    }

    /// <summary>HUD の台から毎フレーム呼ばれる。主を読み、終わった準備確認を 3 秒で閉じる。</summary>
    public void Tick()
    {
        if (Model is null) return;
        Model.Poll();

        var now = Model.Current;
        if (now is null || now.Outcome == ReadyOutcome.Open)
        {
            _endedAtMs = -1;
            return;
        }

        // The end time is stamped on the first tick after the outcome leaves Open, and it is kept
        // until cleared.
        _endedAtMs = _endedAtMs < 0 ? Model.NowMs : _endedAtMs;
        // With no dialog there is nothing to show, so the check is cleared at once; otherwise, for
        // an end at 10000 ms, the dialog closes on the first tick at or after 13000 ms.
        if (Dialog is null || Model.NowMs - _endedAtMs >= OutcomeShownMs)
        {
            Dialog?.Frame?.Close();
            Dialog = null;
            _endedAtMs = -1;
            Model.Source.ClearReadyCheck();
        }
    }

    private long _endedAtMs = -1;

    private void OnChanged()
    {
        if (_holder is not null) _holder.Visible = Model!.InParty;

        var r = Model?.Current;
        // A dialog is spawned only once per open check, because Dialog stays set until its frame
        // closes.
        if (r is null || r.Outcome != ReadyOutcome.Open || Dialog is not null ||
            _windows is null || _text is null) return;
        var dialog = new ReadyCheckDialog(_text, Model);
        Dialog = dialog;
        _windows.SpawnContent(dialog).Closing += () =>
        {
            if (ReferenceEquals(Dialog, dialog)) Dialog = null;
        };
    }
}

/// <summary>HUD の台。毎フレーム、渡された処理を呼ぶ。マウスは素通しにする。</summary>
public partial class PartyHudHolder : Control
{
    private readonly System.Action _tick;

    public PartyHudHolder() : this(() => { }) { }

    public PartyHudHolder(System.Action tick)
    {
        _tick = tick;
        // Ignore lets clicks on the holder's empty area pass through to what lies beneath, while
        // child controls keep their own filters.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta) => _tick();
}
