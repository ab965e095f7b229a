using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>Everything the fishing window needs from the running game.</summary>
public interface IFishSource
{
    /// <summary>
    /// Read nothing else as meaningful until this is true.
    /// </summary>
    public bool Ready { get; }

    /// <summary>Fishing's lamp reading.</summary>
    public FishLook Look { get; }

    /// <summary>The cast's spot, <c>-1</c> while nothing is cast.</summary>
    public int CastSpot { get; }

    /// <summary>The cast node's definition.</summary>
    public uint CastKind { get; }

    public int SpotNear { get; }

    public uint SpotKind { get; }

    /// <summary>
    /// Nullable; Results counts the frames, so a repeated identical result is still noticed.
    /// </summary>
    public FishResultPacket? LastResult { get; }

    /// <summary>Result frames received.</summary>
    public long Results { get; }

    /// <summary>Outcome and grade for the next release; null when there is none.</summary>
    public (FishOutcome Outcome, ReelGrade Grade)? Predicted { get; }

    /// <summary>
    /// Presses made; each Press sends one release and returns its prediction.
    /// </summary>
    public int Presses { get; }

    public IReadOnlyList<SkillXpEntry> Skills { get; }

    /// <summary>
    /// Bag count of one definition, as in ICraftSource.Held.
    /// </summary>
    public int Held(uint def);

    /// <summary>Release to the server and return the local prediction.</summary>
    public (FishOutcome Outcome, ReelGrade Grade)? Press();
}
