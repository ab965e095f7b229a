using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Talents;

/// One talent verb. Every reply is state, so there is no accepted outcome here.
public interface ITalentsSink
{
    /// <summary>
    /// The bool only reports the send; the outcome returns as state.
    /// </summary>
    public bool Send(TalentOp op, byte arg, uint value, AbilityKind kind);
}
