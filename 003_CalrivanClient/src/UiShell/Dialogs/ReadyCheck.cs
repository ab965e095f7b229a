/*
 * Declares a ready-check model with a current view, a millisecond clock, an answer call and a
 * change event, along with answer and outcome enums.
 */
using System;

namespace Calrivan.Client.UiShell.Dialogs;

public interface IReadyCheckModel
{
    ReadyCheckView? Current { get; }

    long NowMs { get; }

    void Answer(bool accept);

    event Action Changed;
}

public enum ReadyAnswer
{
    Pending,
    Accepted,
    Declined,
}

public enum ReadyOutcome
{
    Open,
    AllReady,
    Declined,
    TimedOut,
    Cancelled,
}
