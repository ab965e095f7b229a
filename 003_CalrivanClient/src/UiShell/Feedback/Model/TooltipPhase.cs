/*
 * Four tooltip phases in declared order; Hidden is zero, the default.
 */
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

public enum TooltipPhase
{
    Hidden,
    Waiting,
    Showing,
    Shown
}
