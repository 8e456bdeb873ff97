namespace PhoenixGuardian.App.Services;

/// <summary>
/// Time-coalesces a recurring advisory's diagnostic emission. The first
/// observation always emits. After that, a value emits only when it differs
/// from the last emitted value AND at least <c>intervalMs</c> has passed since
/// the last emission; an unchanged value never re-emits.
///
/// Thread-safe: all state is guarded by a private lock.
/// </summary>
internal sealed class DiagnosticStateGate<T>
{
    private readonly object _gate = new();
    private bool _hasValue;
    private T _last;
    private long _nextAt;

    internal bool Changed(T value, long nowMs, int intervalMs = 60_000)
    {
        lock (_gate)
        {
            // Once a value has emitted, a repeat of that same value stays suppressed even after
            // the interval, and a new value inside the interval is dropped rather than queued.
            if (_hasValue && (EqualityComparer<T>.Default.Equals(_last, value) || nowMs < _nextAt))
                return false;
            _hasValue = true;
            _last = value;
            // With the default 60000 ms, an emission at 5000 blocks any other value until 65000.
            _nextAt = nowMs + intervalMs;
            return true;
        }
    }
}
