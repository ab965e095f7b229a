using Obririx.Sim.Kernel;
namespace Calrivan.World.Ports;

/// Something that happened to a player's food.
public sealed record FoodEvent(EntityId Player, FoodEventKind Kind, uint Food) : SimEvent;

/// <summary>
/// Implicit values 0 to 4; inserting before Refused renumbers later kinds.
/// </summary>
public enum FoodEventKind
{
    FoodGained,
    FoodLost,
    BuffApplied,
    BuffEnded,
    Refused,
    MealTaken,
    EffectWorn,
    MealDone,
    MealSpoiled
}
