using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>Everything the crafting window needs from the running game: the meter and step the server
/// shipped, the local prediction of the next swing, and the verbs.</summary>
public interface ICraftSource
{
    /// <summary>False until a stats frame has been read. Until then <see cref="Held"/> reads 0.</summary>
    public bool Ready { get; }

    /// <summary>
    /// Nullable: there may be no meter yet, so check before reading its fields.
    /// </summary>
    public WorkMeterPacket? Meter { get; }

    /// <summary>
    /// The server's grade for the latest swing; once it arrives it takes the place of Predicted.
    /// </summary>
    public SwingResultPacket? LastSwing { get; }

    /// <summary>What a swing would release now — computed locally, and replaced by
    /// <see cref="LastSwing"/> the instant one arrives.</summary>
    public SwingGrade? Predicted { get; }

    /// <summary>Bench swings sent this work; 0 between attempts.</summary>
    public int Swings { get; }

    public int MeterPhaseMs { get; }

    public WorkStepPacket? Step { get; }

    public int WorkPhaseMs { get; }

    /// <summary>Counts upward — craft's progress is strokes done.</summary>
    public long Steps { get; }

    public uint MeterKind { get; }

    /// <summary>The station's definition, or 0.</summary>
    public uint StationNear { get; }

    /// <summary>The node's definition, or 0.</summary>
    public uint NodeNear { get; }

    public IReadOnlyList<SkillXpEntry> Skills { get; }

    /// <summary>Bag occurrences of <paramref name="def"/>, stacks and singletons. Zero before the first poll.</summary>
    public int Held(uint def);

    /// <summary>Sends a swing and returns the local prediction for it.</summary>
    public SwingGrade? Swing();

    /// <summary>
    /// property defaults to 0 for a start that names none.
    /// </summary>
    public bool Start(uint recipe, int count, uint property = 0);

    public bool Act(CraftAction action);

    public bool Abandon();

    public IReadOnlyList<BagStack> Bag { get; }

    public bool IsHunted(uint part);

    public bool Render(uint npc, int slot, uint give, uint want);

    /// <summary>
    /// Takes the item id as well as the slot, so the item is named and not only its position.
    /// </summary>
    public bool Salvage(int slot, long itemId);

    /// <summary>The server's last refusal.</summary>
    public string LastReject { get; }

    /// <summary>
    /// A running count of refusals, so two identical LastReject strings in a row can still be told
    /// apart.
    /// </summary>
    public int Rejects { get; }
}
