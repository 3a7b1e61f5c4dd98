using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Grass.SyncEngine
{
    /// <summary>
    /// Watches a sync root directory for file system changes and raises debounced events.
    /// </summary>
    public sealed class ChangeDetector : IDisposable
    {
        /// <summary>
        /// Keys are relative paths compared case-insensitively, so events for "A.txt" and "a.txt"
        /// merge into one entry. Each key holds at most one pending entry, which later events
        /// update in place.
        /// </summary>
        private readonly ConcurrentDictionary<string, DebounceEntry> _pending = new(StringComparer.OrdinalIgnoreCase);
        private FileSystemWatcher? _watcher;
        private FileSystemWatcher? _parentWatcher;
        private readonly string _syncRoot;
        private readonly string _parentDir;
        private readonly string _syncRootDirName;
        private volatile bool _suppressParentEvents;
        private System.Threading.Timer? _debounceTimer;
        private readonly TimeSpan _debounceWindow;
        private bool _disposed;
        private bool _running;

        /// <summary>
        /// Raised after debounce to apply outside FileSystemWatcher's event thread.
        /// </summary>
        public event EventHandler<FileChangeEventArgs>? FileChanged;

        /// <summary>
        /// Raised when the sync root folder itself is renamed or deleted, and we blocked it.
        /// </summary>
        public event EventHandler<RootFolderProtectedEventArgs>? SyncRootProtected;

        /// <summary>
        /// Optional filter: returns true if the given relative path should be excluded from events.
        /// </summary>
        public Func<string, bool>? ExcludeFilter { get; set; }

        /// <summary>
        /// Optional logger callback for diagnostic messages.
        /// </summary>
        public Action<string>? Log { get; set; }

        public ChangeDetector(string syncRoot, TimeSpan? debounceWindow = null)
        {
            _syncRoot = syncRoot;
            // The null-forgiving operator assumes the root has a parent. For a drive root such as
            // "C:\", GetDirectoryName returns null.
            _parentDir = Path.GetDirectoryName(syncRoot)!;
            _syncRootDirName = Path.GetFileName(syncRoot);
            // With the default window of 1500 ms and the 500 ms timer tick, an entry fires between
            // 1.5 s and about 2 s after its last event.
            _debounceWindow = debounceWindow ?? TimeSpan.FromMilliseconds(1500);
        }

        /// <summary>
        /// Start watching the sync root directory recursively, plus a shallow watcher
        /// on the parent directory to detect sync root rename/delete operations.
        /// </summary>
        public void Start()
        {
            // Guards against a second Start, which would leak the existing watchers and timer.
            if (_running)
                return;

            // Watch the sync root recursively
            _watcher = new FileSystemWatcher(_syncRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName
                             | NotifyFilters.DirectoryName
                             | NotifyFilters.Size
                             | NotifyFilters.LastWrite,
                InternalBufferSize = 65536
            };

            _watcher.Created += OnCreated;
            _watcher.Changed += OnChanged;
            _watcher.Deleted += OnDeleted;
            _watcher.Renamed += OnRenamed;
            _watcher.Error += OnError;

            // Events are enabled only after every handler is attached, so no early event reaches a
            // half-wired watcher.
            _watcher.EnableRaisingEvents = true;

            // Watch the parent directory (non-recursive) for sync root rename/delete
            if (Directory.Exists(_parentDir))
            {
                // A missing parent directory leaves _parentWatcher null. In that case rename and
                // delete protection is silently inactive.
                _parentWatcher = new FileSystemWatcher(_parentDir)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.DirectoryName,
                    InternalBufferSize = 8192
                };
                _parentWatcher.Renamed += OnParentRenamed;
                _parentWatcher.Deleted += OnParentDeleted;
                _parentWatcher.Error += OnParentError;
                _parentWatcher.EnableRaisingEvents = true;
            }

            // Start debounce timer (every 500ms, process entries older than debounce window with no new changes)
            _debounceTimer = new System.Threading.Timer(ProcessPending, null,
                TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));

            // _running is set last. If construction throws, Start can be retried, and Stop does
            // nothing.
            _running = true;
        }

        /// <summary>
        /// Stop watching and release resources.
        /// </summary>
        public void Stop()
        {
            if (!_running)
                return;

            // Stopping the timer before disposing it keeps new ProcessPending callbacks from
            // starting. A callback already running can still finish.
            _debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _debounceTimer?.Dispose();
            _debounceTimer = null;

            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
            }

            if (_parentWatcher != null)
            {
                _parentWatcher.EnableRaisingEvents = false;
                _parentWatcher.Dispose();
                _parentWatcher = null;
            }

            // Changes not yet debounced are dropped. Events that occurred before Stop are never
            // raised.
            _pending.Clear();
            _running = false;
        }

        public void Dispose()
        {
            if (_disposed) return;
            Stop();
            _disposed = true;
        }

        // --- Event Handlers ---

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            // If it exists as dir, it's a dir
            bool isDir = IsDirectoryPath(e.FullPath);

            // Directories skip ShouldIgnore, because it always returns true for the Directory
            // attribute. Only name patterns filter them out.
            if (isDir)
            {
                if (ShouldIgnoreByName(e.FullPath))
                    return;
            }
            else if (ShouldIgnore(e.FullPath))
            {
                return;
            }

            var relativePath = Path.GetRelativePath(_syncRoot, e.FullPath);
            if (ExcludeFilter?.Invoke(relativePath) == true)
                return;
            // The first event for a path creates the entry. Later events only update its type and
            // reset the debounce clock.
            _pending.AddOrUpdate(relativePath, _ => new DebounceEntry
            {
                RelativePath = relativePath,
                ChangeType = FileChangeType.Created,
                LastEventUtc = DateTime.UtcNow,
                IsDirectory = isDir
            }, (_, existing) =>
            {
                // If was deleted then created -> treat as modified
                if (existing.ChangeType == FileChangeType.Deleted)
                    existing.ChangeType = FileChangeType.Modified;
                existing.LastEventUtc = DateTime.UtcNow;
                return existing;
            });
        }

        /// <summary>
        /// Changed events for directories are dropped, because ShouldIgnore rejects the Directory
        /// attribute.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (ShouldIgnore(e.FullPath))
                return;

            var relativePath = Path.GetRelativePath(_syncRoot, e.FullPath);
            if (ExcludeFilter?.Invoke(relativePath) == true)
                return;
            _pending.AddOrUpdate(relativePath, _ => new DebounceEntry
            {
                RelativePath = relativePath,
                ChangeType = FileChangeType.Modified,
                LastEventUtc = DateTime.UtcNow
            }, (_, existing) =>
            {
                // Keep created type if it was just created, otherwise modified
                if (existing.ChangeType != FileChangeType.Created)
                    existing.ChangeType = FileChangeType.Modified;
                // Each event resets the clock, so a file written continuously is held until writes
                // pause for the full window.
                existing.LastEventUtc = DateTime.UtcNow;
                return existing;
            });
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            // Only name rules apply, because the path is gone and its attributes can no longer be
            // read.
            if (ShouldIgnoreByName(e.FullPath))
                return;

            var relativePath = Path.GetRelativePath(_syncRoot, e.FullPath);
            if (ExcludeFilter?.Invoke(relativePath) == true)
                return;
            // For deletions, we can't check IsDirectory since it's already gone.
            // Determine from path extension heuristic: directories typically have no extension.
            bool looksLikeDir = !System.IO.Path.HasExtension(e.FullPath);
            _pending.AddOrUpdate(relativePath, _ => new DebounceEntry
            {
                RelativePath = relativePath,
                ChangeType = FileChangeType.Deleted,
                LastEventUtc = DateTime.UtcNow,
                IsDirectory = looksLikeDir
            }, (_, existing) =>
            {
                // Delete overrides any earlier pending type, so a file created and deleted within
                // one window is still reported as Deleted.
                existing.ChangeType = FileChangeType.Deleted;
                existing.LastEventUtc = DateTime.UtcNow;
                return existing;
            });
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            bool isDir = IsDirectoryPath(e.FullPath);

            if (isDir)
            {
                if (ShouldIgnoreByName(e.FullPath))
                    return;
            }
            else if (ShouldIgnore(e.FullPath))
            {
                return;
            }

            var relativePath = Path.GetRelativePath(_syncRoot, e.FullPath);
            if (ExcludeFilter?.Invoke(relativePath) == true)
                return;
            // The pending entry is keyed by the new path only. An earlier pending entry under the
            // old path goes with the rename, and a rename it held carries on from its first path.
            var oldRelativePath = Path.GetRelativePath(_syncRoot, e.OldFullPath);
            if (_pending.TryRemove(oldRelativePath, out var moved) && moved.ChangeType == FileChangeType.Renamed)
                oldRelativePath = moved.OldRelativePath!;

            _pending.AddOrUpdate(relativePath, _ => new DebounceEntry
            {
                RelativePath = relativePath,
                ChangeType = FileChangeType.Renamed,
                OldRelativePath = oldRelativePath,
                LastEventUtc = DateTime.UtcNow,
                IsDirectory = isDir
            }, (_, existing) =>
            {
                // A rename replaces any earlier pending type for the destination path, including
                // Created or Modified.
                existing.ChangeType = FileChangeType.Renamed;
                existing.OldRelativePath = oldRelativePath;
                existing.LastEventUtc = DateTime.UtcNow;
                return existing;
            });
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            Log?.Invoke($"[FSWatcher] Error: {e.GetException().Message}");

            // Attempt to restart the watcher
            if (_running && !_disposed)
            {
                Log?.Invoke("[FSWatcher] Restarting watcher after error...");
                // Stop clears _pending. Every file is queued again, since the error may have lost
                // events that no entry holds, and the changes queued before it are put back.
                var held = _pending.ToArray();
                Stop();
                Start();
                foreach (var file in Directory.EnumerateFiles(_syncRoot, "*", SearchOption.AllDirectories))
                    OnChanged(this, new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(file)!, Path.GetFileName(file)));
                foreach (var (path, entry) in held) _pending[path] = entry;
                Log?.Invoke("[FSWatcher] Watcher restarted.");
            }
        }

        /// <summary>
        /// Detects renames of the sync root folder via the parent watcher.
        /// </summary>
        private void OnParentRenamed(object sender, RenamedEventArgs e)
        {
            // While suppressed, the parent-folder events caused by this handler's own Move or
            // Create are ignored for 3 seconds.
            if (_suppressParentEvents) return;

            // Only react if it's our sync root directory
            if (!string.Equals(e.OldName, _syncRootDirName, StringComparison.OrdinalIgnoreCase))
                return;

            // Matching is on the old name only. A rename of the root to any new name triggers the
            // revert.
            Log?.Invoke($"[FSWatcher] Sync root renamed: {e.OldFullPath} -> {e.FullPath}");

            // Revert the rename by moving it back
            _suppressParentEvents = true;
            try
            {
                // The OS already renamed it, so the new name exists at e.FullPath
                // We need to move it back to its original location
                if (Directory.Exists(e.FullPath))
                    Directory.Move(e.FullPath, e.OldFullPath);
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[FSWatcher] Failed to revert sync root rename: {ex.Message}");
            }

            // The event is raised even if the revert failed. Subscribers cannot tell from it
            // whether the folder was restored.
            SyncRootProtected?.Invoke(this, new RootFolderProtectedEventArgs
            {
                FolderName = _syncRootDirName,
                Operation = "renamed"
            });

            // Re-enable parent events after a delay to avoid loops
            _ = Task.Run(async () =>
            {
                // Suppression ends on a timer, not when the move completes. Any rename of the root
                // within these 3 s is not reverted.
                await Task.Delay(3000);
                _suppressParentEvents = false;
            });
        }

        /// <summary>
        /// Detects deletion of the sync root folder via the parent watcher.
        /// </summary>
        private void OnParentDeleted(object sender, FileSystemEventArgs e)
        {
            if (_suppressParentEvents) return;

            if (!string.Equals(e.Name, _syncRootDirName, StringComparison.OrdinalIgnoreCase))
                return;

            Log?.Invoke($"[FSWatcher] Sync root deleted: {e.FullPath}");

            // Recreate the sync root folder
            _suppressParentEvents = true;
            try
            {
                // Only an empty folder is recreated. Its deleted contents are not restored here.
                Directory.CreateDirectory(Path.Combine(_parentDir, _syncRootDirName));
                // The root watcher went with the old folder, and the deletes it holds are the
                // folder's own: both go, and the new folder is watched.
                Stop();
                Start();
            }
            catch (Exception ex)
            {
                Log?.Invoke($"[FSWatcher] Failed to recreate sync root: {ex.Message}");
            }

            SyncRootProtected?.Invoke(this, new RootFolderProtectedEventArgs
            {
                FolderName = _syncRootDirName,
                Operation = "deleted"
            });

            // This reuses the same 3 s suppression window as the rename handler.
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000);
                _suppressParentEvents = false;
            });
        }

        private void OnParentError(object sender, ErrorEventArgs e)
        {
            Log?.Invoke($"[FSWatcher] Parent watcher error: {e.GetException().Message}");
        }

        // --- Debounce Processing ---

        private void ProcessPending(object? state)
        {
            var now = DateTime.UtcNow;
            var readyEntries = new List<DebounceEntry>();

            // Collect entries that have passed the debounce window
            foreach (var kvp in _pending)
            {
                var entry = kvp.Value;
                var age = now - entry.LastEventUtc;

                // An entry is ready only after it has been quiet for the whole window. The age is
                // measured from its last event, not its first.
                if (age >= _debounceWindow)
                {
                    // TryRemove guards against a concurrent tick or event handler. If an event
                    // updates the entry between the age check and the removal, that later update
                    // goes out with this batch.
                    if (_pending.TryRemove(kvp.Key, out var removed))
                        readyEntries.Add(removed);
                }
            }

            // Process each ready entry on a thread pool thread
            foreach (var entry in readyEntries)
            {
                // Each entry is handled as a separate task, so FileChanged can fire concurrently
                // and out of order for different paths.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        string? hash = null;
                        if (entry.ChangeType != FileChangeType.Deleted)
                        {
                            if (entry.IsDirectory)
                            {
                                // Directories get this fixed marker instead of a content hash.
                                hash = "DIRECTORY";
                            }
                            else
                            {
                                var fullPath = Path.Combine(_syncRoot, entry.RelativePath);
                                // A file that vanished before hashing is still raised with a null
                                // hash, even though its type is not Deleted.
                                if (File.Exists(fullPath))
                                    hash = await ComputeSha256WithRetryAsync(fullPath);
                            }
                        }

                        FileChanged?.Invoke(this, new FileChangeEventArgs
                        {
                            RelativePath = entry.RelativePath,
                            ChangeType = entry.ChangeType,
                            Sha256Hash = hash,
                            OldRelativePath = entry.OldRelativePath,
                            IsDirectory = entry.IsDirectory
                        });
                    }
                    catch (IOException)
                    {
                        // The file is still held open: the entry waits for another quiet window,
                        // unlogged, since a file may stay open for hours.
                        entry.LastEventUtc = DateTime.UtcNow;
                        _pending.TryAdd(entry.RelativePath, entry);
                    }
                    catch (Exception ex)
                    {
                        Log?.Invoke($"[FSWatcher] ProcessPending failed for {entry.RelativePath}: {ex.Message}");
                    }
                });
            }
        }

        // --- Helpers ---

        /// <summary>
        /// Compute SHA-256 hash of a file using streaming (no full load into memory).
        /// </summary>
        internal static async Task<string> ComputeSha256Async(string filePath)
        {
            // FileShare.Read makes opening fail while another process holds the file open for
            // writing. The retry wrapper handles that case.
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, bufferSize: 65536, FileOptions.SequentialScan);
            var hash = await SHA256.HashDataAsync(fs);
            // The result is lowercase hex: 64 characters for the 32-byte digest.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        /// Compute SHA-256 with retry logic for files still being written.
        /// Waits 200ms between retries.
        /// </summary>
        private static async Task<string> ComputeSha256WithRetryAsync(string filePath, int maxRetries = 3)
        {
            // With maxRetries 3, IOExceptions on the first two attempts are caught and each waits
            // 200 ms. An IOException on the third attempt is thrown.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    return await ComputeSha256Async(filePath);
                }
                catch (IOException) when (i < maxRetries - 1)
                {
                    await Task.Delay(200);
                }
            }

            // Final attempt — let it throw if it fails
            return await ComputeSha256Async(filePath);
        }

        /// <summary>
        /// Check whether a path points to an existing directory.
        /// Returns false if the check fails.
        /// </summary>
        private static bool IsDirectoryPath(string fullPath)
        {
            try
            {
                return Directory.Exists(fullPath);
            }
            catch
            {
                // An inaccessible path is treated as a file and then goes through ShouldIgnore.
                return false;
            }
        }

        /// <summary>
        /// Returns true if the file should be ignored (hidden, system, temp, or directory).
        /// Accepts a file path (may not exist for deletions — handled separately).
        /// </summary>
        internal static bool ShouldIgnore(string fullPath)
        {
            if (ShouldIgnoreByName(fullPath))
                return true;

            try
            {
                // GetAttributes throws when the path is missing or inaccessible. The catch below
                // treats that as ignorable.
                var attrs = File.GetAttributes(fullPath);
                if (attrs.HasFlag(FileAttributes.Hidden) || attrs.HasFlag(FileAttributes.System))
                    return true;
                if (attrs.HasFlag(FileAttributes.Directory))
                    return true;
            }
            catch
            {
                // File doesn't exist (common for Deleted events) — can't get attributes
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if the path should be ignored based on name patterns.
        /// </summary>
        internal static bool ShouldIgnoreByName(string fullPath)
        {
            var fileName = Path.GetFileName(fullPath);
            // A path ending in a separator has an empty file name and is ignored.
            if (string.IsNullOrEmpty(fileName))
                return true;

            // Hidden files/dirs (start with .)
            if (fileName.StartsWith('.'))
                return true;

            // Office temp files
            if (fileName.StartsWith("~$"))
                return true;

            // Temp files
            if (fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                return true;
            // This matches names with ".tmp." inside them, such as "a.tmp.docx", as well as the
            // suffix case above.
            if (fileName.Contains(".tmp.", StringComparison.OrdinalIgnoreCase))
                return true;

            // Grass partial files
            if (fileName.EndsWith(".grass-partial", StringComparison.OrdinalIgnoreCase))
                return true;

            // Backup files
            if (fileName.EndsWith("~"))
                return true;

            return false;
        }
    }

    /// <summary>
    /// Internal tracking entry for debounced file system events.
    /// </summary>
    internal class DebounceEntry
    {
        /// <summary>
        /// Entries are mutated in place by the AddOrUpdate update delegates.
        /// </summary>
        public required string RelativePath { get; set; }
        public required FileChangeType ChangeType { get; set; }
        public required DateTime LastEventUtc { get; set; }
        public string? OldRelativePath { get; set; }
        /// <summary>True if the target is a directory (for syncing empty folders).</summary>
        public bool IsDirectory { get; set; }
    }
}
