/*
 * Runs the offline grace countdown on a 200 ms DispatcherTimer. Arm fixes a wall-clock deadline
 * and starts the timer. Each tick passes the usage minutes elapsed on the unbiased clock to the
 * callback, then raises the milestone that matches the hours left. Reset clears the deadline and
 * stops the timer. Milestones are raised on every tick rather than only on transitions, so
 * subscribers must ignore repeats.
 */
using System;
using System.Windows.Threading;

namespace RenviNex.Services.Licensing;

public enum OfflineMilestone
{
    None,
    Day15,
    Day7,
    Day1,
    Expired
}
public sealed class OfflineCountdownService : IDisposable
{
    private readonly ISystemClock _systemClock;
    private readonly IUnbiasedInterruptClock _unbiasedClock;
    private readonly Action<double>? _emitUsageMinutes;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Holds the unbiased clock reading taken at the last tick or at Arm.
    /// </summary>
    private TimeSpan _last;
    private bool _disposed;
    public DateTimeOffset? Deadline { get; private set; }
    public event EventHandler<OfflineMilestone>? MilestoneReached;
    public OfflineCountdownService(ISystemClock systemClock, IUnbiasedInterruptClock unbiasedClock, Action<double>? emitUsageMinutes, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        _systemClock = systemClock ?? throw new ArgumentNullException(nameof(systemClock));
        _unbiasedClock = unbiasedClock ?? throw new ArgumentNullException(nameof(unbiasedClock));
        _emitUsageMinutes = emitUsageMinutes;
        _timer = new DispatcherTimer(priority)
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _timer.Tick += OnTick;
    }
    public void Arm(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }
        Deadline = _systemClock.NowUtc + remaining;
        // Reading the clock here means time before arming is never counted as usage.
        _last = _unbiasedClock.GetUnbiasedInterruptTime();
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }
    /// <summary>Time left before the deadline on the wall clock; zero when disarmed or past.</summary>
    public TimeSpan Remaining()
    {
        if (Deadline is not { } deadline) return TimeSpan.Zero;
        var left = deadline - _systemClock.NowUtc;
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    public void Reset()
    {
        Deadline = null;
        _timer.Stop();
    }
    private void OnTick(object? sender, EventArgs e)
    {
        if (Deadline is null)
        {
            return;
        }
        TimeSpan now = _unbiasedClock.GetUnbiasedInterruptTime();
        TimeSpan delta = now - _last;
        _last = now;
        // A non-positive delta, or a gap of five minutes or more, is dropped rather than reported.
        // A normal 200 ms tick reports about 0.0033 minutes.
        if (delta > TimeSpan.Zero && delta < TimeSpan.FromMinutes(5))
        {
            _emitUsageMinutes?.Invoke(delta.TotalMinutes);
        }

        RaiseForCurrentMilestone();
    }

    private void RaiseForCurrentMilestone()
    {
        DateTimeOffset? deadline = Deadline;
        if (deadline is null)
        {
            return;
        }

        double hoursRemaining = (deadline.Value - _systemClock.NowUtc).TotalHours;

        // The thresholds are 24 hours for one day, 168 hours for seven days and 360 hours for
        // fifteen days. With 100 hours left the tick raises Day7. At or past the deadline the
        // first branch fails but the 168-hour branch matches, so Day7 and then Expired are both
        // raised on the same tick.
        if (hoursRemaining <= 24.0 && hoursRemaining > 0.0)
        {
            Raise(OfflineMilestone.Day1);
        }
        else if (hoursRemaining <= 168.0)
        {
            Raise(OfflineMilestone.Day7);
        }
        else if (hoursRemaining <= 360.0)
        {
            Raise(OfflineMilestone.Day15);
        }

        if (hoursRemaining <= 0.0)
        {
            Raise(OfflineMilestone.Expired);
        }
    }

    private void Raise(OfflineMilestone milestone)
    {
        EventHandler<OfflineMilestone>? handler = MilestoneReached;
        if (handler is null)
        {
            return;
        }

        // Ticks run on the timer's dispatcher thread, so the direct call is the usual path.
        // BeginInvoke is used only when Raise runs on another thread.
        if (_timer.Dispatcher is not null && !_timer.Dispatcher.CheckAccess())
        {
            _timer.Dispatcher.BeginInvoke(() => handler(this, milestone));
        }
        else
        {
            handler(this, milestone);
        }
    }
    /// <summary>
    /// Calling this again does nothing. It stops the timer and detaches the tick handler but keeps
    /// MilestoneReached subscribers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        Reset();
        _timer.Tick -= OnTick;
        _disposed = true;
    }
}
