/*
 * Op and state bytes for dungeon entry, ready checks and instance transfers.
 */
namespace Calrivan.Protocol;

public enum EntryOp : byte
{
    /// <summary>
    /// Several members below are aliases sharing one value, so a decoded byte equals every alias at
    /// once and ToString shows only one of the names.
    /// </summary>
    Door = 1,
    Start = 2,
    Ready = 3,
    Leave = 4,
    Use = Door,
}

public enum ReadyAnswer : byte
{
    Pending = 0,
    Yes = 1,
    No = 2,
    Accepted = Yes,
    Declined = No,
}

public enum ReadyState : byte
{
    Running = 1,
    Passed = 2,
    Failed = 3,
    AllReady = 4,
    Open = Running,
    Fired = Passed,
    Cancelled = Failed,
}

public enum TransferOp : byte
{
    Enter = 1,
    Leave = 2,
    LeaveCountdown = 3,
    CountdownCancelled = 4,
    Unsealed = 5,
    Rolled = 6,
    /// <summary>
    /// Instance and Arrive both read as 1, the same as Enter.
    /// </summary>
    Instance = Enter,
    Arrive = Enter,
    Overworld = Leave,
    ArrangementQueued = LeaveCountdown,
    ArrangementCancelled = CountdownCancelled,
}
