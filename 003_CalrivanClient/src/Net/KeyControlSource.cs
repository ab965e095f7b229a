using System;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

// The SIM reads intent from here: the bound keys and pads, sampled into one control frame per
// tick. None of this renders or lives in the kernel.
public sealed class KeyControlSource : IControlSource
{
    readonly IKeyMappingRegistry _keys;

    // Game and menu share the arrow keys and the face buttons, so while a window owns them the
    // game field moves nothing and no game action runs.
    public Func<bool>? ButtonsOff { get; set; }
    /// <summary>
    /// Zeroes only the movement axes; the buttons still act unless ButtonsOff is also set.
    /// </summary>
    public Func<bool>? MovementOff { get; set; }

    // Nothing is on the wire while the UI holds the game input; the frame read then is empty.
    // Set by the frame.
    public Func<bool>? Enabled { get; set; }
    // Only the last reading, so a dropped frame can be told apart from one that was read.
    public bool LastEnabled { get; private set; } = true;

    public KeyControlSource(IKeyMappingRegistry keys) => _keys = keys;

    public ControlFrame Last { get; private set; }

    // Aim where the cursor points, in the SAME millimetres the stick aims with. Null until the
    // world view can project it, and while the cursor is over a window.
    public Func<(int X, int Y)?>? MouseAim { get; set; }

    // True while the pad is the device last read: the cursor then does not aim.
    public Func<bool>? PadAims { get; set; }

    // The right stick aims once it is pushed past this deadzone. The SIM turns the direction,
    // not this.
    public const float StickAimDeadzone = 0.35f;
    // A full stick deflection is this many millimetres.
    public const float StickAimMm = 1000f;

    // Where the aim came from this frame.
    public bool AimFromStick { get; private set; }

    // Sprint latched by the pad's sprint button; it is released when movement stops.
    bool _padSprint;

    // True while any movement key is held on either axis.
    public static bool Moving(IKeyMappingRegistry keys)
        => keys.Axis(ActionIds.MoveLeft, ActionIds.MoveRight) != 0
            || keys.Axis(ActionIds.MoveDown, ActionIds.MoveUp) != 0;

    public ControlFrame Read(long nowMs)
    {
        // A UI latch holds the game input: an empty frame, and LastEnabled records why.
        LastEnabled = Enabled?.Invoke() ?? true;
        // The empty frame is stored as Last too, so Diagnostics and anything else reading Last see
        // (0,0) for a locked tick.
        if (!LastEnabled) return Last = default;
        bool uiHidden = MovementOff?.Invoke() ?? false;
        // MovementOff zeroes both axes, but the frame still goes through Compose, so buttons and
        // aim read as usual.
        int ax = uiHidden ? 0
            : _keys.Axis(ActionIds.MoveLeft, ActionIds.MoveRight), ay = uiHidden ? 0
            : _keys.Axis(ActionIds.MoveDown, ActionIds.MoveUp);
        // With buttons off the player still walks, but without sprint, and Swap, AttackHeld,
        // GuardHeld and the aim stay at their defaults.
        if (ButtonsOff?.Invoke() == true) return Last = Compose(ax, ay,
            false, false, false, false);
        // A dodge pressed while the rune chord is held belongs to the chord, not the dodge.
        var frame = Compose(ax, ay,
            _keys.IsDown(ActionIds.CombatDodge) && !RuneHold(), _keys.IsDown(ActionIds.CombatAttack),
            _keys.IsDown(ActionIds.CombatGuard),
            // Sprint is HELD on both devices, never an edge.
            Sprinting(ax, ay));
        // The weapon swap yields to the rune chord the same way.
        frame.Swap = _keys.IsDown(ActionIds.CombatWeaponSwap) && !RuneHold();
        // Hold/release are levels, not edges - the real-time weapon's CHARGE.
        frame.AttackHeld = _keys.IsHeld(ActionIds.CombatAttack);
        frame.GuardHeld = _keys.IsHeld(ActionIds.CombatGuard);
        // One place the aim is read, so a release is aimed by exactly the same reading as the press.
        (frame.AimX, frame.AimY, frame.PadPull) = Aim();
        return Last = frame;
    }

    // A right stick past the deadzone aims first. Without it, a pad that is the active device
    // aims nothing and flags the pull; otherwise the cursor aims.
    (int X, int Y, bool Hold) Aim()
    {
        // Set before the scan; the first pad past the deadzone wins, in the order the engine lists
        // them.
        AimFromStick = true;
        foreach (var job in Input.GetConnectedJoypads())
        {
            float sx = Input.GetJoyAxis(job, JoyAxis.RightX);
            float sy = Input.GetJoyAxis(job, JoyAxis.RightY);
            // Squared lengths avoid a square root: 0.35 squared is 0.1225, so (0.3, 0.2) gives
            // 0.13 and aims.
            if (sx * sx + sy * sy >= StickAimDeadzone * StickAimDeadzone)
                return ((int)(sx * StickAimMm), (int)(-sy * StickAimMm), false);
        }
        AimFromStick = false;
        // A pad-driven player with the stick at rest aims nowhere, and the true flag becomes
        // PadPull.
        if (PadAims?.Invoke() == true) return (0, 0, true);
        // No mouse source, or a null reading from it, aims at (0, 0).
        var (x, y) = MouseAim?.Invoke() ?? (0, 0);
        return (x, y, false);
    }

