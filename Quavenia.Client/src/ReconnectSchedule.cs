namespace Quavenia.Client;

/// <summary>Bounded exponential backoff for a lost session, pure and testable from the headless test (decision: Automatic
/// Reconnection, terms.md). After the simulation stops advancing in place the client waits briefly, retries with backoff capped at
/// a small fixed delay, and gives up beyond a bounded window rather than hiding the failure.</summary>
public sealed class ReconnectSchedule
{
    /// <summary>The backoff ladder in milliseconds, non-decreasing and capped. The last rung repeats until the window closes.</summary>
    private static readonly long[] Delays = [250, 500, 1000, 2000, 3000];
    /// <summary>When the session was last detected lost, or -1 before the first loss.</summary>
    private long _lostAt = -1;
    /// <summary>
    /// Counts Due calls since the loss; it indexes the next rung in AttemptFailed and resets to
    /// zero on Lost and Connected.
    /// </summary>
    private int _attempt;
    /// <summary>When the next connect may be attempted.</summary>
    private long _nextAt;

    /// <summary>The phase the client is in right now.</summary>
    public ReconnectPhase Phase { get; private set; } = ReconnectPhase.Connected;
    /// <summary>How many times a reconnect has been attempted since the session was lost, for the "reconnect attempt N" banner.</summary>
    public int Attempts => _attempt;
    /// <summary>The bounded window after which the client stops retrying.</summary>
    public long WindowMilliseconds { get; }

    public ReconnectSchedule(long windowMilliseconds) { WindowMilliseconds = windowMilliseconds; }
    /// <summary>Enters Waiting the instant the session is lost, so the world keeps the last accepted state. Idempotent.</summary>
    public void Lost(long now)
    {
        // Repeated loss reports while already retrying must not restart the window or the ladder,
        // otherwise the client would never reach GaveUp.
        if (Phase is ReconnectPhase.Waiting or ReconnectPhase.Connecting) return;
        _lostAt = now;
        _attempt = 0;
        _nextAt = now + Delays[0];
        Phase = ReconnectPhase.Waiting;
    }

    /// <summary>True when Waiting and the backoff rung has elapsed: the caller should try to connect now.</summary>
    public bool Due(long now)
    {
        if (Phase != ReconnectPhase.Waiting) return false;
        // The window is measured from the first loss, not from the last attempt. With a 10000 ms
        // window, a check at 10001 ms gives up even if a rung is due.
        if (now - _lostAt > WindowMilliseconds) { Phase = ReconnectPhase.GaveUp; return false; }
        if (now < _nextAt) return false;
        // Moving to Connecting makes Due return false until AttemptFailed or Connected, so one
        // rung yields exactly one attempt.
        Phase = ReconnectPhase.Connecting;
        _attempt++;
        return true;
    }

    /// <summary>The attempt did not reach a server: back to Waiting with the next rung, or GaveUp past the window.</summary>
    public void AttemptFailed(long now)
    {
        if (Phase != ReconnectPhase.Connecting) return;
        // _attempt is already incremented, so the first failure waits 500 ms and the fifth and
        // later wait the capped 3000 ms.
        _nextAt = now + Delays[Math.Min(_attempt, Delays.Length - 1)];
        // The window is checked again here so a slow failed attempt that ends past the window
        // gives up rather than scheduling another rung.
        Phase = now - _lostAt > WindowMilliseconds ? ReconnectPhase.GaveUp : ReconnectPhase.Waiting;
    }

    /// <summary>A new transport is connected. The caller is responsible for discarding the old world and pending commands.</summary>
    public void Connected()
    {
        // _lostAt is left as it is; the next Lost call overwrites it before it is read again.
        Phase = ReconnectPhase.Connected;
        _attempt = 0;
    }
}
