using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.FishLog;

/// <summary>One fish-log row: the species and the player's record of it.</summary>
public sealed record FishRowView(FishDef Def, bool Caught, bool Seen, int Count, int BestCm, int Perfects);
