namespace CyvaZa.Core.Agent;

/// <summary>
/// Circuit breaker for the agent loop. Opens after consecutive failures reach a threshold,
/// preventing runaway error loops. Resets on any success.
/// </summary>
public sealed class CircuitBreaker
{
    private readonly int _max_consecutive_failures;
    private int _consecutive_failures;

    public CircuitBreaker(int max_consecutive_failures)
    {
        _max_consecutive_failures = max_consecutive_failures;
    }

    /// <summary>
    /// Compares with &gt;=, so a threshold of zero or below makes the breaker open from the start.
    /// Example: threshold 10 opens on the tenth consecutive failure.
    /// </summary>
    public bool IsOpen => Volatile.Read(in _consecutive_failures) >= _max_consecutive_failures;

    public void RecordSuccess() => Interlocked.Exchange(ref _consecutive_failures, 0);

    /// <summary>
    /// Interlocked keeps concurrent failures from losing counts.
    /// </summary>
    public void RecordFailure() => Interlocked.Increment(ref _consecutive_failures);

    public void Reset() => Interlocked.Exchange(ref _consecutive_failures, 0);
}
