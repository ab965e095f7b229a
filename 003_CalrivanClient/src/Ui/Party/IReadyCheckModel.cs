using System;

namespace Calrivan.Client.Ui.Party;

/// <summary>
/// The ready check at its seam, so the panel's code and its tests both read one implementation. The panel
/// counts down against <c>NowMs</c>, the game's clock, never the wall one.
/// </summary>
public interface IReadyCheckModel
{
    /// <summary>
    /// Nullable: there may be no check to show.
    /// </summary>
    public ReadyCheckView? Current { get; }

    /// <summary>
    /// The game's clock, the same one IPartySource.NowMs reads.
    /// </summary>
    public long NowMs { get; }

    /// <summary>The player's own answer.</summary>
    public void Answer(bool accept);

    public event Action? Changed;
}
