using Godot;
using Godot.Bridge;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Board;
using Calrivan.Client.Net.Views;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// The Board's driver. Records every press on the board's sink (Take, TurnIn, Close) with the request id
/// it carries — so the check asserts the id the row carries, not "the first row" or a canned phrase.
/// </summary>
public partial class BoardProbe : Node
{
    BoardPart _part;
    /// <summary>
    /// Created once per probe, so the log spans every Attach and Show and is never cleared.
    /// </summary>
    readonly Recorder _sink = new();

    public bool Attach(Node shell)
    {
        this._part = (shell as ClientShell)?.Context.Service<BoardPart>();
        // Show always builds entries for this board, so Attach refuses a catalog that lacks it.
        if (this._part is null || !BoardCatalog.Shipped.TryGet(ContentId.Hash("tardale:camp_board"), out _)) return false;
        this._part.Sink = this._sink;
        // A null entry is the same closed state that ServerClose sets.
        this._part.Test = (null, BoardCatalog.Shipped);
        return true;
    }

    public void Show(int req0, int state0, int req1, int state1, int rested)
    {
        // The byte casts keep only the low eight bits, so a state of 256 arrives as 0.
        var entry = new BoardEntry
        {
            Board = ContentId.Hash("tardale:camp_board"),
            RestedPct = (byte)rested,
            Slots = new[] { new BoardSlotEntry { Request = (byte)req0, State = (byte)state0, SecondsLeft = 1800 },
                            new BoardSlotEntry { Request = (byte)req1, State = (byte)state1, SecondsLeft = 600 } },
        };
        this._part.Test = (entry, BoardCatalog.Shipped);
    }

    public void ServerClose() => this._part.Test = (null, BoardCatalog.Shipped);

    public string Presses() => this._sink.Log;

    public string State() => this._part?.StateText() ?? "";

    sealed class Recorder : IBoardSink
    {
        public string Log = "";
        public bool Take(int request) => this.Add("take" + request);
        public bool TurnIn(int request) => this.Add("turnin" + request);
        public bool Close() => this.Add("close");
        /// <summary>
        /// Entries are joined by commas, e.g. Take(3) then Close logs "take3,close". Every press
        /// reports true.
        /// </summary>
        bool Add(string s) { this.Log += (this.Log.Length > 0 ? "," : "") + s; return true; }
    }
}
