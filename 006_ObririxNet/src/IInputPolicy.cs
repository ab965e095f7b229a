/*
 * Static contract giving an input entry's sequence and merging two entries.
 */
namespace Obririx.Net;

public interface IInputPolicy<T> where T : unmanaged
{
    static abstract ushort SeqOf(in T entry);
    static abstract T Merge(in T earlier, in T later);
}
