using System.Text.Json;
using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Dialogue;
using Calrivan.Client.Net.Views;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// res://tests/DialogueProbe.cs — the dialogue door end to end. Probes both
/// doors: the interaction door (open + server-owned traversal) and the
/// quest-insertion seam (Open routed to the vendor). Sink-closing (Reason 0
/// from the server) is exercised by the headed CTest run, which owns the real
/// server; the console smoke has no server behind it.
public partial class DialogueProbe : Node
{
    private const string TreeJson =
        "{ \"id\": \"test:keeper\", \"roots\": [2], \"nodes\": [\n" +
        "  { \"id\": 2, \"lines\": [\"npc.test.hello\", \"npc.test.hidden\"],\n" +
        "    \"choices\": [ { \"key\": \"npc.test.thanks\", \"next\": 3, \"actions\": [ { \"kind\": \"quest-accept\", \"quest\": \"test:quest\" } ] },\n" +
        "      { \"key\": \"npc.test.charm\", \"next\": 3 }, { \"key\": \"npc.test.more\", \"next\": 3 },\n" +
        "      { \"key\": \"npc.test.stokers\", \"next\": 3, \"when\": { \"kind\": \"stoker-rank\", \"min\": 1 } } ] },\n" +
        "  { \"id\": 3, \"lines\": [\"npc.test.more_line\"], \"choices\": [ { \"key\": \"npc.test.bye\", \"next\": 0 } ] } ] }";

    private const string NpcJson =
        "{ \"id\": \"test:keeper\", \"name\": \"npc.test.name\", \"zone\": \"test_zone\", \"x_mm\": 1000000, \"y_mm\": 1000000, \"role\": \"vendor\",\n" +
        "  \"faction\": \"none\", \"look\": \"test_look\", \"dialogue\": \"test:keeper\", \"vendor\": \"test:stall\" }";

    /// The LIVE contract tree per docs/quests/testplan.md "q3-betty": node 1,
    /// OPTION 3 carries both QuestAccept behaviors (the capture asserts them
    /// server-owned); the step-1 author tokens give Q2_TELL_BETTY its target.
    private const string CaptureTreeJson =
        "{ \"id\": \"test:capture\", \"roots\": [1], \"nodes\": [\n" +
        "  { \"id\": 1, \"lines\": [\"npc.camp.gerd.hello_friend\", \"npc.camp.gerd.bark2\"],\n" +
        "    \"choices\": [ { \"key\": \"npc.camp.gerd.q3_accept\", \"next\": 0, \"actions\": [ { \"kind\": \"quest-accept\", \"quest\": \"tardale:grey_one\" } ] },\n" +
        "      { \"key\": \"npc.camp.gerd.ask_thing\", \"next\": 0 },\n" +
        "      { \"key\": \"npc.camp.gerd.ask_kilns\", \"next\": 0, \"when\": { \"kind\": \"stoker-rank\", \"min\": 1 } },\n" +
        "      { \"key\": \"npc.camp.bye\", \"next\": 0 } ] } ] }";

    private const string CaptureNpcJson =
        "{ \"id\": \"test:capture\", \"name\": \"npc.camp.gerd.name\", \"zone\": \"test_zone\", \"x_mm\": 1000000, \"y_mm\": 1000000, \"role\": \"quest-giver\",\n" +
        "  \"faction\": \"none\", \"look\": \"camp_kiln_keeper\", \"dialogue\": \"test:capture\" }";

    private readonly Recorder _sink = new();
    private DialoguePart _part = null!;
    private NpcCatalog _catalog = null!;
    /// <summary>
    /// Shared by Open and OpenCapture so every delivered open carries a fresh seq; the byte wraps
    /// from 255 to 0 under unchecked.
    /// </summary>
    private byte _seq;

    /// The CTest LOCAL trigger run in-window (needs the loaded dialogue subs):
    /// deliver the open packet for the captured node on the SAME keeper, seq
    /// bumped (docs/quests/testplan.md "capture" + LandmarkTriggerScript).
    /// Args are separate MCP `run` calls, hence the shared field.
    public void OpenCapture()
    {
        using var defDoc = JsonDocument.Parse(CaptureNpcJson);
        using var treeDoc = JsonDocument.Parse(CaptureTreeJson);
        // This replaces the keeper catalog, so later Open and ServerClose calls hand over the
        // capture catalog too.
        _catalog = new NpcCatalog(new[] { NpcDef.Parse(defDoc.RootElement) },
            new[] { DialogueDef.Parse(treeDoc.RootElement) });
        var closed = new DialogueOpenPacket
        {
            Npc = 7, NpcDef = ContentId.Hash("test:capture"),
            Node = 1, Seq = unchecked(++_seq), Lines = 3, Choices = 11,
        };
        _part.Test = (closed, _catalog);
    }

    public bool Attach(Node shell)
    {
        // Runtime.Services is the resolver every part uses; -- dialogue reaches
        // the dialogue part on the shell.
        _part = (shell as ClientShell)?.Context.Service<DialoguePart>()!;
        if (_part is null)
        {
            return false;
        }
        using var defDoc = JsonDocument.Parse(NpcJson);
        using var treeDoc = JsonDocument.Parse(TreeJson);
        _catalog = new NpcCatalog(new[] { NpcDef.Parse(defDoc.RootElement) },
            new[] { DialogueDef.Parse(treeDoc.RootElement) });
        // The recorder must be the sink before anything opens, or early presses miss the log.
        _part.Sink = _sink;
        // Starts with no open packet, the same closed state ServerClose returns to.
        _part.Test = (null, _catalog);
        return true;
    }

    /// One server open, delivered straight to the part (the door packet
    /// delivery the Gd interaction actor calls for real).
    public void Open(int node, int lines, int choices)
    {
        var open = new DialogueOpenPacket
        {
            Npc = 7, NpcDef = ContentId.Hash("test:keeper"),
            Node = (ushort)node, Seq = unchecked(++_seq),
            Lines = (byte)lines, Choices = (byte)choices,
        };
        _part.Test = (open, _catalog);
    }

    /// Server-owned sink closing: the part is handed no open packet, only the
    /// catalog -- i.e. NO sink call from the session. The matching headed
    /// CTest traversal drives the real server leash that produces this.
    public void ServerClose()
    {
        _part.Test = (null, _catalog);
    }

    public string Presses() => _sink.Log;

    /// <summary>
    /// Empty until Attach has found a part.
    /// </summary>
    public string State() => _part?.StateText() ?? "";

    // The wire's DialogueOp, recorded in press order.
    private sealed class Recorder : IDialogueSink
    {
        /// <summary>
        /// Never cleared, so it accumulates every press for the probe's lifetime.
        /// </summary>
        public string Log = "";

        public bool Choose(int index) => Add("choose" + index);

        public bool Close() => Add("close");

        public bool OpenVendor(uint npc) => Add("vendor" + npc);

        public bool OpenBank(uint npc) => Add("bank" + npc);

        private bool Add(string s)
        {
            // Comma-joined with no leading comma, e.g. Choose(0) then Close() gives
            // "choose0,close"; every op reports success.
            Log += (Log.Length > 0 ? "," : "") + s;
            return true;
        }
    }
}
