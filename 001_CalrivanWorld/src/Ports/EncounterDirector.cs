using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record SetEncounterSlotCommand(uint Slot, EncounterSlotState State) : Command;

/// <summary>
/// Test seams. A test drives floor state through the state rather than through
/// the difficulty threshold; the director may write only the encounter slots.
/// </summary>
public sealed record TestDouseLanternCommand(uint Lantern) : Command;
public sealed record TestBrandCommand(bool Carry) : Command;
public sealed record TestBraziersCommand(TestBraziersOp Op, int Brazier) : Command;
public sealed record TestBarrelsCommand(TestBarrelsOp Op, int Barrel) : Command;

/// <summary>
/// One difficulty rung's monster treatment, by party size.
/// </summary>
public readonly record struct PartyScale(int HealthPerMille, int DamagePerMille, int TrashExtra)
{
    /// <summary>
    /// Neutral scaling, with 1000 per mille meaning ×1.0 and no extra trash. For returns this when
    /// a rung has no party rows.
    /// </summary>
    public static readonly PartyScale None = new(1000, 1000, 0);

    /// <summary>party is a list of one row per party size, so present it as the
    /// four rows it always was.</summary>
    public static PartyScale[] ParseRows(string owner, System.Text.Json.JsonElement list)
    {
        if (list.ValueKind != System.Text.Json.JsonValueKind.Array || list.GetArrayLength() != 4)
            throw new System.FormatException($"{owner}: party is a list of {4} rows, one per party size");
        var rows = new PartyScale[4];
        var i = 0;
        foreach (var one in list.EnumerateArray())
        {
            if (one.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new System.FormatException($"{owner}: party rows are objects");
            DefJson.Only(one, "health", "damage", "trash_extra");
            rows[i++] = new PartyScale(
                DefJson.Int(one, "health"),
                DefJson.Int(one, "damage"),
                DefJson.Int(one, "trash_extra", 0));
        }
        return rows;
    }

    /// <summary>A party size clamps here the way it clamps everywhere else, so
    /// the rows and the sizes cannot drift apart count by count.</summary>
    public static PartyScale For(PartyScale[] rows, int size) =>
        rows.Length == 0 ? None : rows[IntMath.Clamp(size, 1, 4) - 1];

    /// <summary>Threat that says nothing about one party size says nothing about
    /// that size, and a missing size is silence, not a loud 3000.</summary>
    public static void Validate(string owner, PartyScale[] rows)
    {
        // An empty list is accepted and means no party scaling. Any other count must cover all
        // four sizes.
        if (rows.Length is not (0 or 4))
            throw new System.FormatException($"{owner}: party is a list of {4} rows, one per party size");
        // ParseRows checks only shape, and the value ranges are enforced here.
        foreach (var row in rows)
        {
            // Health is per mille, so 1500 means ×1.5 and the allowed range is ×0.25 to ×5.
            if (row.HealthPerMille is < 250 or > 5000)
                throw new System.FormatException($"{owner}: party health is 250 to 5000 per mille");
            // Damage caps lower than health, at ×3.
            if (row.DamagePerMille is < 250 or > 3000)
                throw new System.FormatException($"{owner}: party damage is 250 to 3000 per mille");
            if (row.TrashExtra is < 0 or > 4)
                throw new System.FormatException($"{owner}: party trash_extra is 0 to 4");
        }
    }
}
