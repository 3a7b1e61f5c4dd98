namespace Grass.Client.Services;

/// <summary>
/// Counts work in progress (syncing, backups), so that an update waits for it before restarting
/// the app.
/// </summary>
public static class ActivityGate
{
    private static int _active;

    public static bool IsIdle => Volatile.Read(ref _active) == 0;

    public static void Enter() => Interlocked.Increment(ref _active);

    public static void Exit() => Interlocked.Decrement(ref _active);

    /// <summary>False when work is still going on after the timeout.</summary>
    public static async Task<bool> WaitForIdleAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (!IsIdle)
        {
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(100);
        }
        return true;
    }
}
