/*
 * A type implements these static methods to supply one handler per input step, each given the
 * context by ref so it can change shared state and the entry by in.
 */
namespace Calrivan.Protocol;

public interface IInputSteps<TContext>
{
    static abstract void Move(ref TContext c, in InputEntry e);
    static abstract void Dodge(ref TContext c, in InputEntry e);
    static abstract void Guard(ref TContext c, in InputEntry e);
    /// <summary>
    /// Held, pressed and other bool arguments carry the button's state alongside the entry.
    /// </summary>
    static abstract void GuardHold(ref TContext c, in InputEntry e, bool held);
    static abstract void Attack(ref TContext c, in InputEntry e);
    static abstract void Swap(ref TContext c, in InputEntry e);
    static abstract void Release(ref TContext c, in InputEntry e, bool pressed);
    static abstract void Draw(ref TContext c, in InputEntry e, bool held);
    static abstract void Action(ref TContext c, in InputEntry e);
}
