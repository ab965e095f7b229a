/*
 * Declares two byte-sized enums, each using None as its zero default.
 */
namespace Calrivan.World.Ports;

public enum BrainBlock : byte
{
    None = 0,
    Lunge = 1,
}
public enum BrainTokens : byte
{
    None = 0,
    Swarm = 1,
    Pack = 2
}
