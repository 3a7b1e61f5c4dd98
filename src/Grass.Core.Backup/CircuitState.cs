namespace Grass.Core.Backup;

/// <summary>Closed is first so that a new breaker lets requests through.</summary>
public enum CircuitState
{
    Closed,
    Open,
    HalfOpen,
}
