using System.Windows.Threading;

namespace VelteVo;

/// <summary>
/// Whole UTC seconds as a comparable value.
/// </summary>
public static class WallSecond
{
    public static long Now() => At(DateTime.UtcNow);

    /// <summary>
    /// Integer division drops the part of a second: 25,000,000 ticks is 2.5 s and gives 2. Two
    /// moments compare equal only when they fall in the same whole second.
    /// </summary>
    public static long At(DateTime moment) => moment.Ticks / TimeSpan.TicksPerSecond;
}

/// <summary>
/// The show's own clock, the one shown to the performer and to the room.
/// It counts the whole show and, apart from it, the time spent playing; the
/// difference between the two is the pauses. Before the show a countdown to
/// its start can run instead.
/// </summary>
public sealed class ShowTimer : Observable
{
    public enum ShowState { Idle, Running, Finished }

    ShowState _state;
    int _totalSeconds;
    int _playSeconds;
    int _gapSeconds;

    public ShowState State
    {
        get => _state;
        private set => Set(ref _state, value);
    }

    /// <summary>The whole show so far, to the second, or the negative
    /// seconds left while the countdown runs.</summary>
    public int TotalSeconds
    {
        get => _totalSeconds;
        private set => Set(ref _totalSeconds, value);
    }

    /// <summary>The time spent playing, to the second.</summary>
    public int PlaySeconds
    {
        get => _playSeconds;
        private set => Set(ref _playSeconds, value);
    }

    /// <summary>
    /// The pauses: the whole show less the time spent playing, never below
    /// zero.
    /// </summary>
    public int GapSeconds
    {
        get => _gapSeconds;
        private set => Set(ref _gapSeconds, value);
    }

    /// <summary>
    /// The seconds added through <see cref="AddLooped"/> while the show runs.
    /// </summary>
    public int LoopedSeconds
    {
        get => _loopedSeconds;
        private set => Set(ref _loopedSeconds, value);
    }

    public void AddLooped(double seconds)
    {
        if (State != ShowState.Running || seconds <= 0)
            return;
        // Fractions are kept between calls, so 0.6 s and then 0.6 s read 1. Truncating each call
        // on its own would read 0.
        _loopedAccumulated += seconds;
        LoopedSeconds = (int)_loopedAccumulated;
    }

    /// <summary>
    /// When the countdown to the show's start ends, or <c>null</c> when no
    /// countdown runs.
    /// </summary>
    public DateTime? StartsAt
    {
        get => _startsAt;
        private set => Set(ref _startsAt, value);
    }

    /// <summary>
    /// Starts a countdown to <paramref name="at"/>, or clears it when
    /// <c>null</c>. Either way every count starts again from zero.
    /// </summary>
    public void Countdown(DateTime? at)
    {
        // Every count is cleared before StartsAt changes, so the first countdown readout carries
        // no time from an earlier show.
        _loopedAccumulated = 0;
        LoopedSeconds = 0;
        _showAccumulated = TimeSpan.Zero;
        _showSince = null;
        _playAccumulated = TimeSpan.Zero;
        _playSince = null;
        State = ShowState.Idle;
        StartsAt = at;
        if (at is null)
        {
            StopTicking();
            Store(0, 0, 0);
            return;
        }

        StartTicking();
    }

    /// <summary>
    /// Playback started or stopped. Only counted while the session is active.
    /// </summary>
    /// <param name="on"><c>true</c>, when play pressed. <c>false</c>, when released.</param>
    /// <param name="atFirstSong">
    /// Pressing play at the first song after the show is <see cref="ShowState.Finished"/>
    /// starts the show again from zero.
    /// </param>
    public void Playing(bool on, bool atFirstSong)
    {
        if (!_active)
            return;

        if (on)
        {
            // Reset sets the state to Idle and stops the ticker, so the Running state and the
            // ticker must be set after it.
            if (State == ShowState.Finished && atFirstSong)
                Reset();
            State = ShowState.Running;
            StartsAt = null;
            var wall = DateTime.UtcNow;
            // The ??= keeps an open segment's start, so pressing play again while already playing
            // does not drop the time counted so far.
            _showSince ??= wall;
            _playSince ??= wall;

            StartTicking();
            return;
        }

        if (State != ShowState.Running)
            return;

        // Only the play segment closes here. The show segment keeps running, so the pause grows
        // until play is pressed again.
        ClosePlaySegment();
        Publish();
    }

