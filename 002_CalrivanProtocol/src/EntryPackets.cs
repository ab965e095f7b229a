namespace Calrivan.Protocol;

public enum EntryOp : byte
{
    Door = 1,
    Start = 2,
    Ready = 3,
    Leave = 4,
}

public enum ReadyAnswer : byte
{
    /// <summary>
    /// Pending is zero, so a default or cleared answer reads as unanswered.
    /// </summary>
    Pending = 0,
    Yes = 1,
    No = 2,
}

public enum ReadyState : byte
{
    Running = 1,
    Passed = 2,
    Failed = 3,
}

public enum TransferOp : byte
{
    Enter = 1,
    Leave = 2,
    LeaveCountdown = 3,
    CountdownCancelled = 4,
}
