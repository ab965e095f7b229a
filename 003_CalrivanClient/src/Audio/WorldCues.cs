using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Audio.Model;
using Calrivan.ClientCore;
using Calrivan.Client.Instance;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Audio;

/// <summary>World-event sounds decided here from state transitions: coins, chest open/close, loot drops, dungeon brand/lantern/vent/brazier
/// points, dialogue open/blip/close, and the own gather, work, quest and level-up cues. Setup ticks take in the state without playing.
/// </summary>
public sealed class WorldCues
{
    private readonly Func<GameClient?> _client;
    private readonly Func<InstanceZones> _zones;
    private readonly IWorldSfx _sfx;

    // Last seen GameClient and zone: a change of either makes a quiet tick.
    private GameClient? _seen;
    private uint _zone;

    // Last seen state per cue source, compared each tick.
    private uint _coins;
    private bool _brand;
    private uint _dialogueNpc;
    private readonly Dictionary<uint, LootChestState> _chests = new();
    private readonly Dictionary<uint, bool> _points = new();
    private readonly Dictionary<uint, bool> _held = new();
    private int _version = -1;
    private int _dialogueSeq = -1;

    private readonly ActionCues _actions = new();

    public WorldCues(Func<GameClient?> client, Func<InstanceZones> zones, IWorldSfx sfx)
    {
        _client = client;
        _zones = zones;
        _sfx = sfx;
    }

    public void Tick()
    {
        var c = _client();
        if (c is null || !c.Welcomed || !c.HasPrediction)
        {
            // Clearing this makes the next ready tick quiet, so state that changed while the
            // client was unready is absorbed without sound.
            _seen = null;
            return;
        }
        // A new GameClient or a zone change is a setup tick: its state is taken in without playing.
        bool quiet = !ReferenceEquals(c, _seen) || c.ZoneId != _zone;
        _seen = c;
        _zone = c.ZoneId;
        var own = WorldSpace.ToScene(c.Predicted.X, c.Predicted.Y);

        Coins(c, own, quiet);
        Chests(c, quiet);
        Dungeon(c, own, quiet);
        Dialogue(c, own, quiet);
        Actions(c, own, quiet);
    }

    /// <summary>Gather/Work/Level/Quest cues for the own player, played at the own position and silent on quiet ticks.</summary>
    private void Actions(GameClient c, Vector3 own, bool quiet)
    {
        RemoteSample me = default;
        long sampledAt = default;
        // Work is 0 when the own player has no sample yet.
        var own0 = c.TryLatest(c.Self, out me, out sampledAt) ? me.Work : (byte)0;
        Play(_actions.Swing(c.LastSwing, c.WorkMeter?.Work ?? 0, quiet), own);
        Play(_actions.Work(c.WorkStepsReceived, c.WorkStep, own0, quiet), own);
        Play(_actions.Quests(c.Quests, quiet), own);
        if (c.HasStats)
            Play(_actions.Level(c.OwnStats.Level, quiet), own);
    }

    private void Play(ActionCue cue, Vector3 at)
    {
        var id = IdOf(cue);
        if (id is not null)
            _sfx.Play(id, at, null, false);
    }

    public static string? IdOf(ActionCue cue) => cue switch
    {
        ActionCue.GatherChop => "gather_chop",
        ActionCue.GatherForage => "gather_forage",
        ActionCue.GatherMine => "gather_mine",
        ActionCue.CraftWork => "craft_work",
        ActionCue.CookWork => "cook_work",
        ActionCue.QuestAccept => "quest_accept",
        ActionCue.QuestComplete => "quest_complete",
        ActionCue.LevelUp => "level_up",
        _ => null,
    };

    /// <summary>A rise in the coin total plays <c>coins_in</c>, a fall <c>coins_out</c>.</summary>
    private void Coins(GameClient c, Vector3 own, bool quiet)
    {
        if (!quiet && c.Coins != _coins)
            _sfx.Play(c.Coins > _coins ? "coins_in" : "coins_out", own, null, false);
        // This is stored even on quiet ticks so that the first ready tick sets the baseline.
        _coins = c.Coins;
    }

    private void Chests(GameClient c, bool quiet)
    {
        // After clearing, every chest is unknown again. The quiet check below keeps those chests
        // from each playing loot_drop. Chests that disappear stay in the map until the next quiet
        // tick.
        if (quiet) _chests.Clear();
        foreach (var chest in c.Chests)
        {
            var at = WorldSpace.ToScene(chest.X, chest.Y);
            if (!_chests.TryGetValue(chest.Chest, out var last))
            {
                // A chest seen for the first time in the Closed state counts as a fresh drop. A
                // chest that first appears open is only recorded.
                if (!quiet && chest.State == LootChestState.Closed)
                    _sfx.Play("loot_drop", at, null, false);
            }
            else if (last != chest.State)
            {
                // Open plays from any earlier state, but close plays only when leaving Open.
                if (chest.State == LootChestState.Open)
                    _sfx.Play("chest_open", at, null, false);
                else if (last == LootChestState.Open)
                    _sfx.Play("chest_close", at, null, false);
            }
            _chests[chest.Chest] = chest.State;
        }
    }