    /// <summary>
    /// Stops both counts when the show comes to its end.
    /// </summary>
    public void ShowFinished()
    {
        if (!_active || State != ShowState.Running)
            return;

        ClosePlaySegment();
        CloseShowSegment();
        State = ShowState.Finished;
        StopTicking();
        Publish();
    }

    bool _active;

    /// <summary>
    /// Turns counting on or off for the session. A running show closes its
    /// segments when turned off and opens new ones when turned back on.
    /// </summary>
    public void SetActive(bool on, bool playing)
    {
        // A repeated call with the same value does nothing. Without this, segments would be closed
        // twice or reopened and lose their start.
        if (on == _active)
            return;
        _active = on;
        if (State != ShowState.Running)
            return;

        if (on)
        {
            _showSince = DateTime.UtcNow;
            // The play segment reopens only when playback is under way. Otherwise only the pauses
            // count.
            if (playing)
                _playSince = DateTime.UtcNow;
            StartTicking();
        }
        else
        {
            ClosePlaySegment();
            CloseShowSegment();
            StopTicking();
        }

        Publish();
    }

    public void Reset()
    {
        _loopedAccumulated = 0;
        LoopedSeconds = 0;
        _showAccumulated = TimeSpan.Zero;
        _showSince = null;
        _playAccumulated = TimeSpan.Zero;
        _playSince = null;
        State = ShowState.Idle;
        StartsAt = null;
        StopTicking();
        Store(0, 0, 0);
    }

    void CloseShowSegment()
    {
        if (_showSince is not { } since)
            return;

        _showAccumulated += DateTime.UtcNow - since;
        _showSince = null;
    }

    TimeSpan _showAccumulated;
    DateTime? _showSince;
    TimeSpan _playAccumulated;
    DateTime? _playSince;
    DispatcherTimer? _ticker;
    int _loopedSeconds;
    double _loopedAccumulated;
    DateTime? _startsAt;

    void ClosePlaySegment()
    {
        if (_playSince is not { } since)
            return;

        _playAccumulated += DateTime.UtcNow - since;
        _playSince = null;
    }

    static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(20);

    void StartTicking()
    {
        // Published at once, so a new state shows without waiting for the first tick.
        Publish();

        // Only one ticker at a time. Repeated starts never add a second timer.
        if (_ticker is not null)
            return;

        // At 20 ms the ticker runs about 50 times a second, so a new second shows within about 20
        // ms of starting. Publish drops every tick that falls in an already published second.
        _ticker = new DispatcherTimer(DispatcherPriority.Send) { Interval = TickInterval };
        _ticker.Tick += (_, _) => Publish();
        _ticker.Start();
    }

    public void Retire() => StopTicking();

    void StopTicking()
    {
        _ticker?.Stop();
        _ticker = null;
    }

    /*
     * Publishing only once for each new whole second, and writing the three
     * values together, so no reading ever shows them out of step.
     */
    long _lastPublishedSecond = long.MinValue;

    void Publish()
    {
        var now = DateTime.UtcNow;
        var second = WallSecond.At(now);
        if (second == _lastPublishedSecond)
            return;
        _lastPublishedSecond = second;

        // With 4.2 s left the readout is -5, and with 0.3 s left it is -1. Once the moment passes
        // it stays at 0 for as long as StartsAt is set.
        if (_startsAt is { } startsAt)
        {
            /*
             * Negative while the countdown is still running, rounded up so
             * the readout never shows zero until the program itself begins.
             */
            Store(-(int)Math.Ceiling(Math.Max(0, (startsAt - now).TotalSeconds)), 0, 0);
            return;
        }

        // An open segment counts up to now, so the readout moves while it runs and not only when
        // the segment closes.
        var show = _showAccumulated + (_showSince is { } showSince ? now - showSince : TimeSpan.Zero);
        var playing = _playAccumulated + (_playSince is { } playSince ? now - playSince : TimeSpan.Zero);
        var paused = show - playing;
        // Each value is truncated on its own, so the three need not add up. A show of 10.2 s with
        // 9.8 s of play reads 10, 9 and 0.
        Store((int)show.TotalSeconds, (int)playing.TotalSeconds, (int)Math.Max(0, paused.TotalSeconds));
    }

    void Store(int total, int play, int gap)
    {
        TotalSeconds = total;
        PlaySeconds = play;
        GapSeconds = gap;
    }
}
