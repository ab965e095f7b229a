using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A conversation: a tree of nodes, each with its lines and the replies
/// the player can give, and the actions a reply takes.
/// </summary>
public sealed record DialogueDef(string Id, IReadOnlyList<int> Roots, IReadOnlyList<DialogueNode> Nodes) : IDef
{
    /// <summary>The file type of a dialogue definition.</summary>
    public const string TypeName = "dialogue";

    /// <summary>The hash of <see cref="Id"/>.</summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>The ids of the nodes a conversation may start at.</summary>
    public IReadOnlyList<int> Roots { get; init; } = Roots;

    /// <summary>Every node in it, in authored order.</summary>
    public IReadOnlyList<DialogueNode> Nodes { get; init; } = Nodes;

    /// <summary>The node with this id, or <c>null</c>.</summary>
    public DialogueNode? Node(int id)
    {
        // This is a linear scan. If two nodes share an id, the first one in authored order wins.
        foreach (DialogueNode n in Nodes)
            if (n.Id == id)
                return n;
        return null;
    }

    /// <summary>
    /// Roots come first, then nodes, each list preceded by its count. Inside a node come its
    /// condition, lines and choices. Inside a choice come its actions, and its next-node id comes
    /// last.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteInt32(Roots.Count);
        foreach (int r in Roots)
            w.WriteInt32(r);
        w.WriteInt32(Nodes.Count);
        foreach (DialogueNode n in Nodes)
        {
            w.WriteInt32(n.Id);
            Write(w, n.When);
            w.WriteInt32(n.Lines.Count);
            foreach (DialogueLine l in n.Lines)
            {
                w.WriteString(l.Key);
                Write(w, l.When);
            }
            w.WriteInt32(n.Choices.Count);
            foreach (DialogueChoice c in n.Choices)
            {
                w.WriteString(c.Key);
                Write(w, c.When);
                w.WriteInt32(c.Actions.Count);
                foreach (DialogueAction a in c.Actions)
                {
                    // The action kind is written as one byte, followed by its two operands.
                    w.WriteByte((byte)a.Kind);
                    w.WriteInt32(a.A);
                    w.WriteInt32(a.B);
                }
                w.WriteInt32(c.Next);
            }
        }
    }

    /// <summary>
    /// Every condition takes the same shape, a kind byte and two ints, whether or not its operands
    /// are used.
    /// </summary>
    private static void Write(SimWriter w, DialogueCondition c)
    {
        w.WriteByte((byte)c.Kind);
        w.WriteInt32(c.A);
        w.WriteInt32(c.B);
    }

    /// <summary>Parse one dialogue tree.</summary>
    public static DialogueDef Parse(JsonElement e) => DialogueJson.Parse(e);

    /// <summary>Check the tree.</summary>
    public void Validate() => DialogueJson.Validate(this);
}
