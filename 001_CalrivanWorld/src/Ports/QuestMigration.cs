using System.Collections.Generic;

namespace Calrivan.World.Ports;

/// <summary>One from_version hop: the ordered step indices the migration quest adds at that version.</summary>
public sealed record QuestMigration(int From, IReadOnlyList<int> Steps);
