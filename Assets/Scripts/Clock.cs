using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

// The game's clock. Game time runs at Speed game seconds per real second: 1 in Real mode and in Auto
// mode unless the player fast-forwards, and within FastRange (lowest, highest) when fast-forwarding or
// in Fast mode. It stops while paused or disabled. Game and computer events fire as it passes them.
public class Clock
{
    public enum Mode
    {
        Real,
        Auto,
        Fast
    }

    // Midnight of a Sunday: week schedules are stored as offsets from it.
    public static readonly DateTime ALIGNED_WEEK = new DateTime(1995, 1, 1);

    public static Clock Game { get; } = new Clock(new DateTime(1995, 1, 2, 8, 0, 0));

    private readonly object _lock = new object();
    private readonly List<(DateTime Time, Action Action, CancellationToken Token)> _events = new List<(DateTime, Action, CancellationToken)>();
    private readonly HashSet<int> _instantThreads = new HashSet<int>();
    private DateTime _baseTime;
    private DateTime _baseReal;
    private double _speed;
    private Mode _mode;
    private bool _paused;
    private bool _enabled;
    private bool _fastForward;
    private double _fastPercent;
    private (double, double) _fastRange;
    private Thread _eventThread;

    // Where a new game's time begins.
    public DateTime Start { get; }

    public ManualResetEvent PauseHandle { get; } = new ManualResetEvent(true);

    public Clock(DateTime start)
    {
        Start = start;
        _baseTime = start;
        _baseReal = DateTime.Now;
        _mode = Mode.Auto;
        _fastRange = (5, 120);
        _speed = 1;
    }

    public DateTime Time
    {
        get
        {
            lock (_lock)
            {
                // Speed 5 and 10 real seconds since the last re-base give 50 game seconds.
                return Running ? _baseTime.AddSeconds((DateTime.Now - _baseReal).TotalSeconds * _speed) : _baseTime;
            }
        }
    }

    public double Speed
    {
        get { lock (_lock) { return _speed; } }
    }

    public Mode ActiveMode
    {
        get { return _mode; }
        set { Change(() => _mode = value); }
    }

    public (double, double) FastRange
    {
        get { return _fastRange; }
        set { Change(() => _fastRange = value); }
    }

    public bool FastForward
    {
        get { return _fastForward; }
        set { Change(() => _fastForward = value); }
    }

    public double FastPercent
    {
        get { return _fastPercent; }
        set { Change(() => _fastPercent = value); }
    }

    public bool Paused
    {
        get { return _paused; }
        set { Change(() => _paused = value); }
    }

