/*
 * Holds the state a CharacterActor carries between calls: animation-tree parameter caches, shader
 * material lists, bone sockets, worn and held gear, two-slot foot arrays and sway buffers, plus
 * the static property and shader names used to address them. Cached numbers start at NaN, pose
 * buffers start empty, and the static tables are shared by every instance.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A living human figure. Locomotion is an <c>AnimationTree</c> state machine of registered clips:
/// <b>idle</b>, <b>move</b> and <b>run</b>, blended and scaled by the simulation's own numbers.
/// </summary>
public partial class CharacterActor : Node3D
{
	private string _idleClip = "";
	private string _moveClip = "";
	private float _moveRateSet = 1f;
	private float _runRateSet = 1f;
	/// <summary>
	/// NaN compares unequal to every number, itself included, so an equality test between this
	/// starting value and any incoming value is false.
	/// </summary>
	private float _locoBlendTree = float.NaN;
	private float _moveRateTree = float.NaN;
	/// <summary>
	/// Keys here and in the other string-keyed tables use the ordinal comparer, so lookups are
	/// case-sensitive and ignore culture.
	/// </summary>
	private readonly HashSet<string> _seekable = new(StringComparer.Ordinal);
	private readonly List<ShaderMaterial> _mats = new();
	private readonly List<ShaderMaterial> _glowMats = new();
	private readonly Dictionary<string, BoneAttachment3D> _sockets = new(StringComparer.Ordinal);
	private readonly Dictionary<string, ClipMeta> _clips = new(StringComparer.Ordinal);

	public string State { get; private set; } = "loco";
	public string LastAction { get; private set; } = "";

	/// <summary>Held gear by slot.</summary>
	public Dictionary<string, Node3D> Items { get; } = new(StringComparer.Ordinal);

	/// <summary>
	/// Starts as an empty dictionary rather than null, so lookups and counts work before a real
	/// table is assigned.
	/// </summary>
	private IReadOnlyDictionary<string, string> _boneNames = new Dictionary<string, string>();
	private IReadOnlyDictionary<string, Quaternion> _socketRests = new Dictionary<string, Quaternion>();

	public string TimedClip { get; private set; } = "";

	private float _setFlash = float.NaN;
	/// <summary>
	/// Static fields are initialized before instance fields, so FlashColour already holds its value
	/// here even though it is declared further down.
	/// </summary>
	private Color _setFlashColour = FlashColour;
	private readonly List<(int, Quaternion)> _overlayBase = new();
	private readonly List<(int, Vector3)> _overlay = new();
	private Color _cueColour = new(1f, 0.42f, 0.18f, 1f);
	private float _setCue = float.NaN;
	private float _setStipple = float.NaN;
	/// <summary>
	/// Each entry pairs a piece name with the mesh instances that belong to it under one string
	/// key.
	/// </summary>
	private readonly Dictionary<string, (string Piece, List<MeshInstance3D> Nodes)> _worn = new(StringComparer.Ordinal);
	private GearMeta _gear = new();
	private string _clearBuild = "";
	/// <summary>
	/// Array.Empty gives a shared zero-length array, so loops over these pose buffers run no
	/// iterations until a sized array replaces them.
	/// </summary>
	private Quaternion[] _shownRot = Array.Empty<Quaternion>();
	private Vector3[] _shownPos = Array.Empty<Vector3>();
	private float _handFromS = float.NaN;
	private int[] _handBones = Array.Empty<int>();
	private Quaternion[] _handRot = Array.Empty<Quaternion>();
	private Vector3[] _handPos = Array.Empty<Vector3>();
	private Quaternion[] _keyedRot = Array.Empty<Quaternion>();
	private int[] _handIndex = Array.Empty<int>();
	private Quaternion[] _shownGlobal = Array.Empty<Quaternion>();
	private Quaternion[] _keyedGlobal = Array.Empty<Quaternion>();
	/// <summary>
	/// This and the following two-slot arrays share one index, so slot 0 in one refers to the same
	/// side as slot 0 in the others.
	/// </summary>
	private readonly Vector3[] _drawnFoot = new Vector3[2];
	private readonly float[] _leadAt = new float[2];
	private readonly float[] _slipS = new float[2];
	private readonly float[] _legLength = new float[2];
	private readonly float[] _stretch = new float[2];
	private readonly Vector3[] _clipFoot = new Vector3[2];
	private readonly Vector3[] _lockFrom = new Vector3[2];
	private readonly Node3D[] _footTarget = new Node3D[2];
	private readonly Node3D[] _kneePole = new Node3D[2];
	/// <summary>
	/// Both slots start at float.MaxValue, and the lifted flags below start true, while the other
	/// two-slot arrays start at zero, false or null.
	/// </summary>
	private readonly float[] _footFloor = { float.MaxValue, float.MaxValue };
	private readonly Vector3[] _footLock = new Vector3[2];
	private readonly float[] _lockWeight = new float[2];
	private readonly bool[] _footLocked = new bool[2];
	private readonly bool[] _footLifted = { true, true };
	private readonly Dictionary<MeshInstance3D, ShieldCut.Disc> _cut = new();
	private Quaternion _skelInModel = Quaternion.Identity;
	/// <summary>
	/// Sized from SwayBones, so these hold five entries and index i matches SwayBones[i], from hips
	/// at 0 to head at 4.
	/// </summary>
	private readonly Quaternion[] _swayFrame = new Quaternion[SwayBones.Length];
	private readonly Vector3[] _swayRot = new Vector3[SwayBones.Length];
	private readonly List<(int, Vector3)> _overlayPosBase = new();

	/// <summary>
	/// Held as static StringName values so each path is converted once for the type rather than on
	/// every property access.
	/// </summary>
	private static readonly StringName s_idleSeek = "parameters/k_idle/seek_request";
	private static readonly StringName s_moveSeek = "parameters/k_move/seek_request";
	private static readonly StringName s_runSeek = "parameters/k_run/seek_request";
	private static readonly StringName s_transition = "parameters/state/transition_request";
	private static readonly StringName s_currentState = "parameters/state/current_state";
	private static readonly StringName s_locoBlend = "parameters/loco/blend_amount";
	private static readonly StringName s_moveScale = "parameters/move_scale/scale";
	private static readonly StringName s_gaitBlend = "parameters/gait/blend_amount";
	private static readonly StringName s_runScale = "parameters/run_scale/scale";
	/// <summary>
	/// Static and empty at start, so any entries added are shared by every CharacterActor.
	/// </summary>
	private static readonly Dictionary<string, StringName> s_seek = new(StringComparer.Ordinal);
	private static readonly StringName s_carryBlend = "parameters/carry/blend_amount";
	private static readonly string[] Clavicles = { "clavicle.L", "clavicle.R" };
	private static readonly Color FlashColour = new(1f, 0.94f, 0.82f, 1f);
	private static readonly StringName s_flash = "flash";
	private static readonly StringName s_flashColor = "flash_color";
	private static readonly StringName s_cue = "cue";
	private static readonly StringName s_cueColor = "cue_color";
	private static readonly StringName s_stipple = "stipple";
	/// <summary>
	/// Five entries: the first is zero and the rest vary only on X, from -0.06 to -0.16, so any
	/// index must stay within 0 to 4.
	/// </summary>
	private static readonly Vector3[] FlinchTurn =
	{
		Vector3.Zero,
		new(-0.06f, 0f, 0f),
		new(-0.14f, 0f, 0f),
		new(-0.06f, 0f, 0f),
		new(-0.16f, 0f, 0f),
	};
	private static readonly StringName s_cutCentre = "cut_centre";
	private static readonly StringName s_cutNormal = "cut_normal";
	private static readonly StringName s_cutSize = "cut_size";
	private static readonly string[] SwayBones = { "hips", "spine", "chest", "neck", "head" };
	private static readonly StringName s_armCarryBlend = "parameters/arm_carry/blend_amount";
	private static readonly StringName s_targetRim = "target_rim";
	private static readonly Dictionary<string, StringName> s_turnScale = new(StringComparer.Ordinal);
	private static readonly StringName s_strength = "strength";
	private static readonly StringName s_tint = "tint";
}
