/*
 * Records why a peer left, with any reason bytes; LocalClose carries none.
 */
namespace Obririx.Net;

/// <summary>Выход одного подключённого узла.</summary>
public readonly record struct DisconnectInfo(DisconnectKind Kind, byte[] Data)
{
    public static readonly DisconnectInfo LocalClose = new(DisconnectKind.Local, Array.Empty<byte>());
}
