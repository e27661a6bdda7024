namespace Velveren.Core.M365;

/// <summary>
/// Paces the requests against one mailbox, drive or Teams scope: a token bucket that refills
/// <c>perSecond</c> tokens a second and holds at most <c>burst</c>.
/// </summary>
public sealed class RateLimiter(int perSecond, int burst)
{
    private readonly object _lock = new();
    private double _tokens = burst;
    private DateTime _last = DateTime.UtcNow;
    private DateTime _pausedUntil = DateTime.MinValue;

    /// <summary>Waits until a request may go out.</summary>
    public async Task WaitAsync()
    {
        while (true)
        {
            TimeSpan wait;
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                _tokens = Math.Min(burst, _tokens + (now - _last).TotalSeconds * perSecond);
                _last = now;
                if (now >= _pausedUntil && _tokens >= 1)
                {
                    _tokens -= 1;
                    return;
                }
                wait = now < _pausedUntil ? _pausedUntil - now : TimeSpan.FromSeconds((1 - _tokens) / perSecond);
            }
            await Task.Delay(wait);
        }
    }

    /// <summary>Holds every request back for a while, after Graph answered "too many requests".</summary>
    public void Pause(TimeSpan duration)
    {
        lock (_lock)
        {
            var until = DateTime.UtcNow + duration;
            if (until > _pausedUntil) _pausedUntil = until;
        }
    }
}