    private void Dungeon(GameClient c, Vector3 own, bool quiet)
    {
        var dungeon = c.DungeonState;
        // Taking the brand plays at the own position; losing it has no cue.
        var brand = dungeon.CarriesBrand(c.Self);
        if (!quiet && brand && !_brand)
            _sfx.Play("brand_take", own, null, false);
        _brand = brand;
        // Quiet ticks always fall through to rebuild the baselines, even when the version is
        // unchanged.
        if (quiet) { _points.Clear(); _held.Clear(); }
        // The brand is checked above this early return, so it is tracked even when no point
        // changed.
        if (!quiet && dungeon.Version == _version) return;
        _version = dungeon.Version;

        // Outside an instance there is no dungeon file, so point cues play at the own position.
        var file = c.InInstance ? _zones()?.Get(c.ZoneId)?.File : null;

        foreach (var state in dungeon.Points)
        {
            // A rotted point counts as off, whatever its On flag says.
            bool on = state.On && !state.Rotted;
            bool known = _points.TryGetValue(state.Id, out var was);
            _points[state.Id] = on;
            // Rose must be called before the quiet check. If the operands were swapped,
            // short-circuiting would skip the update of _held on quiet ticks.
            if (Rose(state) && !quiet)
                _sfx.Play("lantern_rise", file is null ? own : At(file, state.Id) ?? own, null, false);
            // Points first seen on a loud tick are only recorded, not played.
            if (!quiet && known && was != on)
            {
                var at = file is null ? own : At(file, state.Id) ?? own;
                // Vent plays on both transitions. Lantern plays only when lit, and brazier has a
                // cue each way.
                var cue = state.Kind switch
                {
                    DungeonPointKind.Lantern => on ? "lantern_light" : null,
                    DungeonPointKind.Vent => "vent",
                    DungeonPointKind.Brazier => on ? "brazier_light" : "brazier_douse",
                    _ => null,
                };
                if (cue is not null) _sfx.Play(cue, at, null, false);
            }
        }
    }

    private bool Rose(in DungeonPointState state)
    {
        bool known = _held.TryGetValue(state.Id, out var was);
        _held[state.Id] = state.Held;
        // Only a lantern that was held on the last tick and is now released counts. A point's
        // first appearance never counts.
        return known && was && !state.Held && state.Kind == DungeonPointKind.Lantern;
    }

    /// <summary>The point's spot in scene space, from the instance's dungeon file.</summary>
    private static Vector3? At(DungeonFile file, uint id)
    {
        // This is a linear scan. It returns null for an id not in the file, and callers then fall
        // back to the own position.
        foreach (var point in file.Dungeon.Points)
            if (point.Id == id) return WorldSpace.ToScene(point.X, point.Y);
        return null;
    }

    /// <summary>Dialogue: <c>dialogue_open</c> when a new npc's dialogue opens, <c>npc_blip</c> at the npc for each new npc or frame,
    /// <c>dialogue_close</c> when it closes. The sequence is tracked too since a new frame keeps the npc id.</summary>
    private void Dialogue(GameClient c, Vector3 own, bool quiet)
    {
        // With no dialogue open these are 0 and -1, the same as the initial fields, so nothing
        // plays before the first dialogue.
        uint npc = c.Dialogue?.Npc ?? 0;
        int seq = c.Dialogue?.Seq ?? -1;
        if (!quiet && (npc != _dialogueNpc || seq != _dialogueSeq))
        {
            RemoteSample state = default;
            long sampledAt = default;
            // Falls back to the own position when the npc has no sample.
            var at = npc != 0 && c.TryLatest(npc, out state, out sampledAt)
                ? WorldSpace.ToScene(state.X, state.Y)
                : own;
            if (npc == 0)
                _sfx.Play("dialogue_close", own, null, false);
            else
            {
                // A new frame from the same npc only blips. Switching straight to another npc
                // plays open again with no close in between.
                if (npc != _dialogueNpc) _sfx.Play("dialogue_open", own, null, false);
                _sfx.Play("npc_blip", at, null, false);
            }
        }
        _dialogueNpc = npc;
        _dialogueSeq = seq;
    }
}
