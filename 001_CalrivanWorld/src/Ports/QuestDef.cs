/*
 * Holds one quest definition and writes it to a SimWriter as a fixed binary layout. Parsing and
 * validation are handed to QuestJson. Hash is computed from Id when the record is built, and
 * TurnInNpc resolves the turn-in NPC at read time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// A quest: a giver, a turn-in NPC, requirements, a title, steps and rewards.
public sealed record QuestDef(
    string Id,
    int Version,
    string Giver,
    string TurnIn,
    IReadOnlyList<string> Requires,
    string Title,
    IReadOnlyList<QuestStep> Steps,
    IReadOnlyList<QuestItemReward> Items,
    int Coins,
    int Xp,
    ulong Flags,
    IReadOnlyList<QuestMigration> Migrations) : IDef
{
    public const string TypeName = "quest";

    /// is the entity id, it does not serialise.
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>
    /// Excludes is set only through an init accessor, not the constructor, so it stays empty unless
    /// a caller assigns it. It is written right after Requires.
    /// </summary>
    public IReadOnlyList<string> Excludes { get; init; } = Array.Empty<string>();

    /// Falls back to the giver when no turn-in NPC is set.
    public string TurnInNpc => TurnIn ?? Giver;

    public void WriteCanonical(SimWriter w)
    {
        // The write order is the canonical layout, so moving any line changes the output bytes. A
        // null Giver or TurnIn is written as an empty string, so null and "" produce the same
        // bytes.
        w.WriteString(Id);
        w.WriteInt32(Version);
        w.WriteString(Giver ?? "");
        w.WriteString(TurnIn ?? "");
        // Every list is written as its count followed by its elements. A reader can therefore find
        // where each list ends.
        w.WriteInt32(Requires.Count);
        foreach (string required in Requires) w.WriteString(required);
        w.WriteInt32(Excludes.Count);
        foreach (string excluded in Excludes) w.WriteString(excluded);
        w.WriteString(Title);
        w.WriteInt32(Steps.Count);
        foreach (QuestStep step in Steps)
        {
            w.WriteString(step.Text);
            w.WriteString(step.Area);
            // Ways is a nested list: first the number of ways, then for each way its own objective
            // count and objectives.
            w.WriteInt32(step.Ways.Count);
            foreach (IReadOnlyList<QuestObjective> way in step.Ways)
            {
                w.WriteInt32(way.Count);
                foreach (QuestObjective objective in way)
                {
                    // Casting Kind to byte keeps only its low 8 bits.
                    w.WriteByte((byte)objective.Kind);
                    w.WriteString(objective.Target);
                    w.WriteInt32(objective.Count);
                    w.WriteInt32(objective.X);
                    w.WriteInt32(objective.Y);
                    w.WriteUInt32(objective.Dungeon);
                }
            }
        }
        w.WriteInt32(Items.Count);
        foreach (QuestItemReward reward in Items)
        {
            w.WriteString(reward.Item);
            w.WriteInt32(reward.Count);
        }
        w.WriteInt32(Coins);
        w.WriteInt32(Xp);
        w.WriteUInt64(Flags);
        w.WriteInt32(Migrations.Count);
        foreach (QuestMigration migration in Migrations)
        {
            // Each migration is written as From, then a counted list of step ints.
            w.WriteInt32(migration.From);
            w.WriteInt32(migration.Steps.Count);
            foreach (int step in migration.Steps) w.WriteInt32(step);
        }
    }

    public static QuestDef Parse(JsonElement e) => QuestJson.Parse(e);

    public void Validate() => QuestJson.Validate(this);
}
