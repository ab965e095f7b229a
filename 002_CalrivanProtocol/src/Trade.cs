namespace Calrivan.Protocol;

/// <summary>How a trade went when it can't keep going.</summary>
/// <remarks>Only for trades that made it to a screen — a request nobody answered just times out, quietly.</remarks>
public enum TradeEndWire : byte
{
    /// <summary>
    /// Zero, so a default end value means the trade has not ended.
    /// </summary>
    None = 0,
    /// <summary>They closed their window.</summary>
    Cancelled = 1,
    Declined = 2,
    Completed = 3,
    /// <summary>They moved too far to trade.</summary>
    TooFar = 4,
    /// <summary>Their character's gone.</summary>
    Gone = 5,
    Expired = 6,
    /// <summary>They went down.</summary>
    Down = 7,
    Closed = 8,
    Hostility = 9,
}

/// <summary>
/// Starts at one, so a zero byte is no op; Last shares Cancel's value and has to stay on the top
/// op.
/// </summary>
public enum TradeOp : byte
{
    Request = 1,
    Answer = 2,
    Offer = 3,
    Confirm = 4,
    Cancel = 5,
    Last = 5,
}

/// <summary>What a trade packet is saying.</summary>
public enum TradeStageWire : byte
{
    /// <summary>No trade between the two of you.</summary>
    None = 0,
    /// <summary>Their request's at the other end.</summary>
    Asking = 1,
    /// <summary>Yours is.</summary>
    Asked = 2,
    Open = 3,
    Applied = 4,
    Ended = 5,
    Finished = 6,
}