    // A stopped game's events stop with it, and its pause holds no thread (so computers can shut down).
    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            Change(() => { _enabled = value; if (!value) _events.Clear(); });
            if (value) StartEvents();
        }
    }

    private bool Running => _enabled && !_paused;

    // Re-bases the running time, then applies a change that may alter the speed or the pause.
    private void Change(Action change)
    {
        lock (_lock)
        {
            // Re-base before the change so time already run is credited at the old speed. Setting
            // _baseReal first would drop that time. Time is read inside the lock, which Monitor
            // allows because it is re-entrant.
            _baseTime = Time;
            _baseReal = DateTime.Now;
            change();
            var fast = _mode == Mode.Fast || (_mode == Mode.Auto && _fastForward);
            // Speed interpolates within FastRange by FastPercent, or takes the top of the range in
            // Fast mode. With range (5, 120), a percent of 0.5 gives 62.5 and Fast mode gives 120.
            _speed = fast ? _fastRange.Item1 + (_fastRange.Item2 - _fastRange.Item1) * (_mode == Mode.Fast ? 1 : _fastPercent) : 1;
            // A disabled clock keeps the handle set, so nothing blocks on the pause of a stopped
            // game.
            if (_paused && _enabled) PauseHandle.Reset(); else PauseHandle.Set();
            Monitor.PulseAll(_lock);
        }
    }

    public void SetTime(DateTime time) => Change(() => _baseTime = time);

    public void AddSeconds(double seconds) => Change(() => _baseTime = _baseTime.AddSeconds(seconds));

    public DateTime TimeToday(int hour, int minute = 0) => Time.Date.AddHours(hour).AddMinutes(minute);

    // Time until the next time the clock shows hour:00.
    public TimeSpan TimeUntilHour(int hour)
    {
        var now = Time;
        var next = now.Date.AddHours(hour);
        // Exactly hour:00 counts as passed and gives a full day. At 09:30 for hour 8 it gives
        // 22h30m.
        return (next > now ? next : next.AddDays(1)) - now;
    }

    // Whether the hour of day is from start up to end, across midnight when end is before start.
    public bool TimeBetweenHours(int start, int end)
    {
        var hour = Time.Hour;
        // When start equals end, no hour matches. For 22 to 6, hours 22, 23 and 0 to 5 match.
        return start <= end ? hour >= start && hour < end : hour >= start || hour < end;
    }

    // The last time the clock showed hour:minute.
    public DateTime TimePrevious(int hour = 8, int minute = 0)
    {
        var now = Time;
        var previous = now.Date.AddHours(hour).AddMinutes(minute);
        // Returns now itself when the clock shows exactly hour:minute.
        return previous <= now ? previous : previous.AddDays(-1);
    }

    public int DaysDifference(DateTime time) => (Time.Date - time.Date).Days;

    // The next daily maintenance (07:45) that falls on the given day.
    public DateTime MaintNext(DayOfWeek day)
    {
        var next = TimeToday(7, 45);
        // The time must be strictly after now, so today's 07:45 is skipped once reached. At most
        // seven days are added.
        while (next <= Time || next.DayOfWeek != day)
        {
            next = next.AddDays(1);
        }
        return next;
    }

    public static string GetAgeStr(TimeSpan age)
    {
        // Counts truncate, so 90 minutes is "1 hour ago". A negative age gives "just now".
        if (age.TotalMinutes < 1) return "just now";
        if (age.TotalHours < 1) return Plural((int)age.TotalMinutes, "min");
        if (age.TotalDays < 1) return Plural((int)age.TotalHours, "hour");
        return Plural((int)age.TotalDays, "day");
    }

    private static string Plural(int count, string unit) => $"{count} {unit}{(count == 1 ? "" : "s")} ago";

    #region Events

    public void RegisterGameEvent(DateTime time, Action action, CancellationToken token = default)
    {
        lock (_lock)
        {
            _events.Add((time, action, token));
            // Wakes the event thread so a due event need not wait out the 20 ms poll.
            Monitor.PulseAll(_lock);
        }
    }

    public void RegisterGameEvent(TimeSpan delay, Action action, CancellationToken token = default) =>
        RegisterGameEvent(Time + delay, action, token);

    // Runs the action on the process, as an interrupt of its running thread, once the delay has passed.
    public void RegisterComputerEvent(TimeSpan delay, Action<VThread> action, VProcess vprocess, CancellationToken loginToken = default) =>
        RegisterGameEvent(delay, () =>
        {
            // Skipped when the process has quit or has no running thread.
            if (vprocess.GetActiveThread() != null && !vprocess.Quit)
            {
                vprocess.StartMethod(action);
            }
        }, loginToken);

    private void StartEvents()
    {
        lock (_lock)
        {
            // Only one event thread ever starts. Disabling clears the queue but leaves the thread
            // waiting.
            if (_eventThread != null) return;
            _eventThread = new Thread(RunEvents) { IsBackground = true, Name = "Clock events" };
            _eventThread.Start();
        }
    }

    private void RunEvents()
    {
        while (true)
        {
            (DateTime Time, Action Action, CancellationToken Token) due;
            lock (_lock)
            {
                _events.RemoveAll(x => x.Token.IsCancellationRequested);
                var now = Time;
                // Takes the earliest due event first. A default tuple with a null Action means
                // nothing is due. Events that fall due while stopped wait until the clock runs
                // again.
                due = _events.Where(x => x.Time <= now).OrderBy(x => x.Time).FirstOrDefault();
                if (due.Action == null || !Running)
                {
                    Monitor.Wait(_lock, 20);
                    continue;
                }
                _events.Remove(due);
            }

            // Runs outside the lock so a slow action does not hold up the clock. A throwing action
            // is logged without ending the thread.
            try
            {
                due.Action();
            }
            catch (Exception e)
            {
                UGame.Log($"Clock event failed: {e}");
            }
        }
    }

    #endregion

    #region Waiting

    // Marks a thread whose waits take no game time.
    public void SetInstantThread(int managedThreadId, bool instant)
    {
        lock (_lock)
        {
            if (instant) _instantThreads.Add(managedThreadId); else _instantThreads.Remove(managedThreadId);
        }
    }

    // Waits until the game time has moved on by the given amount (forever if negative), or the handle is set.
    public bool Wait(EventWaitHandle waitHandle, TimeSpan amount)
    {
        if (amount < TimeSpan.Zero)
        {
            return waitHandle.WaitOne();
        }

        lock (_lock)
        {
            // An instant thread polls the handle once and returns at once.
            if (_instantThreads.Contains(Thread.CurrentThread.ManagedThreadId))
            {
                return waitHandle.WaitOne(0);
            }
        }

        var until = Time + amount;
        while (true)
        {
            var remaining = until - Time;
            if (remaining <= TimeSpan.Zero)
            {
                // A zero amount returns false without looking at the handle.
                return false;
            }

            // Each pass waits in real ms the remaining game ms over speed, kept within 1 to 50 ms
            // so speed or pause changes are seen soon. 2000 game ms at speed 120 gives about 16.7
            // ms. While stopped it polls every 50 ms and game time stands still. The 0.001 floor
            // keeps a zero speed from dividing by zero.
            var speed = Running ? Math.Max(Speed, 0.001) : 0;
            var real = speed == 0 ? 50 : Math.Min(50, Math.Max(1, remaining.TotalMilliseconds / speed));
            if (waitHandle.WaitOne(TimeSpan.FromMilliseconds(real)))
            {
                return true;
            }
        }
    }

    public bool Wait(EventWaitHandle waitHandle, int milliseconds) => Wait(waitHandle, TimeSpan.FromMilliseconds(milliseconds));

    #endregion
}
