namespace Calrivan.World.Ports;

/// <summary>The facts dialogue conditions are answered from: the quest, village and bag
/// bindings. Any of them may be null (a village that keeps no quests, or one that takes
/// no offerings), in which case the conditions about it fail instead of failing to build.</summary>
public readonly record struct DialogueFacts(IQuestView Quests, IVillageView? Villages, IInventoryView? Bags)
{
    public bool Holds(Obririx.Sim.Kernel.EntityId character, DialogueCondition c)
    {
        // Without quests every condition is false, even Flag and VillageLit, which take no quest
        // index.
        if (Quests is null) { return false; }
        // Only the quest kinds read A as a quest id. Other kinds get 0, so they pass the q < 0
        // check.
        int q = c.Kind is DialogueConditionKind.QuestCanAccept or DialogueConditionKind.QuestActive
            or DialogueConditionKind.QuestReady or DialogueConditionKind.QuestDone
            ? Quests.IndexOf((uint)c.A) : 0;
        if (q < 0) { return false; }
        switch (c.Kind)
        {
            case DialogueConditionKind.QuestCanAccept:
                return Quests.CanAccept(character, q);
            case DialogueConditionKind.QuestActive:
                return Quests.Status(character, q, out int prog) == QuestStatus.Active
                    && (c.B < 0 || prog == c.B);
            case DialogueConditionKind.QuestReady:
                // With no bag binding, nothing counts as ready to turn in.
                return Bags is not null && Quests.ReadyToTurnIn(character, q, Bags);
            case DialogueConditionKind.QuestDone:
                return Quests.Status(character, q, out _) == QuestStatus.Done;
            case DialogueConditionKind.Flag:
                // A is a bit index into the 64-bit flag word. C# masks a ulong shift count to its
                // low six bits.
                return (Quests.Flags(character) >> c.A & 1UL) != 0;
            case DialogueConditionKind.VillageLit:
                if (Villages is null) { return false; }
                int v = Villages.IndexOf((uint)c.A);
                return v >= 0 && Villages.State(v) == VillageState.Lit;
        }
        // Any kind not handled above is false.
        return false;
    }
}
