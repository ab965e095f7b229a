using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>
/// One input entry through a step set, in the step set's order: the move always, a dodge, a guard
/// press, the guard hold, an attack and a swap on their bits, the release and the draw with their
/// edge and hold bits, and the hotbar action when the entry names one.
/// </summary>
public static class InputSteps
{
    public static void Run<TSteps, TContext>(ref TContext c, in InputEntry e) where TSteps : IInputSteps<TContext>
    {
        TSteps.Move(ref c, in e);
        if (e.Has(InputEntry.FlagDodge)) TSteps.Dodge(ref c, in e);
        if (e.Has(InputEntry.FlagGuard)) TSteps.Guard(ref c, in e);
        TSteps.GuardHold(ref c, in e, e.GuardHeld);
        if (e.Has(InputEntry.FlagAttack)) TSteps.Attack(ref c, in e);
        if (e.Has(InputEntry.FlagSwap)) TSteps.Swap(ref c, in e);
        TSteps.Release(ref c, in e, e.Has(InputEntry.FlagRelease));
        TSteps.Draw(ref c, in e, e.Has(InputEntry.FlagDraw));
        if (e.ActionId != InputActionId.None) TSteps.Action(ref c, in e);
    }
}
