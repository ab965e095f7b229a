using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Client.WorldRendering;
using Calrivan.Client.World.Water;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Everything a view builder reads off the node - the clocks, the own player's seat values
/// (<see cref="OwnX"/>, <see cref="OwnAimX"/>), the refs (<see cref="Own"/>), the spawn refs
/// (<see cref="Height"/>, <see cref="Water"/>, <see cref="Wolves"/>) and the impact calls and
/// counters (<see cref="Calls"/>, the counter fields).
/// </summary>
public sealed class ViewFrame
{
	/// <summary>
	/// The rewind cap assumed when the server's welcome does not state one.
	/// </summary>
	private const int FallbackRewindCapMs = 150;

	/// <summary>Extra slack added to the confirm wait.</summary>
	private const int ConfirmMarginMs = 100;

	public required GameClient Client { get; init; }
	public required ActorKit Kit { get; init; }
	public required CombatFx Fx { get; init; }
	public required PressLog Presses { get; init; }
	/// <summary>Looks up display strings.</summary>
	public required Func<string, string> Text { get; init; }
	/// <summary>The point with its Y set to the ground height under its XZ.</summary>
	public Vector3 OnGround(Vector3 p) { p.Y = Height(p.X, p.Z); return p; }

	public long NowMs { get; set; }
	public long RenderMs { get; set; }
	public long ThreatMs { get; set; }
	public float Dt { get; set; }

	/// <summary>
	/// The animation delta for a body: <see cref="AnimDt"/> while <see cref="Fx"/> holds
	/// <paramref name="body"/> (<paramref name="id"/> picking the entry), otherwise
	/// <see cref="Dt"/>.
	/// </summary>
	public float AnimDtOf(HeldBody body, uint id = 0)
		=> Fx.Holds(body, id) ? AnimDt : Dt;
	public float AnimDt { get; set; }

	public int OwnX { get; set; }
	public int OwnY { get; set; }
	public bool HasOwn { get; set; }
	public int OwnAimX { get; set; }
	public int OwnAimY { get; set; }
	public PlayerView Own { get; set; }
	public int UnguardableWindUps { get; set; }
	public int SecondBeats { get; set; }
	public int BigWindUps { get; set; }
	public int BossPhaseShifts { get; set; }

	/// <summary>
	/// Read from Client on every access, so a newer welcome takes effect with no refresh here.
	/// </summary>
	public WelcomePacket Rules => Client.Welcome;
	/// <summary>
	/// RTT 80 with no cap in the welcome (0 or less): 80 + 150 + 100 = 330 ms. With a cap of 200 it
	/// is 380 ms.
	/// </summary>
	public long ConfirmWaitMs => Client.RttMs + (Rules.RewindCapMs > 0 ? Rules.RewindCapMs : FallbackRewindCapMs) + ConfirmMarginMs;
	/// <summary>
	/// A commit window of 0 or less in the welcome falls back to 350 ms.
	/// </summary>
	public long CommitMs => Rules.CommitWindowMs > 0 ? Rules.CommitWindowMs : 350;
	public bool CallsContact { get; set; }
	public ImpactCalls Calls { get; } = new();
	/// <summary>
	/// Flat ground at 0 and no water until set, so OnGround and spawns work before terrain is
	/// wired.
	/// </summary>
	public Func<float, float, float> Height { get; set; } = static (_, _) => 0f;
	public WaterMap Water { get; set; } = WaterMap.None;
	public List<WolfView> Wolves { get; } = [];
}
