using System.Collections.Generic;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

/// <summary>Ready-check overlay state.</summary>
public sealed record ReadyCheckModel(
    uint CheckId,
    ReadyState State,
    uint Door,
    int Tier,
    long DeadlineTick,
    IReadOnlyList<(ulong CharId, ReadyAnswer Answer)> Answers);
