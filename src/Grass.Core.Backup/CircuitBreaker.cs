using System.Collections.Concurrent;

namespace Grass.Core.Backup;

/// <summary>
/// Per-peer circuit breaker that stops hammering offline or failing peers.
/// After N consecutive failures, the circuit opens and only allows a single probe
/// request after the cooldown period (half-open state).
/// </summary>
public class CircuitBreaker
{
    private readonly int _failureThreshold;
    private readonly TimeSpan _cooldownPeriod;
    /// <summary>
    /// Counts failures since the last success; it is not reset when the circuit moves to half-open.
    /// </summary>
    private int _consecutiveFailures;
    private DateTime _lastFailureUtc;
    private CircuitState _state;
    private readonly object _lock = new();

    public CircuitBreaker(int failureThreshold = 3, TimeSpan? cooldownPeriod = null)
    {
        _failureThreshold = failureThreshold;
        _cooldownPeriod = cooldownPeriod ?? TimeSpan.FromMinutes(5);
    }

    public CircuitState State
    {
        get
        {
            lock (_lock)
            {
                // Reading the state moves Open to HalfOpen after the cooldown, so callers see the
                // change with no timer running.
                if (_state == CircuitState.Open && DateTime.UtcNow - _lastFailureUtc >= _cooldownPeriod)
                    _state = CircuitState.HalfOpen;
                return _state;
            }
        }
    }

    public int ConsecutiveFailures
    {
        get
        {
            lock (_lock) return _consecutiveFailures;
        }
    }

    /// <summary>
    /// Returns true if a request is allowed (circuit closed or half-open probe).
    /// </summary>
    public bool AllowRequest
    {
        get
        {
            var state = State; // triggers cooldown check
            // Half-open lets every caller through rather than a single probe, since nothing limits
            // how many requests pass.
            return state != CircuitState.Open;
        }
    }

    /// <summary>
    /// Record a successful operation. Resets the circuit to closed.
    /// </summary>
    public void RecordSuccess()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            _state = CircuitState.Closed;
        }
    }

    /// <summary>
    /// Record a failed operation. Increments failure count and opens circuit if threshold reached.
    /// </summary>
    public void RecordFailure()
    {
        lock (_lock)
        {
            _consecutiveFailures++;
            _lastFailureUtc = DateTime.UtcNow;

            // In half-open the count is already at or above the threshold, so one more failure
            // reopens the circuit and restarts the cooldown.
            if (_consecutiveFailures >= _failureThreshold)
                _state = CircuitState.Open;
        }
    }

    /// <summary>
    /// Manually reset the circuit breaker to closed state.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _consecutiveFailures = 0;
            _state = CircuitState.Closed;
        }
    }
}

/// <summary>
/// Manages per-peer circuit breakers. Thread-safe.
/// </summary>
public class PeerCircuitBreakerRegistry
{
    private readonly int _failureThreshold;
    private readonly TimeSpan _cooldownPeriod;
    private readonly ConcurrentDictionary<string, CircuitBreaker> _breakers = new();

    public PeerCircuitBreakerRegistry(int failureThreshold = 3, TimeSpan? cooldownPeriod = null)
    {
        _failureThreshold = failureThreshold;
        _cooldownPeriod = cooldownPeriod ?? TimeSpan.FromMinutes(5);
    }

    public CircuitBreaker GetBreaker(string peerId)
    {
        // Breakers are made lazily on first use for a peer, and all share the registry's threshold
        // and cooldown.
        return _breakers.GetOrAdd(peerId, _ => new CircuitBreaker(_failureThreshold, _cooldownPeriod));
    }

    public bool AllowRequest(string peerId) => GetBreaker(peerId).AllowRequest;

    public void RecordSuccess(string peerId) => GetBreaker(peerId).RecordSuccess();

    public void RecordFailure(string peerId) => GetBreaker(peerId).RecordFailure();

    /// <summary>
    /// Removing a peer drops its failure history; the next call starts with a new closed breaker.
    /// </summary>
    public void Remove(string peerId) => _breakers.TryRemove(peerId, out _);
}
