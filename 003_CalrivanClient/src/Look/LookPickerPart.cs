using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Hud;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore;

namespace Calrivan.Client.Look;

/// <summary>
/// The character-sheet picker: open before the join and one pause-menu entry
/// later to change the look of the pilot you are sitting at.
/// </summary>
public sealed class LookPickerPart : ILaunchPart
{
    NetSessionPart? _session;
    MenuLayer? _layer;
    MenuStrings? _text;
    PauseMenu? _menu;
    ISettingsStore? _settings;
    IGameLocks? _locks;
    bool _wasInWorld;

    public string Id => "look.picker";
    public int Order => 930;

    /// <summary>The open picker, if any (test seam).</summary>
    public LookPicker? Picker { get; private set; }

    public void Attach(ClientContext context)
    {
        if (!context.Played) return; // headless builds bring no UI
        _session = context.Service<NetSessionPart>();
        _layer = context.Service<MenuLayer>();
        _text = context.Service<MenuStrings>();
        _menu = context.Service<PauseMenu>();
        // Any missing service leaves the part inert: no menu entry, no handlers, and no stored
        // settings or locks.
        if (_session?.Host is null || _layer is null || _text is null || _menu is null) return;
        _settings = context.Settings;
        _locks = context.Locks;
        _menu.AddEntry("ChangeLook", _text.Get("Change look"), OpenChange);
        _session.Host.StateChanged += OnState;
        _session.GateChanged += OnGate;
        // A session already waiting on a look opens the picker right away.
        if (_session.AwaitingLook) OpenBeforeJoin();
    }

    void OnGate(LoginGate gate)
    {
        // The Picker check stops a repeated Look gate from stacking pickers. Leaving the gate
        // closes only a pre-join picker.
        if (gate == LoginGate.Look && Picker is null) OpenBeforeJoin();
        else if (gate != LoginGate.Look && Picker?.BeforeJoin == true) Close();
    }

    public void Detach()
    {
        if (_session?.Host is { } host) host.StateChanged -= OnState;
        if (_session is not null) _session.GateChanged -= OnGate;
        Close();
        _session = null; _layer = null; _menu = null;
    }

    /// <summary>The saved pick (empty nickname when none) or the sheet-less look.</summary>
    public LookChoice Remembered()
    {
        var saved = _settings?.Current.Identity;
        // An unparseable or invalid saved look falls back to Default, and a missing nickname
        // becomes empty.
        var look = LookChoice.TryParse(saved?.PilotLook, out var parsed) && parsed.IsValid
            ? parsed
            : LookChoice.Default;
        return look with { Nickname = LookChoice.CleanNickname(saved?.PilotNickname) ?? "" };
    }

    /// <summary>The host:port line for the preview.</summary>
    string Address => _session?.Server is { } s ? $"{s.Host}:{s.Port}" : "";

    void OpenBeforeJoin(ServerLine line = ServerLine.Ready, string reason = "")
    {
        // Remembered look and name: the second draft starts from the first one.
        var picker = new LookPicker(_text!, Remembered(), beforeJoin: true);
        picker.ShowServer(Address, line, reason);
        // After confirming, the picker stays up showing Joining. It closes once the session
        // reaches InWorld or the gate moves on.
        picker.Confirmed += look => { Remember(look); picker.ShowServer(Address, ServerLine.Joining); _session!.Join(look); };
        Open(picker, null);
    }

    void OpenChange()
    {
        _menu!.Close();
        // The pause menu closes either way, and a second picker never opens over the first.
        if (Picker is not null) return;
        var picker = new LookPicker(_text!, Remembered(), beforeJoin: false);
        picker.Confirmed += look => { Remember(look); _session!.SendLook(look); Close(); };
        Open(picker, Close);
    }

    void OnState(NetSessionState state)
    {
        // This is set on reaching the world and cleared when the lost-link picker opens, so only
        // the first drop after InWorld reopens it.
        if (state == NetSessionState.InWorld) _wasInWorld = true;

        // Lost link: back to pre-join. The host's kick reason tells the player why
        // they are here.
        if (state == NetSessionState.Disconnected && _wasInWorld && _session?.Gate is LoginGate.None or LoginGate.Look)
        {
            _wasInWorld = false;
            // Closing first pops this picker's locks before OpenBeforeJoin pushes them again.
            if (Picker is not null) Close();
            _menu?.Close();
            if (_session?.Host?.Kick is { } reason) OpenBeforeJoin(ServerLine.Kicked, reason);
            else OpenBeforeJoin(ServerLine.Lost);
            return;
        }

        // Pre-join only: the server's line fills the open picker — joining once the
        // world takes the pilot, refused or unreachable if the link drops first.
        if (Picker is not { BeforeJoin: true } picker) return;
        if (state == NetSessionState.InWorld) Close();
        else if (state == NetSessionState.Disconnected && _session?.Host?.Refusal is { } refusal)
            picker.ShowServer(Address, ServerLine.Refused, refusal);
        else if (state == NetSessionState.Disconnected)
            picker.ShowServer(Address, ServerLine.Unreachable);
    }

    void Open(LookPicker picker, System.Action? cancel)
    {
        Picker = picker;
        // Every Open pushes both locks once and Close pops each once; a non-null Picker means they
        // are held.
        _locks!.GameInput.Push();
        _locks.CameraControl.Push();
        _layer!.Push(picker, cancel);
        // Before-join the picker replaces everything behind it.
        if (picker.BeforeJoin) HudHider.Hide(this, _layer);
    }

    void Close()
    {
        if (Picker is null) return;
        // The layer may already be freed by Godot, but the HUD and locks are restored regardless.
        if (_layer is not null && GodotObject.IsInstanceValid(_layer)) _layer.Close(Picker);
        Picker = null;
        HudHider.Show(this);
        _locks?.CameraControl.Pop();
        _locks?.GameInput.Pop();
    }

    void Remember(LookChoice look)
    {
        if (_settings is null) return;
        // The look is stored in Format() form, which Remembered reads back through TryParse.
        _settings.Update(s => s with { Identity = s.Identity with { PilotLook = look.Format(), PilotNickname = look.Nickname } });
        _settings.Save();
    }
}
