using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Talents;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// <summary>
/// Drives the talents screen against an in-memory server: every rank purchase, spread move, bar assignment and character switch
/// the screen sends is recorded in <see cref="Presses"/> for the headless test to compare.
/// </summary>
public partial class TalentsProbe : Node
{
    TalentsPart? _part;
    readonly Server _server = new();

    /// <summary>Wires the fake server into the screen; <c>false</c> when the shell carries no talents part.</summary>
    public bool Attach(Node shell)
    {
        if (shell is not ClientShell cs)
            return false;
        _part = cs.Context.Service<TalentsPart>();
        if (_part == null)
            return false;
        _part.Sink = _server;
        // Passes the State method, not a snapshot, so each read reflects every send made so far.
        _part.Test = _server.State;
        return true;
    }

    /// <summary>Opens the talents screen.</summary>
    public void Open() => _part?.Open();

    /// <summary>Every send the screen made, as <c>op:arg:value:kind</c> joined by commas.</summary>
    public string Presses() => _server.Log;

    /// <summary>The screen's state text.</summary>
    public string State() => _part?.StateText() ?? "";

    /// <summary>
    /// An in-memory talent server holding two character slots, so a headless run can send through the client screen and read
    /// back the exact counts. Every send is logged and applied.
    /// </summary>
    sealed class Server : ITalentsSink
    {
        public string Log = "";
        public readonly AttributeSpread[] Spread = new AttributeSpread[2];
        public readonly System.Collections.Generic.Dictionary<uint, byte>[] Ranks =
        {
            new(), new(),
        };
        public readonly AbilityBinding[][] Bar = { new AbilityBinding[4], new AbilityBinding[4] };
        public byte Active;

        public bool Send(TalentOp op, byte arg, uint value, AbilityKind kind)
        {
            // Kind is logged as its byte value, and the entry is logged before it is applied. This
            // keeps a record of ops even when no case handles them.
            Log += (Log.Length > 0 ? "," : "") + $"{op}:{arg}:{value}:{(byte)kind}";
            // Every op edits the slot that is active when it is sent. Switch affects only
            // later sends, and arg must be 0 or 1 to index the two slots.
            int a = Active;
            switch (op)
            {
                case TalentOp.Rank:
                    Ranks[a][value] = (byte)(Ranks[a].GetValueOrDefault(value) + 1);
                    break;
                case TalentOp.Refund:
                {
                    // Selling an id that has no ranks does nothing. A count that reaches 0 is
                    // removed, so State never lists a zero rank.
                    byte r = Ranks[a].GetValueOrDefault(value);
                    if (r > 0)
                        Ranks[a][value] = (byte)(r - 1);
                    if (Ranks[a].GetValueOrDefault(value) == 0)
                        Ranks[a].Remove(value);
                    break;
                }
                case TalentOp.AttributeSpend:
                {
                    var s = Spread[a];
                    // Any arg that is not Might, Finesse or Lore raises Vigour.
                    Spread[a] = (CoreAttribute)arg switch
                    {
                        CoreAttribute.Might => s with { Might = s.Might + 1 },
                        CoreAttribute.Finesse => s with { Finesse = s.Finesse + 1 },
                        CoreAttribute.Lore => s with { Lore = s.Lore + 1 },
                        _ => s with { Vigour = s.Vigour + 1 },
                    };
                    break;
                }
                case TalentOp.Bind:
                    // arg indexes a four-entry bar, so values of 4 or more throw.
                    Bar[a][arg] = new AbilityBinding(kind, value);
                    break;
                case TalentOp.Switch:
                    Active = arg;
                    break;
            }
            // Always reports success, including for ops that are not handled.
            return true;
        }

        /// <summary>The state of both slots, ranks ordered by id, with the packet's byte size.</summary>
        public (TalentStatePacket State, int Bytes) State()
        {
            var slots = new TalentSlotState[2];
            for (int i = 0; i < 2; i++)
                slots[i] = new TalentSlotState(Spread[i],
                    Ranks[i].OrderBy(k => k.Key).Select(k => new TalentRankEntry(k.Key, k.Value)).ToArray(),
                    (AbilityBinding[])Bar[i].Clone());
            return (new TalentStatePacket { Active = Active, Slots = slots }, 10);
        }
    }
}
