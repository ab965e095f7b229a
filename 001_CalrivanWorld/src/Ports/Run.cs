using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The command a level descent runs on (spec \u00a73.7): the
/// destination's address, how deep the run has gone, the rules the destination
/// card states, and the Extraction the level gives on the way in.</summary>
/// <remarks>
/// <paramref name="Sparks"/> and <paramref name="SecondWinds"/> are the
/// extraction's take when this level is an extraction (\u00a73.5.1), zero
/// otherwise.
/// </remarks>
public sealed record RunLevelCommand(
    int Act, int Depth, int LastDepth, int Sparks, int SecondWinds,
    RunDownRules Downs) : Command;

/// <summary>An extraction's Sparks, as a command handler (spec \u00a73.5.1).
/// Command, not mutation, so the replay can say what happened.</summary>
public sealed record AddSparksCommand(int Count) : Command;

/// <summary>The run's lives, as the two the state word prints (spec
/// \u00a72.7): a Rest writes both.</summary>
public sealed record RunLivesCommand(int Sparks, int SecondWinds) : Command;

/// <summary>The run slips away with the standing it has, to go and try
/// again (spec \u00a73.8).</summary>
public sealed record RunAwayCommand(int Standing) : Command;
