using System.Numerics;

namespace Calrivan.ClientCore;

/// <summary>Packet loss over the last <see cref="Window"/> sequence numbers seen on the link.</summary>
public sealed class LossMeter
{
    /// <summary>How many sequence numbers the meter looks back over.</summary>
    public const int Window = 64;

    private ulong _mask;
    private long _high = -1;
    private long _first = -1;

    /// <summary>Marks a sequence number as received.</summary>
    public void Add(long seq)
    {
        // Packets older than the window are dropped. A repeat sets a bit that is already set.
        if (_high < 0)
        {
            _high = _first = seq;
            _mask = 1;
        }
        else if (seq > _high)
        {
            long d = seq - _high;
            // C# takes a ulong shift count modulo 64, so a jump of 64 or more must clear the mask
            // outright.
            _mask = d >= Window ? 0 : _mask << (int)d;
            _mask |= 1;
            _high = seq;
        }
        else if (_high - seq < Window)
            _mask |= 1UL << (int)(_high - seq);
    }

    /// <summary>How many packets the window should hold by now.</summary>
    public int Expected => _high < 0 ? 0 : (int)Math.Min(Window, _high - _first + 1);

    /// <summary>How many of those actually arrived.</summary>
    public int Received
    {
        get
        {
            int expected = Expected;
            // Only bits back to the first packet count: first 10 and high 13 keep 0b1111, which
            // leaves out late packets from before 10.
            return BitOperations.PopCount(expected >= Window ? _mask : _mask & ((1UL << expected) - 1));
        }
    }

    /// <summary>The share that went missing, 0–100.</summary>
    public int LossPercent => Expected == 0 ? 0 : (Expected - Received) * 100 / Expected;
}
