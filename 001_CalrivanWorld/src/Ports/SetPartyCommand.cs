/*
 * Command that assigns an entity to a numbered party.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record SetPartyCommand(EntityId Entity, uint PartyId) : Command;
