/*
 * Message reporting experience earned, with its source, a level and a per-mille value.
 */
namespace Calrivan.World.Ports;

public readonly record struct XpEarnedMessage(XpSource Source, int Level, int PerMille);
