
namespace Calrivan.World.Ports;

/// <summary>
/// LEGACY path (D15) — used only when <see cref="GameSession.AttackTablePath"/> is
/// null (pre-0A save-included tables). Raised when the player's block-stun
/// collapses the screen bloom (D23): the window shatters, no shard to parry
/// back. Carries how long the Open lasted so the test can pin the decay.
/// </summary>
public readonly record struct BloomBrokenMessage(int OpenMs);
