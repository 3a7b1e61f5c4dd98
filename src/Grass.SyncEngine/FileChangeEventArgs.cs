namespace Grass.SyncEngine
{
    /// <summary>
    /// Event data for a file system change detected by ChangeDetector.
    /// </summary>
    public class FileChangeEventArgs : EventArgs
    {
        /// <summary>File path relative to the sync root.</summary>
        public required string RelativePath { get; init; }

        /// <summary>Type of filesystem change.</summary>
        public required FileChangeType ChangeType { get; init; }

        /// <summary>SHA-256 hash of the file content. Null for deleted files.</summary>
        public string? Sha256Hash { get; init; }

        /// <summary>For renames: the old file path relative to sync root.</summary>
        public string? OldRelativePath { get; init; }

        /// <summary>True if the target is a directory (for syncing empty folders).</summary>
        public bool IsDirectory { get; init; }
    }
}