    // What the physical keys and the bound keys were seeing, and how the window judged itself -
    // shown when movement seems stuck.
    public string Diagnostics(int gameInputLocks)
    {
        // These letters name the bound move actions, not their keys; engineKeys below reads the
        // physical W, A, S and D.
        var heldKeys = (_keys.IsHeld(ActionIds.MoveUp) ? "W" : "") + (_keys.IsHeld(ActionIds.MoveLeft) ? "A" : "")
            + (_keys.IsHeld(ActionIds.MoveDown) ? "S" : "") + (_keys.IsHeld(ActionIds.MoveRight) ? "D" : "");
        var engineKeys = (Input.IsPhysicalKeyPressed(Key.W) ? "W" : "") + (Input.IsPhysicalKeyPressed(Key.A) ? "A" : "")
            + (Input.IsPhysicalKeyPressed(Key.S) ? "S" : "") + (Input.IsPhysicalKeyPressed(Key.D) ? "D" : "");
        return $"game_input_locks={gameInputLocks} enabled={LastEnabled} move_held={(heldKeys.Length > 0 ? heldKeys : "-")} "
            + $"engine_keys={(engineKeys.Length > 0 ? engineKeys : "-")} window_focused={DisplayServer.WindowIsFocused()} "
            + $"last_frame=({Last.Vx},{Last.Vy})";
    }

    // The interact button, unless the rune chord is held; locked like the rest for direct reads.
    public bool InteractHeld()
    {
        // Gated on Enabled only, not on ButtonsOff.
        if (Enabled?.Invoke() == false || !_keys.IsDown(ActionIds.GeneralInteract)) return false;
        return !RuneHold();
    }

    public int RunePressed()
    {
        if (Enabled?.Invoke() == false || ButtonsOff?.Invoke() == true) return -1;
        // The rune keys: 0 or 1, -1 when none is pressed.
        if (_keys.IsDown(ActionIds.CombatRune1)) return 0;
        if (_keys.IsDown(ActionIds.CombatRune2)) return 1;
        return -1;
    }

    // The ability keys first; with the rune chord held, the pad's X/Y/A/B pick abilities 0-3.
    public int AbilityPressed()
    {
        if (Enabled?.Invoke() == false || ButtonsOff?.Invoke() == true) return -1;
        // Ability keys win over the chord, and the lowest index wins among them.
        for (int i = 0; i < ActionIds.Abilities.Count; i++)
            if (_keys.IsDown(ActionIds.Abilities[i]))
                return i;
        if (!RuneHold()) return -1;
        // PadDown reads the bound actions, so any key bound to eat, swap, interact or dodge also
        // picks an ability while the chord is held.
        if (PadDown(JoyButton.X)) return 0;
        if (PadDown(JoyButton.Y)) return 1;
        if (PadDown(JoyButton.A)) return 2;
        if (PadDown(JoyButton.B)) return 3;
        return -1;
    }

    // The eat action, unless the rune chord owns the button.
    public bool EatPressed()
    {
        if (Enabled?.Invoke() == false || ButtonsOff?.Invoke() == true) return false;
        return _keys.IsDown(ActionIds.CombatEat) && !RuneHold();
    }

    bool RuneHold()
    {
        return _keys.IsHeld(ActionIds.CombatRuneHold);
    }

    // The pad's face buttons, read through the actions bound to them.
    bool PadDown(JoyButton button) => button switch
    {
        JoyButton.X => _keys.IsDown(ActionIds.CombatEat),
        JoyButton.Y => _keys.IsDown(ActionIds.CombatWeaponSwap),
        JoyButton.A => _keys.IsDown(ActionIds.GeneralInteract),
        JoyButton.B => _keys.IsDown(ActionIds.CombatDodge),
        _ => false,
    };

    // Map marks, gated on the same enabled source as the abilities so no action fires under a
    // window.
    public bool MarkPressed() => (Enabled?.Invoke() ?? true)
        && _keys.IsDown(ActionIds.InterfaceMark);
    /// <summary>
    /// Like MarkPressed, this ignores ButtonsOff.
    /// </summary>
    public bool MarkNotePressed() => (Enabled?.Invoke() ?? true)
        && _keys.IsDown(ActionIds.InterfaceMarkNote);

    // Sprint while moving: the pad's sprint button latches it, the sprint key sprints while held.
    bool Sprinting(int ax, int ay)
    {
        // Nothing held releases the latched sprint.
        if (ax == 0 && ay == 0) return _padSprint = false;
        // One press latches sprint, and it holds until both axes read zero.
        if (_keys.IsDown(ActionIds.CameraZoomPad)) _padSprint = true;
        return _padSprint || _keys.IsHeld(ActionIds.MoveSprint);
    }

    // The capped frame both devices walk: the direction is scaled to the magnitude the wire
    // accepts - 100 for a walk, 160 for a sprint. The SIM never scales a frame, so a direction
    // composed from keys must come out here. A dodge carries the same direction at the walk cap.
    public static ControlFrame Compose(int ax, int ay, bool dodge, bool attack, bool guard,
        bool sprint = false)
    {
        ax *= 1000; ay *= 1000;
        // Diagonal keys (1, 1) become (1000, 1000) and scale to about (70, 70) for a walk, or
        // about (113, 113) for a sprint.
        IntGeometry.ScaleTo(ax, ay, sprint ? 160 : 100, out int vx, out int vy);
        var f = new ControlFrame
        {
            Vx = (short)vx, Vy = (short)vy,
            Attack = attack,
            Guard = guard,
            Sprint = sprint && (vx | vy) != 0,
        };
        if (dodge)
        {
            f.Dodge = true;
            // At the walk cap of 100 the dodge direction fits the sbyte range of up to 127.
            IntGeometry.ScaleTo(ax, ay, 100, out int dx, out int dy);
            f.DodgeDx = (sbyte)dx; f.DodgeDy = (sbyte)dy;
        }
        return f;
    }
}
