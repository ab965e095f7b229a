using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>"Could you spare a piece?" The buy did its job — what the House bought you before you sat down.
/// A second, leader-less fact beside <see cref="PartyDivviedEvent"/>: the buy-in is no one's share, so it does not ride that division's leader rule or its leader-less gate.
/// An <c>Rh.PostEvent</c> — fires once on a committed buy, never again on replay.</summary>
public sealed record PotBoughtEvent(int Camp, PotBuy Buy, uint Ration) : SimEvent;
