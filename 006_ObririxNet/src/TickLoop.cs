/*
 * Runs a callback at a fixed period on the Stopwatch clock, advancing an absolute deadline so
 * sleep rounding does not add drift; ServerHost.Run drives it.
 */
namespace Obririx.Net;

/// <summary>Цикл с фиксированным периодом тика в миллисекундах.</summary>
public static class TickLoop
{
    /// <summary>Запускает цикл до отмены; возвращает, сколько раз цикл отстал и сбросил дедлайн.</summary>
    public static long Run(int tickMs, Func<bool> tick, CancellationToken stop)
    {
        if (tickMs < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tickMs));
        }
        long ticks = System.Diagnostics.Stopwatch.Frequency;
        long period = ticks * tickMs / 1000;
        long deadline = System.Diagnostics.Stopwatch.GetTimestamp();
        long slept = 0;
        while (!stop.IsCancellationRequested)
        {
            if (!tick())
            {
                break;
            }
            deadline += period;
            long wait = deadline - System.Diagnostics.Stopwatch.GetTimestamp();
            // When more than five periods late, the deadline is reset to now instead of running
            // ticks back to back. With 50 ms ticks, that happens past 250 ms behind.
            if (wait < -5 * period)
            {
                deadline = System.Diagnostics.Stopwatch.GetTimestamp();
                slept++;
            }
            else if (wait > 0)
            {
                // Stopwatch ticks are converted to milliseconds, with a sleep of at least 1 ms.
                System.Threading.Thread.Sleep((int)Math.Max(1, wait * 1000 / ticks));
            }
        }
        return slept;
    }
}
