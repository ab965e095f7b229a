using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Net.Views.Dungeon;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.World;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Instance;

// WO-0255 — the loading card that hides a surface swap.
//
// Two jobs:
// 1. **The wall.** The open world mounts the zone as the host's view (MoveZone
//    keeps the prediction; only the graybox, the floor and the HUD wear it), so
//    what a doorway looks like was dark and the card turned around behind it.
// 2. **The swap.** While the host still holds the old "cozy" view, this node gets
//    first refusal and stages a second "zone-source" view — the same machinery
//    the whole series built: PPP-B holds the surfaces, PPP-C holds our body, and
//    the host's own Update drives the stage and the swap once both fulfil.
//
// The card is its own CanvasLayer sitting over the swap. It fades up, the host
// moves (the wire moved first), the card fades down over the new world, and the
// player is never shown stale faces or a rubber body. No Broadcast is driven
// here, same as PPP-A: a solo client is never in a transfer, and the signal has
// nobody to tell yet.
public partial class InstanceLoader : Node
{
	// How long the card fades each way. Short, because the *card* is the thing
	// being waited for — the world behind it is already true by the time it's up.
	public const double FadeOutS = 0.25;
	public const double FadeInS = 0.35;

	// A card shorter than this reads as a flicker. 0.7 s is well under a bus ride
	// only when every art asset was already in the shared cache; on a cold cache
	// the card holds as long as the *last* asset takes.
	public const long MinCardMs = 700;

	// The wall itself, apart from the fade. The tier-2 zone art lands at a
	// different place than the chunk it stands in, so if the prediction's snap is
	// ever late the player crosses a frame of open world — which, with the wall
	// at fade 0, is a frame of dark passage under a fading floor. At a floor of
	// 0.75 a player who is close gets the dark surfaces climb in under a card
	// they barely notice, and the worst case is a quick grey wall rather than a
	// hole. The brief asked for the wall to read; 0.75 over black and the fog
	// together is what reads, and the frames where it matters most are supposed
	// to be minimal anyway.
	public const float BackdropFloor = 0.75f;

	// The loader draws above the place-name banner and below the menus.
	public const int CanvasLayerIndex = 96;

	readonly NetSimHost _host;
	readonly InstanceZones _zones;
	readonly IGameLocks _locks;
	readonly Func<MenuStrings> _text;
	readonly Func<NetWorldView> _view;
	readonly OpenWorldScene _openWorld;

	readonly CanvasLayer _layer;
	readonly Control _card;
	readonly ColorRect _backdrop;
	readonly PanelContainer _panel;
	readonly Label _title;
	readonly Label _line;
	readonly Label _tip;
	float _fade;
	UiTheme? _theme;

	GameClient? _client;
	int _seenTransfers;

	// How many cards have been *shown* — the tips cycle off it.
	public int Cards { get; private set; }
	public LoaderState State { get; private set; }
	public bool CardVisible => _layer.Visible;
	long _cardSince;
	bool _locked;

	// The zone we are showing, built once per swap and freed on the next.
	Node3D? _graybox;
	// The tier-2 art, ready while its build steps still have work left and parked
	// (unparented) while the swap waits on it. `_art` says it has been placed --
	// its own flag, not meshes-under-graybox, because the dungeon's art is
	// scenery but the descent's level pieces carry the live doorway prisms the
	// level check counts (an `art_decor` accent under the root would read as a
	// level with no doorways and strand the body, VerifyLevel L107).
	InstanceArtBuilder? _artBuild;
	bool _art;
	DungeonObjectsView? _objects;
	Vector3 _objectsOrigin;

	// The test-host pin (OBRIRIX_INSTANCE_SHOW): while shown, _Process changes
	// nothing, so a harness moving between zones cannot tear the shown one down.
	bool _pinned;

	// The packets the shown zone arrived with, as posted by the host. A swap
	// against the wrong packet is re-prepared too: tier 2 is zone-keyed but the
	// level art is packet-keyed, so a card that trusted the zone name alone would
	// print the wrong level. Zone 0 prepares nothing.
	uint _preparedTarget;
	int _preparedBuild;
	string[] _decoding = [];

	// Tier-2 zone art is built in slices under the host's frame budget
	// (OpenInstanceArt/OpenLevelArt, series 118) instead of all at once, so a
	// descent card no longer waits out the whole ~800 MB decode on the frame that
	// triggers the swap. The builder decodes a budget's worth of models per step
	// and places the pending pieces.
	public const long ArtSliceUs = 4000;
	readonly EntryPlan _plan = new();
	InstanceZone? _zone;

	const long Unbounded = long.MaxValue;
	const uint NoTarget = uint.MaxValue;

