using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Quests;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// Verification harness: drives the quest log against a recording abandon sink, with the wire
/// rows and bag counts installed directly, and with the window toggled through its public seam.
/// </summary>
public partial class QuestLogProbe : Node
{
    private readonly Recorder _sink = new();
    private readonly Dictionary<uint, int> _bag = new();
    private QuestLogPart _part;

    public bool Attach(Node shell)
    {
        // Null when the node is not a ClientShell or the service is absent; the probe then stays
        // detached.
        _part = (shell as ClientShell)?.Context.Service<QuestLogPart>();
        if (_part == null) return false;
        _part.Sink = _sink;
        // Starts from an empty row set, so only rows installed through SetQuest are shown.
        _part.FakeRows = new Dictionary<uint, QuestRowEntry>();
        return true;
    }

    /// <summary>Install a wire row by quest id string.</summary>
    public void SetQuest(string id, int step, int[] counters, bool done)
    {
        var hash = ContentId.Hash(id);
        var cs = new ushort[counters.Length];
        for (var i = 0; i < cs.Length; i++) cs[i] = (ushort)counters[i];
        // A second call with the same id replaces the earlier row.
        _part.FakeRows[hash] = new QuestRowEntry
        {
            Quest = hash, Status = done ? (byte)2 : (byte)1, Step = (byte)step, Counters = cs
        };
        _part.Refresh();
    }

    /// <summary>Set a bag count by item id string, so a counter can be satisfied or not.</summary>
    public void SetBag(string item, int count)
    {
        var hash = ContentId.Hash(item);
        _bag[hash] = count;
        // The lookup reads the live dictionary, and items never set count as 0.
        _part.FakeBag = h => _bag.TryGetValue(h, out var c) ? c : 0;
        _part.Refresh();
    }

    public int IndexOf(string id)
    {
        var hash = ContentId.Hash(id);
        return _part?.Book.IndexOf(hash) ?? -1;
    }

    public void Toggle() => _part?.Toggle();

    public string Presses() => _sink.Log;

    public string State() => _part?.StateText() ?? "";

    private sealed class Recorder : IQuestSink
    {
        public string Log = "";

        public bool Abandon(int questIndex)
        {
            // Entries join with commas, for example "abandon0,abandon2".
            Log = Log + (Log.Length > 0 ? "," : "") + "abandon" + questIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }
}
