using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Godot;

namespace Calrivan.Client.World;

/// <summary>Streams a preprocessed zone as ringed cells, around a focus node in the client.</summary>
[GlobalClass]
public partial class CellStreamer : Node3D
{
	/// <summary>res:// directory holding index.json and cell_X_Z.json.</summary>
	[Export] public string ZoneDir { get; set; } = "res://zones/pilot";
	[Export] public int LoadRadius { get; set; } = 2;
	[Export] public int UnloadRadius { get; set; } = 3;

	/// <summary>Tile the index's bounds: a cell reads its wrapped home cell's data and is placed at the wrapped offset.</summary>
	[Export] public bool Tiled { get; set; }

	/// <summary>Per-frame ms budget for building cells.</summary>
	[Export] public double BudgetMs { get; set; } = 3.0;
	/// <summary>Models smaller than this in metres are near-ring detail.</summary>
	[Export] public float SmallM { get; set; } = 1.5f;
	/// <summary>Spatial chunk size in metres for building cells.</summary>
	[Export] public float ChunkM { get; set; } = 16f;
	/// <summary>Handed to the model library for its shared materials.</summary>
	public Godot.GodotObject MaterialHost { get; set; }
	/// <summary>What the rings centre on; null uses the active camera.</summary>
	public Node3D Focus { get; set; }

	public ZoneIndex Index { get; private set; }
	public bool Suspended { get; private set; }
	/// <summary>Run the shader warm-up before any cell is built.</summary>
	[Export] public bool WarmUp { get; set; } = true;

	private readonly List<string> _events = new();
	public CellId Centre { get; private set; }

	// Per-frame work statistics.
	public double LastWorkMs { get; private set; }
	public double MaxWorkMs { get; private set; }
	public bool WorkedThisFrame { get; private set; }
	public int Requests { get; private set; }
	public int Frees { get; private set; }

	public double GcPauseMs => System.GC.GetTotalPauseDuration().TotalMilliseconds;
	public int GcCount => System.GC.CollectionCount(0);

	/// <summary>Bytes allocated between deliberate level-0 collections, which run only once the streamer has settled and its
	/// trash is empty.</summary>
	[Export] public long PaceBytes { get; set; } = 1 << 18;
	private long _allocMark;
	private readonly Queue<Node> _trash = new();
	private readonly List<string> _prof = new();
	private int _partsThisFrame, _liveThisFrame;
	public string LastFrameNote { get; private set; } = "";
	private double _profAt;
	private void Prof(string what, Stopwatch sw)
	{
		var now = sw.Elapsed.TotalMilliseconds;
		// Only steps longer than 0.5 ms are recorded, but the mark always advances.
		if (now - _profAt > 0.5) _prof.Add($"{what} {now - _profAt:F1}");
		_profAt = now;
	}
	public int PacedCollections { get; private set; }
	private int _slowLogs;

	/// <summary>True once the shader warm-up has run, or was skipped for lack of a camera or of threaded loading.</summary>
	public bool WarmedUp => _warm == null && _warmStarted;
	private readonly Dictionary<CellId, Cell> _cells = new();
	private readonly Queue<CellId> _free = new();
	private CellRing _ring;
	private ModelLibrary _lib;
	private ShaderWarmup _warm;
	private bool _warmStarted, _hasCentre;
	private string _dir = "";

	public override void _Ready()
	{
		Name = "CellStreamer";
		_ring = new CellRing(LoadRadius, UnloadRadius);
		_lib = new ModelLibrary(MaterialHost);
		_dir = ZoneDir.TrimEnd('/');

		var indexPath = $"{_dir}/index.json";
		if (!Godot.FileAccess.FileExists(indexPath))
		{
			Godot.GD.PushError($"world: no cell index at {indexPath} (client/tools/zone_cells.sh writes it)");
			SetProcess(false);
			return;
		}
		Index = ZoneIndex.Parse(Godot.FileAccess.GetFileAsString(indexPath));
		// With threaded loading every model is requested up front.
		if (_lib.Threaded) foreach (var d in Index.Models) _lib.Request(d);
		GD.Print($"world: streaming {Index.Zone} ({Index.Cells.Count} cells of {Index.CellSize} m, {Index.Models.Length} models, radius {LoadRadius}/{UnloadRadius}{(Tiled ? ", tiled" : "")})");
	}

