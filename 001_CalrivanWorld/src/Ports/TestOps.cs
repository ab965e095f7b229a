namespace Calrivan.World.Ports;

/// <summary>Operations on a hostile pack's state over the test command.</summary>
public enum TestWolfOp : byte
{
    /// <summary>
    /// The numbers skip from 2 to 27, 28 and 34; keep each one as it is, since the byte selects the
    /// op.
    /// </summary>
    Spawn = 1,
    Strike = 2,
    SpawnLive = 27,
    Night = 28,
    Chill = 34,
}

/// <summary>Quest operations over the test command.</summary>
public enum TestQuestOp : byte
{
    Grant = 1,
    MeetStep = 2,
    Done = 3,
}

/// <summary>A village's relight state over the host-only test command.</summary>
public enum TestVillageOp : byte { Light = 1, Cold = 2, Brand = 3 }

/// <summary>One test command drives both crossings, so its operation carries the direction.</summary>
public enum TestBarrelsOp : byte { Spill = 1, Back = 2 }

/// <summary>
/// Unlike the other test ops this starts at 0, so a zeroed byte means Douse.
/// </summary>
public enum TestBraziersOp : byte { Douse = 0, Light = 1, Back = 2 }
