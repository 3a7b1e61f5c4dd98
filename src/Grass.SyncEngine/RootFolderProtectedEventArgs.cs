namespace Grass.SyncEngine
{
    /// <summary>
    /// Event data when the sync root folder is renamed or deleted and protection is active.
    /// </summary>
    public class RootFolderProtectedEventArgs : EventArgs
    {
        /// <summary>Name of the sync root folder.</summary>
        public required string FolderName { get; init; }

        /// <summary>Operation that was blocked: "renamed" or "deleted".</summary>
        public required string Operation { get; init; }
    }
}