	/// <summary>Frees every cell and hides the streamer; _Process does no work while suspended.</summary>
	public void Suspend(bool on)
	{
		if (on == Suspended) return;
		Suspended = on;
		if (on)
		{
			// Copies the keys because FreeCell removes entries from the dictionary.
			foreach (var key in new List<CellId>(_cells.Keys)) FreeCell(key);
			_free.Clear();
			while (_trash.Count > 0) _trash.Dequeue().QueueFree();
			// Forces the rings to be recomputed when the streamer resumes.
			_hasCentre = false;
		}
		Visible = !on;
	}

	public int CellCount => _cells.Count;
	public int LiveCount { get { int n = 0; foreach (var c in _cells.Values) if (c.Live) n++; return n; } }
	public bool IsLive(Vector2I id) => _cells.TryGetValue(new CellId(id.X, id.Y), out var c) && c.Live;
	/// <summary>The tier a cell is in now, or -1 when it is not loaded.</summary>
	public int TierOf(Vector2I id) => _cells.TryGetValue(new CellId(id.X, id.Y), out var c) ? (int)c.Tier : -1;

	/// <summary>Load, build and unload events in order. At the cap the oldest entries are dropped, so the tail is kept.</summary>
	public string[] EventLog() => _events.ToArray();
	public int EventCount => _events.Count;

	/// <summary>Nothing queued and every cell live.</summary>
	public bool Settled
	{
		get
		{
			if (!_hasCentre || _free.Count > 0 || _trash.Count > 0) return false;
			foreach (var c in _cells.Values) if (!c.Live) return false;
			return true;
		}
	}

	public override void _Process(double delta)
	{
		WorkedThisFrame = false;
		if (Index == null || Suspended) return;
		var sw = Stopwatch.StartNew();
		// Time spent warming up is still recorded, and no cell is built until warm-up is done.
		if (WarmUp && !WarmedUp && !WarmStep()) { Account(sw); return; }
		if (CentrePoint() is not Vector3 at) return;

		var centre = CellId.Of(at.X, at.Z, Index.CellSize);
		_prof.Clear();
		// Snapshots the GC counters for the slow-frame log below.
		var gc0l = System.GC.GetTotalPauseDuration(); int collections = System.GC.CollectionCount(0); int gen2 = System.GC.CollectionCount(2);
		_profAt = sw.Elapsed.TotalMilliseconds;
		// Rings are recomputed only when the centre cell changes. Unloads are chosen against the
		// keys before new requests are added.
		if (!_hasCentre || centre != Centre)
		{
			Centre = centre;
			_hasCentre = true;
			foreach (var id in _ring.ToUnload(centre, _cells.Keys)) { _free.Enqueue(id); Log("drop", id); }
			foreach (var id in _ring.ToLoad(centre, _cells.Keys)) Request(id);
			foreach (var cell in _cells.Values) Retier(cell);
			Prof("ring", sw);
		}

		// One unload per frame.
		if (_free.Count > 0)
		{
			var id = _free.Dequeue();
			// A queued drop can be stale if the view has moved back since it was queued. The cell
			// is freed only if it is still loaded and still outside the unload radius.
			if (_cells.ContainsKey(id) && centre.Ring(id) > _ring.UnloadRadius) FreeCell(id);
		}

		// Free part of the trash, then build the nearest cells first while the budget lasts.
		_partsThisFrame = _liveThisFrame = 0;
		int freed = 0;
		// Frees at least 24 nodes a frame, or an eighth of the queue when that is more. For
		// example, 400 queued nodes free 50 a frame, and 100 free 24.
		for (int lim = System.Math.Max(24, _trash.Count / 8); freed < lim && _trash.Count > 0; freed++) _trash.Dequeue().QueueFree();
		Prof("free", sw);
		var order = new List<Cell>(_cells.Values);
		order.Sort((a, b) =>
		{
			var ra = centre.Ring(a.Id); var rb = centre.Ring(b.Id);
			return ra == rb ? a.Id.CompareTo(b.Id) : ra.CompareTo(rb);
		});
		foreach (var cell in order)
		{
			// The stopwatch started at the top of _Process, so ring and trash work also count
			// against the budget.
			if (sw.Elapsed.TotalMilliseconds >= BudgetMs) break;
			if (!cell.Live || (cell.Tier == CellTier.Near && !cell.SmallBuilt)) Build(cell, sw);
		}
		Account(sw);
		// Once settled with the trash cleared, collect gen0 after PaceBytes of allocation.
		if (Settled && _trash.Count == 0 && System.GC.GetTotalAllocatedBytes(false) - _allocMark > PaceBytes)
		{
			System.GC.Collect(0, System.GCCollectionMode.Forced, blocking: true);
			_allocMark = System.GC.GetTotalAllocatedBytes(false); PacedCollections++;
			WorkedThisFrame = true; LastFrameNote = "gc";
		}
		else LastFrameNote = "";
		LastFrameNote += $" parts={_partsThisFrame} freed={freed} live+={_liveThisFrame}";
		// At most 50 slow-frame logs are printed.
		if (LastWorkMs > 3 * BudgetMs && _slowLogs++ < 50)
		{
			GD.Print($"world: slow stream frame {LastWorkMs:F1} ms: {string.Join(", ", _prof)}; " +
				$"gc0 +{System.GC.CollectionCount(0) - collections} gc2 +{System.GC.CollectionCount(2) - gen2} pause {(System.GC.GetTotalPauseDuration() - gc0l).TotalMilliseconds:F1} ms");
		}
	}

