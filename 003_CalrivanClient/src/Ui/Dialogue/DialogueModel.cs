/*
 * Builds the view data for one open dialogue node from a DialogueOpenPacket and the NPC catalog.
 * It resolves the NPC, reads which services it offers, and then uses the packet's Lines and
 * Choices bit masks to pick which of the node's lines and choices are shown. A choice whose bit is
 * clear appears as a locked row only when its condition has a need key. DialoguePanel builds its
 * controls from the result.
 */
using System.Collections.Generic;
using Calrivan.Client.Net.Views;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Dialogue;

// What one open dialogue node offers, derived from the payload, the bundle, and
// the npc facets (requirements.ui.md "Dialogue").
public sealed class DialogueModel
{
    /// <summary>
    /// Used as the only line when the NPC or its node cannot be resolved, so that an unresolved
    /// node still shows some text.
    /// </summary>
    public const string UnknownLine = "ui.dialogue.unknown_line";

    public DialogueModel(DialogueOpenPacket open, NpcCatalog catalog)
    {
        Open = open;
        // When npc is null, every field below falls back: the name key is "npc.unknown", no
        // services are offered and no node is looked up.
        catalog.TryGet(open.NpcDef, out var npc);
        Npc = npc;
        NameKey = npc?.Name ?? "npc.unknown";
        Trades = !string.IsNullOrEmpty(npc?.Vendor);
        Banks = !string.IsNullOrEmpty(npc?.Bank);
        Renders = npc?.Renders ?? false;

        var node = npc == null ? null : catalog.TreeOf(npc)?.Node((int)open.Node);
        var lines = new List<string>();
        var choices = new List<DialogueChoiceView>();
        var gated = new List<DialogueGatedView>();
        if (node == null)
        {
            lines.Add(UnknownLine);
        }
        else
        {
            for (var i = 0; i < node.Lines.Count; i++)
            {
                if ((open.Lines & (1 << i)) != 0)
                {
                    lines.Add(node.Lines[i].Key);
                }
            }

            for (var i = 0; i < node.Choices.Count; i++)
            {
                var choice = node.Choices[i];
                if ((open.Choices & (1 << i)) != 0)
                {
                    // Next == 0 marks a choice that ends the dialogue. The node index i is kept
                    // with the view so that a press reports the right choice.
                    choices.Add(new DialogueChoiceView(i, choice.Key, choice.Next == 0, TagOf(choice)));
                }
                else
                {
                    // A hidden choice is shown as locked only if its condition kind has a need
                    // key. Hidden choices with any other condition are dropped.
                    var need = NeedOf(choice.When);
                    if (need != null)
                    {
                        gated.Add(new DialogueGatedView(i, choice.Key, need, choice.When.A, choice.When.B));
                    }
                }
            }
        }

        Lines = lines;
        Choices = choices;
        Gated = gated;
    }

    public DialogueOpenPacket Open { get; }
    public NpcDef? Npc { get; }

    public string NameKey { get; }

    public bool Trades { get; }
    public bool Banks { get; }
    public bool Renders { get; }

    public IReadOnlyList<string> Lines { get; }
    public IReadOnlyList<DialogueChoiceView> Choices { get; }
    public IReadOnlyList<DialogueGatedView> Gated { get; }

    /// <summary>
    /// Empty when there is no NPC. Otherwise NpcRole.Vendor gives "ui.npc.role.vendor", and any
    /// unlisted role reads as townsfolk.
    /// </summary>
    public string RoleKey => Npc == null ? "" : "ui.npc.role." + Npc.Role switch
    {
        NpcRole.QuestGiver => "quest_giver",
        NpcRole.Vendor => "vendor",
        NpcRole.Ranger => "ranger",
        NpcRole.Banker => "banker",
        NpcRole.CunningFolk => "cunning_folk",
        _ => "townsfolk",
    };

    /// <summary>
    /// Scans the actions in order and returns the tag for the first quest accept or turn-in it
    /// finds. An empty string means the choice has no tag.
    /// </summary>
    public static string TagOf(DialogueChoice c)
    {
        foreach (var action in c.Actions)
        {
            if (action.Kind == DialogueActionKind.QuestAccept)
            {
                return "ui.dialogue.tag_new_quest";
            }

            if (action.Kind == DialogueActionKind.QuestTurnIn)
            {
                return "ui.dialogue.tag_hand_in";
            }
        }

        return "";
    }

    public static string? NeedOf(DialogueCondition when) => when.Kind switch
    {
        DialogueConditionKind.StandingAtLeast => "ui.dialogue.need_standing",
        DialogueConditionKind.Origin => "ui.dialogue.need_origin",
        DialogueConditionKind.StokerRankAtLeast => "ui.dialogue.need_stoker_rank",
        DialogueConditionKind.HasFolkCharm => "ui.dialogue.need_folk_charm",
        _ => null,
    };

    /// <summary>
    /// True only when Npc, Node and Seq all match the current packet, so a new Seq counts as
    /// different even for the same node.
    /// </summary>
    public bool Same(in DialogueOpenPacket p) => p.Npc == Open.Npc && p.Node == Open.Node && p.Seq == Open.Seq;
}
