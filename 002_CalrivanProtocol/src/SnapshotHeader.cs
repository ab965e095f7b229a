/*
 * Snapshot header fields; NoBase and FullSend name the same 0xFFFF value for BaseSeq.
 */
using Calrivan.World;

namespace Calrivan.Protocol;

public struct SnapshotHeader
{
    public const int Size = 12;
    public const ushort NoBase = 0xFFFF;
    public const ushort FullSend = NoBase;

    public uint Tick;
    public ushort Seq;
    public ushort BaseSeq;
    public ushort AckInput;
    public byte Epoch;
}