	private void Account(Stopwatch sw)
	{
		LastWorkMs = sw.Elapsed.TotalMilliseconds;
		WorkedThisFrame = LastWorkMs > 0.05;
		if (LastWorkMs > MaxWorkMs) MaxWorkMs = LastWorkMs;
	}

	/// <summary>Starts the warm-up once every model is ready, frees it when it is done, and returns true from then on.</summary>
	private bool WarmStep()
	{
		if (!_warmStarted)
		{
			var cam = GetViewport()?.GetCamera3D();
			// Without a camera or threaded loading, warm-up is skipped for good.
			if (cam == null || !_lib.Threaded) { _warmStarted = true; return true; }
			// Building stays blocked until every model is ready.
			if (!_lib.AllReady(Index.Models)) return false;
			_warmStarted = true;
			_warm = new ShaderWarmup();
			AddChild(_warm);
			_warm.Run(cam, _lib.Entries);
			return false;
		}
		if (_warm != null && _warm.Done) { _warm.QueueFree(); _warm = null; }
		return _warm == null;
	}

	/// <summary>The focus node if set, else where the camera's view meets the ground, else the point below the camera.</summary>
	private Vector3? CentrePoint()
	{
		if (Focus != null && GodotObject.IsInstanceValid(Focus)) return Focus.GlobalPosition;
		var cam = GetViewport()?.GetCamera3D();
		if (cam == null) return null;
		var p = cam.GlobalPosition;
		var dir = -cam.GlobalBasis.Z;
		// A near-horizontal view never meets the ground.
		if (Mathf.Abs(dir.Y) < 0.0001f) return new Vector3(p.X, 0, p.Z);
		// Distance along the view ray to the y = 0 plane. For example, a camera at y = 10 with
		// dir.Y = -0.5 gives t = 20. If t is zero or less, the view points away from the ground.
		var t = -p.Y / dir.Y;
		return t > 0 ? p + dir * t : new Vector3(p.X, 0, p.Z);
	}

