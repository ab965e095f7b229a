/*
 * Contract for applying entity snapshot frames, yielding an ack, and resetting.
 */
namespace Obririx.Net;

public interface IEntitySnapshotReceiver
{
    bool Apply(ReadOnlySpan<byte> frame, out ushort ack);
    void Reset();
}
