namespace Grass.SyncEngine
{
    /// <summary>
    /// Resolves file conflicts in multi-peer sync scenarios.
    /// Currently implements keep-both strategy only.
    /// </summary>
    public class ConflictResolver
    {
        /// <summary>
        /// Create a conflict copy of the file using keep-both strategy.
        /// The original file is left untouched, and the conflicting version is saved
        /// alongside it with a timestamp and peer ID suffix.
        /// Format: "{name} (conflict - {peerShort} - {date}){ext}"
        /// Returns the relative path of the created conflict copy.
        /// </summary>
        public async Task<string> CreateConflictCopyAsync(string syncRoot, string filePath, Stream remoteContent, string remotePeerId)
        {
            // The name is chosen before the file is opened. FileMode.Create overwrites a file that
            // appears at that path in between.
            var conflictRelativePath = GenerateConflictPath(syncRoot, filePath, remotePeerId);

            var fullConflictPath = Path.Combine(syncRoot, conflictRelativePath);
            var dir = Path.GetDirectoryName(fullConflictPath);
            if (dir != null)
                Directory.CreateDirectory(dir);

            await using var fs = new FileStream(fullConflictPath, FileMode.Create,
                FileAccess.Write, FileShare.None, bufferSize: 65536);
            // Copying starts from the stream's current position. The caller owns remoteContent and
            // its position.
            await remoteContent.CopyToAsync(fs);

            return conflictRelativePath;
        }

        /// <summary>
        /// Generate the conflict file path. Format: "{name} (conflict - {peerShort} - {date}){ext}"
        /// Uses the remote peer's short ID and current date.
        /// </summary>
        internal static string GenerateConflictPath(string syncRoot, string filePath, string remotePeerId)
        {
            var dir = Path.GetDirectoryName(filePath) ?? "";
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var ext = Path.GetExtension(filePath);
            // Only the first 6 characters of the peer ID go into the name. Peers sharing a prefix
            // produce the same name on the same UTC day.
            var peerShort = remotePeerId.Length > 6 ? remotePeerId[..6] : remotePeerId;
            // This is the UTC date, so near midnight it can differ from the user's local date.
            var dateStr = DateTime.UtcNow.ToString("yyyy-MM-dd");

            var conflictName = $"{fileName} (conflict - {peerShort} - {dateStr}){ext}";
            // If filePath has no directory part, dir is empty and the result is just the conflict
            // name.
            var conflictRelativePath = Path.Combine(dir, conflictName);

            if (!File.Exists(Path.Combine(syncRoot, conflictRelativePath)))
                return conflictRelativePath;

            // If conflict path already exists, add incrementing number
            for (int i = 2; i < 1000; i++)
            {
                conflictName = $"{fileName} (conflict - {peerShort} - {dateStr}) ({i}){ext}";
                conflictRelativePath = Path.Combine(dir, conflictName);
                if (!File.Exists(Path.Combine(syncRoot, conflictRelativePath)))
                    return conflictRelativePath;
            }

            // Thrown after 999 copies of the same file exist for the same peer prefix and date.
            throw new InvalidOperationException($"Too many conflict copies for {filePath}");
        }
    }
}