	private void Request(CellId id)
	{
		// A tiled zone's data lives in its one home cell: the same read again, placed at the cell that asked.
		var home = Tiled ? Index.Wrap(id).Item1 : id;
		var path = $"{_dir}/cell_{home.X}_{home.Z}.json";
		// A cell missing from the index gets an already-finished null result and goes live with no
		// parts.
		var exists = Index.Cells.Contains(home);
		// The file is read and parsed off the main thread.
		var cell = new Cell { Id = id, Tier = CellRing.TierAt(Centre.Ring(id)),
			Data = exists ? Task.Run(() => CellData.Parse(Godot.FileAccess.GetFileAsBytes(path))) : Task.FromResult<CellData>(null) };
		_cells[id] = cell;
		Requests++;
		Log("req", id);
	}

	/// <summary>Waits for the cell's data and models, plans its parts, then builds them within the budget; near cells also
	/// build their small parts.</summary>
	private void Build(Cell c, Stopwatch sw)
	{
		if (c.Plan == null)
		{
			// Data still loading: retry on a later frame. A faulted read leaves Parsed null, so
			// the cell builds empty and still goes live.
			if (!c.Data.IsCompleted) return;
			c.Parsed = c.Data.IsCompletedSuccessfully ? c.Data.Result : null;
			if (c.Data.IsFaulted) GD.PushError($"world: cell {c.Id} unreadable: {c.Data.Exception?.GetBaseException().Message}");
			var d = c.Parsed;
			if (d != null)
			{
				bool ready = true;
				foreach (var m in d.Models) ready &= _lib.Get(m) != null;
				// Returns before a plan exists, so the whole check repeats on the next call.
				if (!ready) return; // models still queued
			}
			Prof("data", sw);
			c.Root = new Node3D { Name = $"Cell_{c.Id.X}_{c.Id.Z}" };
			if (Tiled) c.Root.Position = Index.Wrap(c.Id).Item2;
			AddChild(c.Root);
			c.Plan = new List<(int, int)>();
			c.SmallPlan = new List<(int, int)>();
			if (d != null) for (int m = 0; m < d.Models.Length; m++)
			{
				var e = _lib.Get(d.Models[m]);
				// Parts of models smaller than SmallM go to the small plan.
				for (int p = 0; p < e.Parts.Length; p++) (e.Size < SmallM ? c.SmallPlan : c.Plan).Add((m, p));
			}
		}

		while (c.Step < c.Plan.Count && sw.Elapsed.TotalMilliseconds < BudgetMs) { var (m, p) = c.Plan[c.Step++]; BuildPart(c, c.Parsed, m, p, false); }
		if (c.Step < c.Plan.Count) return;
		// A cell counts as live once all its big parts are built, even while small parts are
		// pending.
		if (!c.Live) { c.Live = true; _liveThisFrame++; Log("live", c.Id); }
		// Near cells also build the small parts, possibly across frames.
		while (c.Tier == CellTier.Near && c.SmallStep < c.SmallPlan.Count && sw.Elapsed.TotalMilliseconds < BudgetMs) { var (m, p) = c.SmallPlan[c.SmallStep++]; BuildPart(c, c.Parsed, m, p, true); }
		// Recomputed on every call. A cell that enters the near ring later is picked up again by
		// the check in _Process.
		c.SmallBuilt = c.SmallStep >= c.SmallPlan.Count;
	}

