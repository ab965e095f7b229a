using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// Commands — the *only* way anything the player did gets into the tick kernel.
//
// A command is the inbound counterpart to a sim event: a typed, taggable value that the
// network thread enqueues and the kernel drains at the opening of a tick, in order, before
// integration. They carry player state *in* (which top-level command, or which direction
// input) — every other design doc that this game had to write went through `Pending`
// side-channels and snapshot diffing to smuggle that out. Here there is one queue, one
// surface, and a projection can never see half a command.

/// <summary>Player N is back on their feet at this tile after a lie-in.</summary>
public sealed record PlayerRespawnedEvent(int Player, int X, int Y) : SimEvent
{
    /// <summary>True when no player input ended the lie-in (the auto valve).</summary>
    public bool Auto { get; init; }
}

/// <summary>Player N requests to join the island at this spawn.</summary>
public sealed record JoinCommand(int X, int Y) : Command;

/// <summary>Player N leaves the island (back to the lobby).</summary>
public sealed record LeaveCommand : Command;

/// <summary>Player N asks to be put back on solid ground.</summary>
public sealed record UnstickCommand : Command;

/// <summary>Player N is a ghost past the wall asking for a safe-ground repositioning while down (the "T" key).</summary>
public sealed record WarpCommand(int X, int Y) : Command;

/// <summary>The server moved the day clock: set elapsed day-time to <paramref name="AtMs"/>
/// foldable ticks into the canonical 60 s day-night cycle (nightmarket.gd
/// _apply_day_time_from_server_msec — the network coordinator computes the wire ms, the port
/// just executes). Reflexively a NO-OP outside the headless sim — the Godot DayCycle owns its
/// own clock client-side, and resetting from a projected wall ms there would stutter; the sim
/// only consumes it for its globally-synchronized torch-auto-lighting cycle parity (night
/// begins at <see cref="DayClock.AutoLightEvening"/>, BalanceConfig.non_day_time_ms()). The
/// engine side is WeatherSystem (§8.7).</summary>
public sealed record SetDayTimeCommand(int AtMs) : Command;

/// <summary>Latest movement input for player N (`input` message, 20 Hz).
/// `Vx`/`Vy` are the source's signed deltas in {-1,0,1} (an isometric diagonal is (1,-1));
/// `Sprint` is the Shift state (Player.sprinting → player.gd PLAYER_SPRINT_BASE_SPEED).</summary>
public sealed record MoveCommand(int Vx, int Vy) : Command
{
    /// <summary>Shift held: player state IN, deliberately not anticipated (Action.Sprint header).</summary>
    public bool Sprint { get; init; }
}

/// <summary>Stamina dash (`dodge` message — Space tap): an impulse (player_net.gd
/// process_dodge_command), NOT an intent — stat() folds sprint grants into the effective
/// cap, so anticipating it would spend p.stamina against the capped figure and diverge from
/// the server's honest net (see Action.Sprint). Dx/Dy are the sender's current-frame forward
/// sign (falling back to its last nonzero move dir) — player_net.gd validate_dodge_request.</summary>
public sealed record DodgeCommand(int Dx, int Dy) : Command
{
    // -1 sentinel = "no view clock" (ViewMilliseconds not wired by the sender).
    public long ViewMs { get; init; } = -1L;
}
