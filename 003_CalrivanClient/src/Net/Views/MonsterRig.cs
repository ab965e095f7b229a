using System.Collections.Generic;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A monster's animation rig: its idle and move clips, the clips of each action keyed by action id,
/// and optional boss, phase idle, dormant, wake and run clips.
/// </summary>
public sealed record MonsterRig(string Idle, string Move, float MoveClipSpeed, float Height, IReadOnlyDictionary<byte, MonsterAction> Actions, string? Boss = null, string[]? PhaseIdles = null, string? Dormant = null, string? Wake = null, string? WakeSound = null, string? Run = null, float RunClipSpeed = 0f);

/// <summary>The clips and sounds of one monster action.</summary>
public sealed record MonsterAction(string Wind, string Recover, bool Loop, string? P3 = null, string? Sound = null, string? StrikeSound = null);