	public InstanceLoader(
		NetSimHost host,
		InstanceZones zones,
		OpenWorldScene openWorld,
		IGameLocks locks,
		ISettingsStore settings,
		Func<MenuStrings> menus,
		Func<NetWorldView> worldView)
	{
		Name = "InstanceLoader";
		// Adopting a dungeon playfield pauses the loose leaves (item 33), so the
		// card must keep running under the pause to close itself.
		ProcessMode = ProcessModeEnum.Always;
		_host = host;
		_zones = zones;
		_locks = locks;
		_text = menus;
		_view = worldView;
		_openWorld = openWorld;

		// The layer starts hidden and is only shown by Begin.
		_layer = new CanvasLayer { Name = "LoadingCard", Layer = CanvasLayerIndex, Visible = false };
		// The root stops mouse events so clicks do not reach the game under the card. Its children
		// ignore the mouse so the root receives them.
		_card = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Stop };

		// Full cover first, so everything after it lays out into the same rect.
		_backdrop = new ColorRect { Name = "Backdrop", Color = new Color(0.10f, 0.075f, 0.055f, 1f) };
		_backdrop.MouseFilter = Control.MouseFilterEnum.Ignore;
		_card.AddChild(_backdrop);

		CenterContainer centre = new() { Name = "Centre", MouseFilter = Control.MouseFilterEnum.Ignore };
		_panel = new PanelContainer
		{
			Name = "Card",
			CustomMinimumSize = new Vector2(420, 0),
		};
		VBoxContainer column = new() { Name = "Column" };

		_title = new Label { Name = "Title", HorizontalAlignment = HorizontalAlignment.Center };
		_title.ThemeTypeVariation = "Readout";
		_line = new Label { Name = "Line", HorizontalAlignment = HorizontalAlignment.Center };
		_tip = new Label { Name = "Tip", HorizontalAlignment = HorizontalAlignment.Center };
		_tip.ThemeTypeVariation = "LabelMuted";
		_tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;

		column.AddChild(_title);
		column.AddChild(_line);
		column.AddChild(_tip);
		_panel.AddChild(column);
		centre.AddChild(_panel);
		_card.AddChild(centre);
		_layer.AddChild(_card);
		AddChild(_layer);

