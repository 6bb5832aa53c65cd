/*
 * Supplies the two time sources used by the offline countdown. SystemClock gives wall-clock UTC.
 * UnbiasedInterruptClock gives time since boot excluding sleep, read through Windows
 * QueryUnbiasedInterruptTime, and falls back to Environment.TickCount64.
 */
using System;
using System.Runtime.InteropServices;

namespace RenviNex.Services.Licensing;

public interface ISystemClock
{
    DateTimeOffset NowUtc { get; }
}

public sealed class SystemClock : ISystemClock
{
    public static SystemClock Instance { get; } = new();
    public DateTimeOffset NowUtc => DateTimeOffset.UtcNow;
}

public interface IUnbiasedInterruptClock
{
    TimeSpan GetUnbiasedInterruptTime();
}

public sealed class UnbiasedInterruptClock : IUnbiasedInterruptClock
{
    public static UnbiasedInterruptClock Instance { get; } = new();

    public TimeSpan GetUnbiasedInterruptTime()
    {
        try
        {
            if (QueryUnbiasedInterruptTime(out ulong hns) && hns > 0)
            {
                // The API reports 100-nanosecond units, the same unit as TimeSpan ticks. The
                // checked cast throws on values above long.MaxValue instead of wrapping to a
                // negative value.
                return TimeSpan.FromTicks(checked((long)hns));
            }
        }
        catch (EntryPointNotFoundException) { }
        catch (DllNotFoundException) { }
        catch (PlatformNotSupportedException) { }

        // A zero reading, a failed call or a missing entry point also lands here, and this value
        // is in milliseconds since boot.
        return TimeSpan.FromMilliseconds(Environment.TickCount64);
    }


    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTimeHns);
}
