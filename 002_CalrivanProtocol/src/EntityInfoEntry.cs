/*
 * Plain record pairing an entity's Id and Gen byte with its Species.
 */
namespace Calrivan.Protocol;

public struct EntityInfoEntry
{
    public uint Id;
    public byte Gen;
    public uint Species;
}