		// WO-00172 — one place that decides what the card's type is and where it
		// reads. It styles the card, not the backdrop.
		_theme = new UiTheme(_card, settings);
	}

	// WO-0255-B — is the *host's* surface view being held by a pending swap? While
	// this is true the host keeps the prism and the masks off. It is not "a
	// transfer is running": that flag also rises for a server-side position jump
	// (an expired-ticket dispel, a corpse walk) where the view is already true and
	// removing the surfaces would unmask the prism you are standing in.
	//
	// PPP-C's HoldOwnBody is the *other* side — the world view sitting on the
	// previous surface. Two different things wear the id "transfer", and until
	// this lifecycle only the first one existed.
	public bool HoldsSurfaces()
	{
		GameClient? now = _host.Client;
		// Until _Process has bound a new client, _seenTransfers still counts the old one's
		// transfers, so both holds report false for it.
		if (now is null || now != _client) return false;
		return EntryPlan.HoldsSurfaces(now.Transfers, _seenTransfers, State == LoaderState.FadeOut);
	}

	public bool HoldsOwnBody()
	{
		GameClient? now = _host.Client;
		if (now is null || now != _client) return false;
		return EntryPlan.HoldsOwnBody(now.Transfers, _seenTransfers, State == LoaderState.FadeOut, _plan.Step);
	}

	// Full-rect children, whatever their editor anchors were.
	public override void _Ready()
	{
		// Children are stretched to full rect here, not in the constructor.
		foreach (Node child in _card.GetChildren())
			if (child is Control c)
				c.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		// The root itself does not know the LoaderHost assigned it a size.
		_card.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		DungeonLook.Load("res://look.json");
	}

	public override void _ExitTree()
	{
		// The exit path releases the claims too, so removing the node mid-card does not leave both
		// stacks pushed.
		Unlock();
		_theme?.Dispose();
		_theme = null;
	}

	public override void _Process(double delta)
	{
		if (_pinned) return;

		GameClient? client = _host.Client;
		if (client != _client)
		{
			_client = client;
			// The loader arms the hold the wire arms everywhere else, for the
			// view built after it bound the host's callbacks (the OnClient
			// timing trap).
			NetWorldView? nv = _view();
			if (nv is not null)
			{
				nv.HoldSurfaces = HoldsSurfaces;
				nv.HoldOwnBody = HoldsOwnBody;
			}
			// Starting from the new client's current count means transfers that happened before it
			// was bound never open a card.
			_seenTransfers = client?.Transfers ?? 0;
			// A client that is not the one we were showing for is a different
			// wire — e.g. stepping back to the menu, where there is no client
			// at all. Put the open world back rather than showing a dead zone,
			// and close what the cut-off card left up.
			if (ZoneId != 0) Swap(0);
			CloseCard();
		}
		if (client is null) return;

		if (_host.State is NetSessionState.Idle or NetSessionState.Disconnected)
		{
			if (State != LoaderState.Idle) CloseCard();
			return;
		}

		// The host is the only thing that notices a transfer has begun (the
		// instance flag also rises for server-side position jumps — an expired
		// ticket dispel or a corpse walk — which swap and close the same way:
		// the signal rides the next Clear branch and the prediction rebuild, and
		// there is nothing to show because the view is already the right one).
		if (client.Transfers != _seenTransfers)
		{
			_seenTransfers = client.Transfers;
			Begin(client);
		}

		switch (State)
		{
			case LoaderState.FadeOut:
				// The wall comes up *before* the wire moves. Adopt doesn't touch
				// the wire, so raising the card here is purely additive: the
				// view change still happens on the first frame the fade is
				// down, and nothing the prediction does is reordered.
				Fade(delta / FadeOutS);
				// Fade clamps, so this fires on the frame the fade first reaches exactly 1. With
				// FadeOutS at 0.25 that is about 15 frames at 60 fps.
				if (_fade >= 1f) Load(client);
				break;

			case LoaderState.Loading:
				// A new move while we were still building: tear down the stale
				// zone and start this one instead of dropping a finished swap.
				if (Target(client) != _plan.Target || !IsPrepared(Target(client)))
					StartSteps(client);
				RunStep(client);
				// Both surfaces are up and the swap has completed, and we have
				// watched it for long enough to know. The wait IS the swap: it
				// holds until the start tile's LOS slice is in the zone view
				// (WO-0266-R5). Leaving early would go dark.
				if (_plan.Done && client.Welcomed && client.HasPrediction
					&& _host.NowMs - _cardSince >= MinCardMs)
					State = LoaderState.FadeIn;
				break;

			case LoaderState.FadeIn:
				Fade(-delta / FadeInS);
				if (_fade <= 0f) CloseCard();
				break;
		}
	}

	/// <summary>
	/// 0 stands for the open world. A client not in an instance maps to 0 whatever its ZoneId says.
	/// </summary>
	static uint Target(GameClient client) => client.InInstance ? client.ZoneId : 0u;

	void Begin(GameClient client)
	{
		uint target = Target(client);
		if (State == LoaderState.Idle)
		{
			// A fresh card: a fresh tip, fade from nothing, wall up.
			Cards++;
			SetFade(0f);
			_layer.Visible = true;
			HideHud();
			Lock();
		}
		// Another transfer before the previous card finished fading *in*: keep the wall
		// up and start the build again. A card that is currently holding (Loading) keeps
		// its step progress and just swaps; one still fading in is walled off already.
		if (State is LoaderState.Idle or LoaderState.FadeIn) State = LoaderState.FadeOut;
		// Build the zone art NOW, during the wall's fade-out: each built model is cached
		// under its path, so the swap on the next Loading frame reuses them instead of
		// stacking on top. The tier is the one the server announced with the move.
		Prepare(target, client.ZoneTier);
		Fill(client);
		_cardSince = _host.NowMs;
	}

	// The wall is opaque and the new zone is already built behind it -- now the host
	// moves. The signal that ends this card rides the *next* frontier fill, not this
	// one, so it has to wait the rest of the way. The entry steps (WO-0266) start
	// now, under a card that is already up: the host's own swap waits on this same
	// graybox/art/floor set, which is what was re-walking the zone packet by packet.
	void Load(GameClient client)
	{
		StartSteps(client);
		State = LoaderState.Loading;
	}

	void Fill(GameClient client)
	{
		MenuStrings? txt = _text();
		// Without a string table the keys are the text, formatted invariantly.
		string Get(string s, params object[] args) =>
			txt is not null ? txt.Get(s, args)
			: args.Length != 0 ? string.Format(CultureInfo.InvariantCulture, s, args) : s;

		uint target = Target(client);
		if (target == 0)
		{
			_title.Text = Get("Tardale");
			_line.Text = Get("Back at the door");
		}
		else if (_zones.Get(target) is InstanceZone zone)
		{
			_title.Text = Get(zone.Name);
			// The descent's name is the run's, not its first floor's, so its line
			// speaks in levels.
			_line.Text = zone.Key == "descent"
				? Get("Level {0}", _zones.Depth)
				: zone.File.FloorNames.Count > 0
					? Get("Floor {0}: {1}", 1, Get(zone.File.FloorNames[0]))
					: "";
		}
		else
		{
			// Tier 1, or a zone this client has never heard of: the same anonymous
			// card, the way an unknown dungeon renders as the unknown dungeon.
			_title.Text = Get("Somewhere below");
			_line.Text = "";
		}
		// Cards was raised before this call on a fresh card, so the first card gets tip 0. Adding
		// the length keeps the dividend non-negative. For example, with 5 tips the seventh card
		// shows tip (7 - 1 + 5) % 5 = 1.
		_tip.Text = Get(InstanceStrings.Tips[(Cards - 1 + InstanceStrings.Tips.Length) % InstanceStrings.Tips.Length]);
	}

	/// <summary>
	/// The clamp keeps _fade in 0..1, which is why the state checks can test the bounds with &gt;=
	/// and &lt;=.
	/// </summary>
	void Fade(double step) => SetFade(Mathf.Clamp(_fade + (float)step, 0f, 1f));

	// The backdrop's alpha is the wall; the card itself fades too, against
	// whatever world it is over. The wall never goes below its floor while the
	// card is up — see BackdropFloor — except for the moment after a swap,
	// which fades in because the new zone is already true.
	void SetFade(float fade)
	{
		_fade = fade;
		// Outside FadeIn the backdrop maps fade 0..1 onto 0.75..1. For example, fade 0.5 gives
		// 0.75 + 0.25 × 0.5 = 0.875. In FadeIn the alpha is the fade itself, so the wall drops
		// from 1 to 0 and can go below the floor.
		float wall = State == LoaderState.FadeIn ? fade : BackdropFloor + (1f - BackdropFloor) * fade;
		_backdrop.Modulate = new Color(1, 1, 1, wall);
		// The panel stays fully opaque except while fading in.
		_panel.Modulate = new Color(1, 1, 1, State == LoaderState.FadeIn ? fade : 1f);
	}

	// The HUD is the slot's chrome, and it was never part of the swap: the
	// bridge panel ran straight through it (WO-0255-A bug). It comes back when
	// the card closes.
	readonly List<CanvasLayer> _hidden = [];

	void HideHud()
	{
		// The list only ever holds what this card hid, and ShowHud empties it again.
		_hidden.Clear();
		if (IsInsideTree()) Collect(GetTree().Root);
	}

	void Collect(Node node)
	{
		foreach (Node child in node.GetChildren())
		{
			// Only visible layers numbered 1 through 94 are hidden. This card's own layer, layer
			// 95 and up, and layers at 0 or below stay as they are.
			if (child is CanvasLayer layer && layer.Visible && layer != _layer
				&& layer.Layer < CanvasLayerIndex - 1 && layer.Layer > 0)
			{
				layer.Visible = false;
				_hidden.Add(layer);
			}
			// A CanvasLayer takes its own children off the main canvas, so any
			// further layer of ours is already covered by the one just hidden.
			else if (child is not CanvasLayer) Collect(child);
		}
	}

	void ShowHud()
	{
		foreach (CanvasLayer layer in _hidden)
			if (GodotObject.IsInstanceValid(layer)) layer.Visible = true;
		_hidden.Clear();
	}

	void CloseCard()
	{
		// A card that never finished keeps what the next one will build anyway;
		// what matters is that nothing half-loaded survives to the next dungeon.
		_plan.Reset();
		DropArt();
		_layer.Visible = false;
		ShowHud();
		State = LoaderState.Idle;
		// State is already Idle here, so this uses the floor formula and leaves the backdrop at
		// 0.75 while the layer is hidden. The next card's SetFade(0f) in Begin also runs while
		// Idle, so a fresh card opens at the floor, not at zero.
		SetFade(0f);
		Unlock();
	}

	// The card owns the inputs it hides behind, for exactly its own lifetime, on the
	// same ownership stacks the bridges hold: depth 1 over the panel's 0, so releasing
	// the panel underneath cannot give the wire its keys back a frame early. Only what
	// the loader itself added is released -- a menu left open with the card up keeps
	// its own claim.
	void Lock()
	{
		// The flag keeps Push and Pop paired: a second Lock, or an Unlock with no card, changes
		// nothing.
		if (_locked) return;
		_locks.GameInput.Push();
		_locks.CameraControl.Push();
		_locked = true;
	}

	void Unlock()
	{
		if (!_locked) return;
		// The claims are released in the reverse of the order they were pushed.
		_locks.CameraControl.Pop();
		_locks.GameInput.Pop();
		_locked = false;
	}

	static readonly StringName ArenaMeta = "descent_arena";

	// TestHost-only structural read: the level the descent card is *showing*,
	// drawn from the pieces in the built zone rather than from the arena table --
	// so a swap the player can see but the wire never got (the F17 shape: a pool
	// with no doors) reads differently here from where the client *thinks* it is.
	public string LevelText()
	{
		List<(string Art, int XMm, int ZMm)> arenas = [];
		int doors = 0;
		if (_graybox is not null && _zones.Get(ZoneId) is { Key: "descent" })
			foreach (Node child in _graybox.GetChildren())
				if (child is Node3D root && root.Name.ToString().StartsWith("InstanceArt_", StringComparison.Ordinal))
					foreach (Node piece in root.GetChildren())
						if (piece is Node3D arena && arena.HasMeta(ArenaMeta))
						{
							arenas.Add((arena.GetMeta(ArenaMeta).AsString(),
								RunLevelArt.Mm(arena.Position.X), RunLevelArt.Mm(arena.Position.Z)));
							doors += OpenDoorways(arena);
						}
		// A descent with no tagged pieces, or any other zone, reads as "-".
		string drawn = arenas.Count == 0 ? "-" : RunLevelArt.Text(arenas);
		return $"depth={_zones.Depth} builds={_zones.LevelBuilds} packet={_zones.PacketText()} " +
			$"drawn={drawn} open={doors} " +
			$"objective={_objects?.ObjectiveText() ?? "-"}";
	}

	public string ObjectiveLanternText() => _objects?.ObjectiveLanternText() ?? "-";

	// A doorway PRISM counts as open when its faces are down, and `_open` is the
	// only property the desk flips on each of them (LevelScene PRISM-3, name-guard
	// series). The caution plaque beside it is excluded by its own name.
	static int OpenDoorways(Node3D piece)
	{
		int count = 0;
		// The search is recursive and includes nodes created in code that have no owner.
		foreach (Node child in piece.FindChildren("open_*", "Node3D", true, false))
			if (child is Node3D { Visible: true }) count++;
		return count;
	}
	public string EntryText()
	{
		InstanceArtBuilder? build = _artBuild;
		return build is null ? _plan.Text() : $"{_plan.Text()} art_placed={build.Progress}";
	}

	// TestHost-only structural read: what the card loader is holding right this
	// second — the zone it is showing, whether a swap is pending, whether its art
	// has been placed, and what it is keeping warm. The "swapped" output line said
	// nothing about this, so a run that stalled and then recovered could not be
	// told apart from one that never moved (wo-N11).
	public string LoaderText()
	{
		GameClient? now = _host.Client;
		string zone = ZoneId != 0 ? _zones.Get(ZoneId)?.Key ?? $"unknown{ZoneId}" : "world";
		bool open = _openWorld.Visible;
		return $"state={State.ToString().ToLowerInvariant()} zone={zone} " +
			$"card={(CardVisible ? 1 : 0)} cards={Cards} world={(open ? 1 : 0)} " +
			$"graybox={(_graybox is null ? 0 : DungeonGraybox.ColliderCount(_graybox))} " +
			$"colliders={(now is null ? 0 : now.Zone.Colliders.Length)} " +
			$"zone_id={now?.ZoneId ?? 0} mismatch={(now is { ZoneMismatch: true } ? 1 : 0)} " +
			$"locked={(_locked ? 1 : 0)} " +
			$"lantern={LanternText()} art={(_art ? 1 : 0)} braziers={BraziersText()} " +
			$"barrels={BarrelsText()}";
	}

	// TestHost-only pin: show one zone's graybox under the open world without a
	// card, so the device render can prove the tier (a tier-2 art shell reads
	// very differently from the untextured boxes). The pin stops _Process from
	// changing the view under the capture.
	public bool TestShowZone(string id)
	{
		uint target = ContentId.Hash(id);
		InstanceZone? zone = _zones.Get(target);
		if (zone is null) return false;
		// Nothing in this class clears the pin, so _Process stays inert from here on.
		_pinned = true;
		Swap(target);
		return true;
	}

	// Device proof of WO-0272-D3/B2, not an ambition to lift the chrome:
	// builds the same surface view the dungeon host builds, publishes the
	// same surfaces the client publishes (floor plus a mixed body set --
	// bodiless, human, merge-on-strip boss), and reports whether faces and
	// stage each got through their seam.
	public string TestSurfaces()
	{
		if (_graybox is null || _zones.Get(ZoneId) is not InstanceZone zone) return "";
		ActorKit kit = ActorKit.Load();
		SurfaceView surfaces = new(_graybox, kit, (x, y) => WorldSpace.ToScene(x, y));
		surfaces.Update(SurfaceStage.For(zone.File.Dungeon), 0, 0, (_, _) => 0f);

		// Spread strangers the way MapTestHost's capture does: a spinning
		// hanging 1.8 m tall hides the face behind it from the tilted camera.
		uint id = 900;
		int drawn = 0;
		foreach ((int X, int Y, SurfaceStage.BodyLook B) in SurfaceStage.Bodies(zone.File.Dungeon))
		{
			PlayerView p = new(_graybox, id, false, kit,
				new Appearance((byte)(id % 3), (byte)(id % 2), (byte)(id % 3), (byte)(id % 5), 0, ""));
			// The id advances even for a body that is skipped, so every body gets a distinct id.
			id++;
			if (!p.Ready) continue;
			p.Root.Position = WorldSpace.ToScene(X, Y);
			// Each drawn body turns 0.6 rad further than the previous one.
			p.Root.Rotation = new Vector3(0, 0.6f * drawn, 0);
			p.Stage(B);
			drawn++;
		}
		return surfaces.Probe() + $" bodies={drawn}";
	}

	public string ArtText()
	{
		// A block is the cozy view's own floor/wall/collider prism (the dungeon
		// view's blocks sit directly under Floors/Colliders); everything else built
		// under a part root counts as the place's art — whether that part root is
		// under graybox directly (the tier-2 descent) or under art_decor (the
		// dungeon's authored dressing, EntityBuilder).
		bool IsBlock(Node n)
		{
			Node? p = n.GetParent();
			return p is not null && p.GetParent() == _graybox
				&& (p.Name == (StringName)"Floors" || p.Name == (StringName)"Colliders");
		}
		bool InArt(Node n)
		{
			for (Node? p = n.GetParent(); p is not null && p != _graybox; p = p.GetParent())
				if (p.Name.ToString().StartsWith("InstanceArt_", StringComparison.Ordinal)) return true;
			return false;
		}

		int artMeshes = 0, blocks = 0;
		if (_graybox is not null)
			foreach (Node node in _graybox.FindChildren("*", "MeshInstance3D", true, false))
				if (node is MeshInstance3D m && m.IsVisibleInTree())
				{
					if (IsBlock(m)) blocks++;
					else if (InArt(m)) artMeshes++;
				}
		return $"art={(_art ? 1 : 0)} art_meshes={artMeshes} blocks={blocks}";
	}

	// Where the front room's lantern landed (WO-0265): the drafting-sheet lift
	// would pull the soot disks ~34 mm along the lean, so the seat is the desk
	// origin's pre-lift well and a taste-flip on either axis reads here. In
	// desk millimetres — the same numbers DungeonRender `lantern` prints, and
	// what the promotion cell 2 compares across runs.
	string LanternText()
	{
		Node3D? lantern = _objects?.Object("f1_store_lantern");
		if (lantern is null) return "-";
		Vector3 d = lantern.Position - _objectsOrigin;
		// Invariant culture keeps the decimal point fixed, so runs compare as text across locales.
		return string.Create(CultureInfo.InvariantCulture, $"{d.X:0.###},{d.Z:0.###}");
	}

	// The level's braziers (WO-0268-E): total, cold and burning.
	string BraziersText()
	{
		if (_objects is null) return "-";
		(int total, int cold, int fire) = _objects.BrazierCounts();
		return $"{total}/{cold}/{fire}";
	}

	// The level's barrel props (WO-0268-E). Existence beside "colliders" is
	// the reason this reads: the art is collider-free and belongs in the
	// render gate, while simulated things (boxes) stay outside it.
	string BarrelsText()
	{
		if (_objects is null) return "-";
		(int total, int noDefaultLabel) = _objects.BarrelCounts();
		return $"{total}/{noDefaultLabel}";
	}

	public uint ZoneId { get; private set; }

	// Build whatever this card needs, ahead of the swap, and remember what was
	// built for. A card keeps its build across a re-prepare only while the
	// target AND the level packet both held; the tier 2 art cache makes a
	// descent's re-prepare per level the asset's own business.
	void Prepare(uint target, byte tier)
	{
		// The previous build is kept only when the target and the level packet both match, and art
		// is still pending or the plan is running. Anything else rebuilds from scratch.
		if (target == _preparedTarget && _zones.LevelBuilds == _preparedBuild && (_artBuild is not null || _plan.Running))
			return;

		long t = Stopwatch.GetTimestamp();
		PrepareZone(target, tier);
		_plan.Prepared(Stopwatch.GetElapsedTime(t).TotalMilliseconds);
	}

	void PrepareZone(uint target, byte tier)
	{
		// Art built for the last target that was never attached is freed before the fields are
		// overwritten.
		DropArt();
		_preparedTarget = target;
		_preparedBuild = _zones.LevelBuilds;
		_decoding = [];
		// Target 0 leaves _zone null and _decoding empty, so the steps that follow have nothing to
		// build or wait on.
		_zone = target == 0 ? null : _zones.For(target, tier);
		if (_zone is null) return;

		// A zone's shell is the art's own design, not a programmatic fallback
		// geometry: the OpenInstanceArt/OpenLevelArt build decodes the zone's
		// basket in slices across these steps, and the swap's graybox build then
		// places those slices onto the authored marker scaffolding, keeping the
		// colour-prism floor and stepping the dress off. A build the host can't
		// make (no CozyScene, no store) opens null and the step ignores it;
		// every other entry -- the overworld, an untuned zone -- stays inert and
		// prints no art line.
		CozyScene? cozy = CozyScene.Of(_openWorld.World);
		_artBuild = _zone.Key == "descent"
			? cozy?.OpenLevelArt(LevelPieces(_zones.LevelArt()), ArtSkip(_zone.File))
			: cozy?.OpenInstanceArt(_zone.Key, ArtSkip(_zone.File));

		// What the card will decode, beyond its own art: the surfaces' models
		// (WO-0272-E1). The look is a .res, which sizes nothing; the models are
		// where the bytes are, and the slice that notices they haven't landed is
		// the one that holds the stage step below.
		List<string> assets = new(_artBuild?.Models ?? []);
		assets.AddRange(DungeonLook.Load("res://look.json").Models());
		// The loose-loot leaves (WO-0268-D), same reasoning as the look: a .res
		// sizes nothing, the models are where the bytes are, and WO-0272-E1's
		// rule says one album set serves every callsite (the glTF cache keys on
		// path alone) -- so the prefetch can never name a different taste than
		// the loose-object leg binds.
		assets.Add("crate");
		assets.Add("sack");
		_decoding = [.. assets];

		// Start the load now under the card so the swap's graybox is one
		// screen-setup frame instead of a multi-second sync decode.
		CozyKit.Shared.Prefetch(_decoding);
	}

	// Kick off the entry steps (WO-0266): the plan is fixed, no work has run yet.
	// `Prepare` may have built this zone already during the fade; only a target
	// that was not prepared is prepared here.
	void StartSteps(GameClient client)
	{
		uint target = Target(client);
		// IsPrepared ignores the tier, so a changed tier alone does not trigger a rebuild.
		if (!IsPrepared(target)) Prepare(target, client.ZoneTier);
		_plan.Start(target, _host.NowMs);
	}

	bool IsPrepared(uint target)
		=> target == _preparedTarget && _zones.LevelBuilds == _preparedBuild;

	// The descent's level pieces as the art builder reads them: positions in
	// metres rather than millimetres.
	static Godot.Collections.Array LevelPieces(RunLevelArtPiece[] pieces)
	{
		Godot.Collections.Array array = [];
		foreach (RunLevelArtPiece piece in pieces)
			array.Add(new Godot.Collections.Dictionary
			{
				["arena"] = piece.Arena,
				["art"] = piece.Art,
				["x"] = piece.XMm / 1000d,
				["z"] = piece.ZMm / 1000d,
				["joined"] = piece.Joined,
			});
		return array;
	}

	void RunStep(GameClient client)
	{
		// This is captured before Next, so the summary prints once, on the frame the plan goes
		// from running to done.
		bool wasRunning = _plan.Running;
		EntryStep step = _plan.Next(
			_host.NowMs,
			CozyKit.Shared.Decoding(_decoding),
			client.Welcomed && client.HasPrediction);
		// Any other step is a wait or the end, and neither has work to time.
		if (step is not (EntryStep.Teardown or EntryStep.Graybox or EntryStep.Art or EntryStep.Objects))
		{
			ReportDone(wasRunning);
			return; // waiting and completion return before the step's clock starts
		}

		// Where the time goes (WO-0266): every step reports its own span, and
		// the summary keeps decode, build and run apart instead of blaming
		// "the entry" (WO-0272-E).
		long t = Stopwatch.GetTimestamp();
		// Only the Art step may leave its span uncharged, when PlaceArt reports slices still
		// pending. Every other step is always charged.
		bool charge = true;
		switch (step)
		{
			case EntryStep.Teardown: Teardown(_plan.Target); break;
			case EntryStep.Graybox: BuildGraybox(); break;
			case EntryStep.Art: charge = PlaceArt(ArtSliceUs); break;
			case EntryStep.Objects: BuildObjects(); break;
		}
		// WO-0272-E1: how long the card has now waited on the same keys.
		_plan.Ran(step, Stopwatch.GetElapsedTime(t).TotalMilliseconds, _host.NowMs, charge);
		ReportDone(wasRunning);
	}

	// One summary line on stdout when a running plan finishes.
	void ReportDone(bool wasRunning)
	{
		if (wasRunning && _plan.Done) GD.Print($"instance: entry {_plan.Text()}");
	}

	void Swap(uint target, byte tier = 0)
	{
		_plan.Reset();
		// A swap always rebuilds, whatever the previous packet said.
		_preparedTarget = NoTarget;
		Prepare(target, tier);
		Teardown(target);
		BuildGraybox();
		// No slice budget is given here, so the art is placed completely in this call. This path
		// runs synchronously, without a card.
		PlaceArt(Unbounded);
		BuildObjects();
	}

	void Teardown(uint target)
	{
		// The old zone's prism goes first so the new one cannot mask against the
		// previous dungeon's face ordering.
		if (_graybox is not null)
		{
			// QueueFree releases the node at the end of the frame. Clearing the fields now means
			// nothing in this class reaches it after this point. The objects view and the placed
			// art lived under it, so they go too.
			_graybox.QueueFree();
			_graybox = null;
			_objects = null;
			_art = false;
		}

		// Swap the local view. GameClient.AdoptZone has already reset the
		// prediction and its body to the entry spawn before this runs.
		_openWorld.Show(target == 0, _view());
		// ZoneId moves even when the zone is unknown, so LoaderText reports the raw id as unknown.
		ZoneId = target;

		if (target == 0) GD.Print("instance: loaded the open world");
		else if (_zone is null) GD.Print($"instance: loaded unknown zone {target}");
	}

	// The place exists by here — the *next* frame's fill publishes the doors
	// and both spawns, which is when a body has somewhere to wait. The prism is
	// unmasked then; the surface view holds the face until our position is in
	// the zone's surfaces, which ride the fill after that. The prism goes first.
	void BuildGraybox()
	{
		if (_zone is null) return;
		_graybox = DungeonGraybox.Build(_zone);
		_openWorld.World.AddChild(_graybox);
		// Where the decoded view's zone origin lands in scene space — the part
		// root is placed here once by the Objects leg, the same anchor the
		// decoded-view client computes per fill.
		_objectsOrigin = WorldSpace.ToScene(_zone.File.Zone.OriginX, _zone.File.Zone.OriginY);
	}

	// Attach (once) and advance the tier-2 art build within `budgetUs`. Returns true
	// once the art is placed — immediately when the tier publishes no art. The zone
	// shell is an art build, not a colour-prism fallback: before the first slice
	// the wall shows the *open world's* art instead (WO-0268-C), because an empty
	// zone read as a hole in the ground under a fading-down card. The art's full
	// dressing (floors, walls, decor, the hint stars) goes in first; the colour
	// prism is then dropped, keeping only its opaque colliders (WO-0268-F) — the
	// art's sampled floors and the full-size walls are the zone, with the prism as
	// their mask.
	bool PlaceArt(long budgetUs)
	{
		// Returning true when there is no art lets the Art step finish, rather than wait on a
		// build that does not exist.
		if (_artBuild is null || _graybox is null) return true;

		Node3D artRoot = _artBuild.Root;
		// The root is attached on the first slice only. Later calls just advance the build.
		if (!artRoot.IsInsideTree())
		{
			// The build is offset to the graybox's plan origin pivot, so one place
			// transform drops the whole zone onto the scene.
			artRoot.Position = _objectsOrigin;
			_graybox.AddChild(artRoot);
		}

		if (!_artBuild.Step(budgetUs)) return false;

		// The prism's blocks stay visible until the last slice is placed, so the zone is never
		// left with neither blocks nor art.
		DungeonGraybox.HideBlocks(_graybox);
		_art = true;
		// Clearing the builder keeps DropArt from freeing a root that now belongs to the graybox.
		// It also stops Prepare's skip check from treating the build as pending.
		_artBuild = null;
		return true;
	}

	// Dungeon-only leg (WO-0266): the zone's objects view, built from the zone
	// file and hung under the graybox.
	void BuildObjects()
	{
		if (_zone is null || _graybox is null) return;
		// The objects view is rebuilt on every Objects step. The previous one went with the
		// graybox at teardown.
		_objects = new(_zone.File, WorldSpace.ToScene, null);
		_graybox.AddChild(_objects);
		GD.Print($"instance: loaded {_zone.Key}");
	}

	void DropArt()
	{
		Node3D? built = _artBuild?.Root;
		// Only a root that was never attached is freed here, and it is freed immediately. An
		// attached root goes with the graybox when that is queued for freeing.
		if (built is not null && !built.IsInsideTree()) built.Free();
		_artBuild = null;
	}
}
