/*
 * Counts failures and blocks calls for two minutes on the fifth. It is registered as a singleton,
 * so all requests share one count, and a lock keeps their concurrent updates from being lost.
 */
namespace Tiny.AI.Services;

public class SimpleCircuitBreaker
{
    private int _failureCount;
    private DateTime _blockedUntil = DateTime.MinValue;
    private readonly object _lock = new();

    private const int MaxFailures = 5;
    private static readonly TimeSpan BreakDuration = TimeSpan.FromMinutes(2);

    public bool IsOpen => DateTime.UtcNow < _blockedUntil;

    public void RecordFailure()
    {
        lock (_lock)
        {
            _failureCount++;

            // The count restarts when a block begins, so five more failures are needed after it
            // expires. A success at any point clears both.
            if (_failureCount >= MaxFailures)
            {
                _blockedUntil = DateTime.UtcNow.Add(BreakDuration);
                _failureCount = 0;
            }
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _failureCount = 0;
            _blockedUntil = DateTime.MinValue;
        }
    }
}
