namespace Calrivan.World.Ports;

using Obririx.Sim.Kernel;

/// <summary>
/// Le solde de pièces d'une entité a changé. `Delta` est signé ; `Balance` est le
/// solde après application. `Reason`/`Subject` recopient la cause de la commande appliquée.
/// </summary>
public sealed record CoinsChangedEvent(EntityId Owner, long Delta, long Balance, CoinReason Reason, uint Subject) : SimEvent;
