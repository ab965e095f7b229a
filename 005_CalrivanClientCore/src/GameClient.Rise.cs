/*
 * Holds the own rise countdown, which starts at -1, and a one-byte outgoing buffer.
 */
using Obririx.Net.Action;
using Calrivan.Protocol;

namespace Calrivan.ClientCore
{
    public sealed partial class GameClient
    {
        public int OwnRiseMsLeft { get; private set; } = -1;
        private readonly byte[] _riseOut = new byte[1];
    }
}
