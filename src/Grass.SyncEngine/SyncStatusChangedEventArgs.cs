namespace Grass.SyncEngine
{
    /// <summary>
    /// Event args for sync status change events.
    /// </summary>
    public class SyncStatusChangedEventArgs : EventArgs
    {
        /// <summary>The new sync status.</summary>
        public required SyncStatus Status { get; init; }

        /// <summary>Optional detail message about the status change.</summary>
        public string? Message { get; init; }
    }
}