	private void BuildPart(Cell c, CellData d, int model, int part, bool small)
	{
		var entry = _lib.Get(d.Models[model]);
		var mp = entry.Parts[part];
		long t0 = Stopwatch.GetTimestamp(); _partsThisFrame++;

		// Sorted keys give a fixed chunk order, so instances are always added in the same order.
		var byChunk = new SortedDictionary<(int, int), int>();
		foreach (var it in d.Items) if (it.Model == model) { var k = ChunkOf(it.Transform.Origin); byChunk[k] = byChunk.GetValueOrDefault(k) + 1; }

		foreach (var (chunk, count) in byChunk)
		{
			var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mp.Mesh };
			// Twelve floats per instance: the three basis rows, each followed by that row's origin
			// component, as the Transform3D buffer format expects. For example, 5 items make 60
			// floats.
			var buf = new float[12 * count];
			int n = 0;
			foreach (var it in d.Items)
			{
				// This second pass must pick exactly the items counted above, or n will not end at
				// 12 * count.
				if (it.Model != model || ChunkOf(it.Transform.Origin) != chunk) continue;
				var x = it.Transform * mp.Local;
				var b = x.Basis; var o = x.Origin;
				buf[n++] = b.X.X; buf[n++] = b.Y.X; buf[n++] = b.Z.X; buf[n++] = o.X;
				buf[n++] = b.X.Y; buf[n++] = b.Y.Y; buf[n++] = b.Z.Y; buf[n++] = o.Y;
				buf[n++] = b.X.Z; buf[n++] = b.Y.Z; buf[n++] = b.Z.Z; buf[n++] = o.Z;
			}
			mm.InstanceCount = count;
			mm.Buffer = buf;
			var mat = SeeThroughMarks.Hides(entry.Name, entry.Height, entry.Width) ? SeeThroughMarks.VariantOf(mp.Material) : mp.Material;
			var mmi = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = mat, CastShadow = mp.Shadow };
			// Keeps the part's own shadow setting. ApplyTier turns shadows off in the far ring and
			// reads this back to restore them.
			mmi.SetMeta("shadow", (int)mp.Shadow);
			c.Root.AddChild(mmi);
			(small ? c.Small : c.Big).Add(mmi);
			ApplyTier(c.Tier, mmi, small);
		}
		var dt = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
		if (dt > 0.5) _prof.Add($"part {entry.Name}/{part} x{byChunk.Count} chunks {dt:F1}");
	}

	private (int, int) ChunkOf(Vector3 at) => (Mathf.FloorToInt(at.X / ChunkM), Mathf.FloorToInt(at.Z / ChunkM));

	private void Retier(Cell c)
	{
		var t = CellRing.TierAt(Centre.Ring(c.Id));
		if (t == c.Tier) return;
		c.Tier = t;
		foreach (var mmi in c.Big) ApplyTier(t, mmi, false);
		foreach (var mmi in c.Small) ApplyTier(t, mmi, true);
	}

	/// <summary>Small parts show only in the near ring; the far ring casts no shadows, the others keep the part's own
	/// setting.</summary>
	private static void ApplyTier(CellTier t, MultiMeshInstance3D mmi, bool small)
	{
		mmi.Visible = !small || t == CellTier.Near;
		var baked = (GeometryInstance3D.ShadowCastingSetting)(int)mmi.GetMeta("shadow");
		mmi.CastShadow = t == CellTier.Far ? GeometryInstance3D.ShadowCastingSetting.Off : baked;
	}

	private void FreeCell(CellId id)
	{
		if (!_cells.Remove(id, out var cell)) return;
		// Freeing is spread over frames through the trash queue.
		if (cell.Root is { } root) { foreach (var ch in root.GetChildren()) _trash.Enqueue(ch); _trash.Enqueue(root); }
		Frees++;
		Log("free", id);
	}

	/// <summary>
	/// At 65536 entries, the oldest 16384 are dropped, leaving 49152.
	/// </summary>
	private void Log(string what, CellId id) { if (_events.Count >= 65536) _events.RemoveRange(0, 16384); _events.Add($"{what} {id}"); }

	private sealed class Cell
	{
		public CellId Id;
		public Task<CellData> Data;
		public CellData Parsed;
		public Node3D Root;
		public CellTier Tier;
		public bool Live;
		public bool SmallBuilt;
		public int Step;
		public int SmallStep;
		public List<(int, int)> Plan;
		public List<(int, int)> SmallPlan;
		public readonly List<MultiMeshInstance3D> Big = new();
		public readonly List<MultiMeshInstance3D> Small = new();
	}
}
