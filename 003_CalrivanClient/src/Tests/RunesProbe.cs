using System.Collections.Generic;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Runes;
using Calrivan.Client.Ui.Runes.Model;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// The rune bench surface with its provider swapped for a fixture: a weapon with its mend
/// rune socketed or loose and a few runes in the bag. Socket and unsocket calls are recorded
/// instead of sent, and rune, ability, dodge, eat and swap presses are logged each frame.
/// </summary>
public partial class RunesProbe : Node
{
    private readonly Recorder _sink = new();
    private readonly List<string> _presses = new();
    private RuneBenchPart? _part;
    private KeyControlSource? _controls;
    /// <summary>
    /// Starts true; Unsocketed sets it false and nothing sets it back.
    /// </summary>
    private bool _mendIn = true;

    private sealed class Recorder : IRuneBenchSink
    {
        public string Log = "";
        public bool Socket(ItemSlot weapon, int socket, int bagSlot) => Add($"socket:{weapon}:{socket}:{bagSlot}");
        public bool Unsocket(ItemSlot weapon, int socket, int bagSlot) => Add($"unsocket:{weapon}:{socket}:{bagSlot}");
        /// <summary>
        /// Always returns true, so every socket and unsocket call counts as accepted; entries are
        /// comma joined.
        /// </summary>
        private bool Add(string s) { Log += (Log.Length > 0 ? "," : "") + s; return true; }
    }

    public bool Attach(Node shell)
    {
        if (shell is not ClientShell s) return false;
        _part = s.Context.Service<RuneBenchPart>();
        if (_part is null) return false;
        // Overwrites the sink and model source on the shared bench part; nothing here restores the
        // previous ones.
        _part.Sink = _sink;
        _part.Test = Bench;
        _controls = new KeyControlSource(s.Context.Keys);
        return true;
    }

    /// <summary>
    /// Only the main weapon slot gets the sword with two sockets; any other slot gets an empty
    /// model with one rune in the bag.
    /// </summary>
    private RuneBenchModel Bench(ItemSlot weapon) =>
        weapon == ItemSlot.MainHand
            ? new(ItemSlot.MainHand, 99, "item.base.sword", "base:sword_shield", 2,
                new List<BenchSocket> { _mendIn
                    ? new BenchSocket(0, 2, "item.base.rune_ember_mend", 40)
                    : new BenchSocket(0, 0, "", 0),
                    new BenchSocket(1, 0, "", 0) },
                new List<BenchRune> { new BenchRune(4, 1, "item.base.rune_brand_strike", 50, true, ""),
                    new BenchRune(2, 3, "item.base.rune_kindling_cleave", 60, false, "base:two_handed") },
                40, 1)
            : new(weapon, 0, "", null, 0,
                new List<BenchSocket>(), new List<BenchRune> { new BenchRune(4, 1, "item.base.rune_brand_strike", 50, false, "base:sword_shield") },
                40, 1);

    /// <summary>fixture with its mend rune worn (default) or loose, for the retract drill.</summary>
    public void Unsocketed() => _mendIn = false;

    /// <summary>arms the next rune action to answer with this server code.</summary>
    public void Reject(string code) => _part!.TestReject = code;

    public override void _Process(double delta)
    {
        if (_controls is null) return;
        var f = _controls.Read(0);
        var rune = _controls.RunePressed();
        // A negative value means no rune was pressed this frame.
        if (rune >= 0) _presses.Add($"rune{rune}");
        var ability = _controls.AbilityPressed();
        if (ability >= 0) _presses.Add($"ability{ability}");
        if (f.Dodge) _presses.Add("dodge");
        if (_controls.EatPressed()) _presses.Add("eat");
        if (f.Swap) _presses.Add("swap");
    }

    /// <summary>
    /// Presses build up across frames and are never cleared.
    /// </summary>
    public string Presses() => string.Join(",", _presses);
    public string BenchPresses() => _sink.Log;
    public string State() => _part?.StateText() ?? "";
}
