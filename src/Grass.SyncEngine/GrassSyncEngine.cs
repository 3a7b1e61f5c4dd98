using System.Collections.Concurrent;
using Grass.Core.Interfaces;
using Grass.Core.Models;
using Grass.Core.Sync;
using Grass.Data;
using Grass.Data.Managers;

namespace Grass.SyncEngine;

/// <summary>
/// Keeps the sync root the same on this user's devices. Local changes go to every connected peer
/// that this engine has reconciled with, which App does only for this user's devices (contents by
/// push, deletes and renames by change notice); remote changes are applied by version vector, so
/// the newer edit wins and concurrent edits keep both copies. A peer that cannot be reached gets
/// its changes from the sync queue at the next reconcile.
/// </summary>
public sealed class GrassSyncEngine : IDisposable
{
    /// <summary>Manifest hash of a deleted file, whose row stays as a tombstone with its version.</summary>
    private const string DeletedHash = "";
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(2);

    private readonly IPeerTransport _transport;
    private readonly string _syncRoot;
    private readonly string _localPeerId;
    private readonly SyncQueueManager _queue;
    private readonly SyncFilterManager _filters;
    private readonly ConflictResolver _conflictResolver = new();
    private readonly LockedFileRetryQueue _lockedFiles = new();
    private readonly SemaphoreSlim _manifestLock = new(1, 1);
    private readonly CancellationTokenSource _stopping = new();
    private IReadOnlyList<SyncFilter> _enabledFilters = [];
    private ChangeDetector? _detector;
    private Timer? _retryTimer;
    private int _activeOperations;
    private Func<byte[], string, long, CancellationToken, Task>? _backupFileAsync;

    /// <summary>Files that indexing found new or changed, until they are backed up.</summary>
    private readonly ConcurrentQueue<ManifestEntry> _indexedChanges = new();

    /// <summary>
    /// The peers reconciled with. The connected peers include backup hosts of other users, which
    /// must never get this user's files.
    /// </summary>
    private readonly HashSet<string> _syncPeers = new(StringComparer.Ordinal);

    public event EventHandler<SyncStatusChangedEventArgs>? StatusChanged;
    public event EventHandler<TransferProgress>? TransferProgressChanged;
    public event EventHandler<RootFolderProtectedEventArgs>? RootFolderProtected;
    public Action<string>? Log { get; set; }

    /// <summary>Peers that local changes go to, with the "host:port" to reach each.</summary>
    public Func<List<(string PeerId, string Endpoint)>>? GetConnectedPeers { get; set; }

    /// <summary>Asks, through the hub, a peer we could not reach to sync with us.</summary>
    public Func<string, Task>? RequestSyncViaPeer { get; set; }

    /// <summary>
    /// Backs up a created or changed file: its bytes, relative path and version. App sets it after
    /// the engine has started, so files indexed as new or changed are backed up once it is set.
    /// </summary>
    public Func<byte[], string, long, CancellationToken, Task>? BackupFileAsync
    {
        get => _backupFileAsync;
        set
        {
            _backupFileAsync = value;
            if (value != null) _ = RunAsync("Back up indexed files", BackupIndexedChangesAsync);
        }
    }

    public ManifestManager ManifestManager { get; }
    public ConflictManager ConflictManager { get; }
    public TrashManager TrashManager { get; }
    public VersionHistoryManager VersionHistory { get; }

    public GrassSyncEngine(GrassDatabase db, IPeerTransport transport, string syncRoot, string historyDir,
        string trashDir, string localPeerId)
    {
        _transport = transport;
        _syncRoot = syncRoot;
        _localPeerId = localPeerId;
        _queue = new SyncQueueManager(db);
        _filters = new SyncFilterManager(db);
        ManifestManager = new ManifestManager(db);
        ConflictManager = new ConflictManager(db);
        TrashManager = new TrashManager(db, trashDir, syncRoot);
        VersionHistory = new VersionHistoryManager(db, historyDir, syncRoot);
    }

    /// <summary>Indexes the sync root, then watches it.</summary>
    public async Task StartAsync()
    {
        _enabledFilters = await _filters.GetEnabledFiltersAsync();
        await RunAsync("Indexing", IndexAsync);

        _detector = new ChangeDetector(_syncRoot) { ExcludeFilter = IsExcluded, Log = Log };
        _detector.FileChanged += (_, e) => _ = OnLocalChangeAsync(e);
        _detector.SyncRootProtected += (_, e) =>
        {
            RootFolderProtected?.Invoke(this, e);
            if (e.Operation == "deleted") _ = RunAsync("Recover the sync folder", RecoverSyncRootAsync);
        };
        _detector.Start();
        _retryTimer = new Timer(_ => _ = RetryLockedFilesAsync(), null, RetryInterval, RetryInterval);
        Log?.Invoke($"[Sync] Watching {_syncRoot}");
    }

    public Task StopAsync()
    {
        _detector?.Stop();
        _retryTimer?.Dispose();
        _retryTimer = null;
        _stopping.Cancel();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        StopAsync();
        _detector?.Dispose();
        _stopping.Dispose();
    }

    /// <summary>Exchanges what either side lacks or has older, then sends that peer's queued changes.</summary>
    public Task ReconcileWithPeerAsync(string peerId, string endpoint) =>
        RunAsync($"Reconcile with {Short(peerId)}", async () =>
    {
        // App reconciles only with the peers the hub relates to this user, so from now on this
        // peer gets our local changes.
        lock (_syncPeers) _syncPeers.Add(peerId);
        var target = $"{peerId}@{endpoint}";
        var remotePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var remote in await _transport.GetManifestAsync(target, _stopping.Token))
        {
            var path = Normalize(remote.FilePath);
            remotePaths.Add(path);
            if (IsExcluded(path) || IsOutsideRoot(path)) continue;
            var local = await ManifestManager.GetByPathAsync(path);
            if (local?.Sha256Hash == remote.Sha256Hash) continue;

            // Ours is newer: the peer takes it. Theirs is newer or concurrent: fetch it, and
            // AcceptVersionAsync decides.
            var order = local == null
                ? VersionVector.Order.Older
                : VersionVector.Compare(local.VersionVector, remote.VersionVector);
            if (order == VersionVector.Order.Newer)
                await SendCurrentStateAsync(target, path);
            else if (remote.Sha256Hash == DeletedHash)
                await ApplyRemoteDeleteAsync(path, peerId, remote.VersionVector);
            else
                await FetchAsync(target, path, remote.Sha256Hash, peerId, remote.VersionVector,
                    new FileMetadataInfo { LastWriteTimeUtc = remote.LastModifiedUtc });
        }

        foreach (var local in await ManifestManager.GetAllAsync())
            if (!remotePaths.Contains(local.FilePath) && !IsExcluded(local.FilePath))
                await SendCurrentStateAsync(target, local.FilePath);

        foreach (var item in (await _queue.GetPendingAsync()).Where(q => q.PeerId == peerId))
        {
            await _queue.MarkProcessingAsync(item.Id);
            bool sent;
            try { sent = await SendCurrentStateAsync(target, item.FilePath, announce: item.Operation == "rename"); }
            catch (Exception ex)
            {
                Log?.Invoke($"[Sync] Queued {item.Operation} of {item.FilePath} to {Short(peerId)} failed: "
                    + ex.Message);
                sent = false;
            }
            if (sent) await _queue.MarkCompleteAsync(item.Id);
            else await _queue.MarkFailedAsync(item.Id);
        }
    });

    /// <summary>A peer's change notice: deletes are applied, anything else is fetched from it.</summary>
    public Task HandleRemoteChangeAsync(string filePath, string sha256, string peerId, string versionVector,
        bool deleted) =>
        RunAsync($"Remote change of {filePath}", async () =>
        {
            var path = Normalize(filePath);
            if (IsExcluded(path) || IsOutsideRoot(path)) return;
            if (deleted)
            {
                await ApplyRemoteDeleteAsync(path, peerId, versionVector);
                return;
            }
            var peer = (GetConnectedPeers?.Invoke() ?? []).FirstOrDefault(p => p.PeerId == peerId);
            if (peer.Endpoint == null)
            {
                Log?.Invoke($"[Sync] Change of {path} from unknown peer {Short(peerId)} ignored");
                return;
            }
            await FetchAsync($"{peerId}@{peer.Endpoint}", path, sha256, peerId, versionVector);
        });

    /// <summary>A file a peer pushed, waiting beside its place as &lt;path&gt;.grass-partial.</summary>
    public Task HandlePushedFileAsync(string filePath, string sha256, string peerId, string versionVector,
        FileMetadataInfo? metadata) => RunAsync($"Receive {filePath}", async () =>
    {
        var path = Normalize(filePath);
        // An excluded path stays off this device, as on the other two receive paths.
        if (IsExcluded(path))
        {
            File.Delete(FullPath(path) + ".grass-partial");
            return;
        }
        await AcceptRemoteVersionAsync(path, sha256, peerId, versionVector, metadata);
    });

    private async Task IndexAsync()
    {
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var fullPath in Directory.EnumerateFiles(_syncRoot, "*", SearchOption.AllDirectories))
        {
            var path = Normalize(Path.GetRelativePath(_syncRoot, fullPath));
            if (ChangeDetector.ShouldIgnore(fullPath) || IsExcluded(path)) continue;
            present.Add(path);
            // New or changed while the engine was not running: backed up like a live change.
            var entry = await RecordLocalContentAsync(path);
            if (entry != null) _indexedChanges.Enqueue(entry);
        }
        // A file deleted while the engine was not running gets a tombstone with a bumped version,
        // as a live delete does, so the next reconcile deletes it on the peers too.
        foreach (var entry in await ManifestManager.GetAllAsync())
            if (entry.Sha256Hash != DeletedHash && !present.Contains(entry.FilePath))
                await WriteTombstoneAsync(entry.FilePath, VersionVector.Bump(entry.VersionVector, _localPeerId));
        if (BackupFileAsync != null) await BackupIndexedChangesAsync();
    }

    private async Task BackupIndexedChangesAsync()
    {
        while (_indexedChanges.TryDequeue(out var entry))
            await BackupAsync(entry);
    }

    private async Task BackupAsync(ManifestEntry entry)
    {
        var data = await File.ReadAllBytesAsync(FullPath(entry.FilePath));
        await BackupFileAsync!(data, entry.FilePath, VersionVector.Total(entry.VersionVector), _stopping.Token);
    }

    /// <summary>
    /// The sync folder was deleted as a whole, and ChangeDetector has recreated it. Its files were
    /// not deleted by the user, so their rows go without tombstones, and the sync peers give them
    /// back.
    /// </summary>
    private async Task RecoverSyncRootAsync()
    {
        await _manifestLock.WaitAsync();
        try
        {
            foreach (var entry in await ManifestManager.GetAllAsync())
                if (entry.Sha256Hash != DeletedHash && !File.Exists(FullPath(entry.FilePath)))
                    await ManifestManager.DeleteAsync(entry.FilePath);
        }
        finally { _manifestLock.Release(); }
        foreach (var (peerId, endpoint) in ConnectedSyncPeers())
            await ReconcileWithPeerAsync(peerId, endpoint);
    }

    private Task OnLocalChangeAsync(FileChangeEventArgs e) =>
        RunAsync($"Local {e.ChangeType} of {e.RelativePath}", async () =>
    {
        var path = Normalize(e.RelativePath);
        // A delete seen while the sync folder itself is gone is part of deleting the folder,
        // which RecoverSyncRootAsync undoes: it is not sent.
        if (e.ChangeType == FileChangeType.Deleted && !Directory.Exists(_syncRoot)) return;
        if (e.ChangeType is FileChangeType.Deleted or FileChangeType.Renamed)
        {
            // A rename is a delete of the old path and a new file at the new one.
            var deletedPath = e.ChangeType == FileChangeType.Renamed ? Normalize(e.OldRelativePath!) : path;
            foreach (var tombstone in await RecordLocalDeleteAsync(deletedPath))
                await SendToPeersAsync(tombstone, "delete");
        }
        if (e.ChangeType == FileChangeType.Deleted) return;

        // A created or renamed folder brings every file inside it.
        var fullPath = FullPath(path);
        var files = Directory.Exists(fullPath)
            ? Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories)
                .Where(f => !ChangeDetector.ShouldIgnore(f))
                .Select(f => Normalize(Path.GetRelativePath(_syncRoot, f)))
                .ToList()
            : [path];
        foreach (var file in files)
        {
            var entry = await RecordLocalContentAsync(file);
            if (entry == null) continue;
            if (e.ChangeType == FileChangeType.Renamed)
            {
                await SendToPeersAsync(file, "rename");
                continue;
            }
            await SendToPeersAsync(file, "push");
            if (BackupFileAsync != null) await BackupAsync(entry);
        }
    });

    /// <summary>The new manifest entry when the file's content changed, else null.</summary>
    private async Task<ManifestEntry?> RecordLocalContentAsync(string path)
    {
        var fullPath = FullPath(path);
        await _manifestLock.WaitAsync();
        try
        {
            // Read under the lock, as a peer's version is applied under it: the file and its row
            // then agree, and a version taken meanwhile is not seen as a local edit.
            if (!File.Exists(fullPath)) return null;
            var sha256 = await ChangeDetector.ComputeSha256Async(fullPath);
            var existing = await ManifestManager.GetByPathAsync(path);
            if (existing?.Sha256Hash == sha256) return null;
            var entry = new ManifestEntry
            {
                FilePath = path,
                Sha256Hash = sha256,
                VersionVector = VersionVector.Bump(existing?.VersionVector, _localPeerId),
                LastModifiedUtc = File.GetLastWriteTimeUtc(fullPath),
                FileSize = new FileInfo(fullPath).Length,
            };
            await ManifestManager.UpsertAsync(entry);
            return entry;
        }
        finally { _manifestLock.Release(); }
    }

    /// <summary>Tombstones the file, or every file under the folder, that was deleted here.</summary>
    private async Task<List<string>> RecordLocalDeleteAsync(string path)
    {
        await _manifestLock.WaitAsync();
        try
        {
            // The path is a file, or a folder whose files all went with it. A tombstone stays as
            // it is: its delete was already made or applied.
            var deleted = (await ManifestManager.GetAllAsync())
                .Where(m => m.Sha256Hash != DeletedHash && IsSameOrUnder(m.FilePath, path))
                .Where(m => !File.Exists(FullPath(m.FilePath)))
                .ToList();
            // Our bump makes the delete newer than the version each peer has.
            foreach (var entry in deleted)
                await WriteTombstoneAsync(entry.FilePath, VersionVector.Bump(entry.VersionVector, _localPeerId));
            return deleted.Select(d => d.FilePath).ToList();
        }
        finally { _manifestLock.Release(); }
    }

    private async Task WriteTombstoneAsync(string path, string versionVector)
    {
        await ManifestManager.UpsertAsync(new ManifestEntry
        {
            FilePath = path,
            Sha256Hash = DeletedHash,
            VersionVector = versionVector,
            LastModifiedUtc = DateTime.UtcNow,
        });
        await ManifestManager.UpdateStatusAsync(path, "deleted");
    }

    /// <summary>
    /// Sends a local change to the connected sync peers. One that misses it gets a queue row and
    /// is asked to sync with us.
    /// </summary>
    private async Task SendToPeersAsync(string path, string operation)
    {
        foreach (var (peerId, endpoint) in ConnectedSyncPeers())
        {
            var sent = false;
            try { sent = await SendCurrentStateAsync($"{peerId}@{endpoint}", path, announce: operation == "rename"); }
            catch (Exception ex)
            {
                Log?.Invoke($"[Sync] {operation} of {path} to {Short(peerId)} failed: {ex.Message}");
            }
            if (sent) continue;

            await _queue.EnqueueAsync(path, operation, peerId);
            try
            {
                if (RequestSyncViaPeer != null) await RequestSyncViaPeer(peerId);
            }
            catch (Exception ex) { Log?.Invoke($"[Sync] Sync request to {Short(peerId)} failed: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Sends the file as the manifest has it now: a delete notice for a tombstone, else its
    /// contents, or only a change notice when announce is set, so that the peer fetches it.
    /// </summary>
    private async Task<bool> SendCurrentStateAsync(string target, string path, bool announce = false)
    {
        var entry = await ManifestManager.GetByPathAsync(path);
        if (entry == null) return true;
        var deleted = entry.Sha256Hash == DeletedHash;
        if (deleted || announce)
            return await _transport.NotifyChangeAsync(target, path, entry.Sha256Hash, entry.VersionVector,
                deleted, _stopping.Token);

        var fullPath = FullPath(path);
        var data = await File.ReadAllBytesAsync(fullPath);
        var sent = await _transport.PushFileAsync(target, path, entry.Sha256Hash, entry.VersionVector, data,
            MetadataPreserver.CaptureMetadata(fullPath), _stopping.Token);
        TransferProgressChanged?.Invoke(this, new TransferProgress
        {
            FilePath = path,
            BytesTransferred = data.Length,
            TotalSize = data.Length,
        });
        return sent;
    }

    /// <summary>Downloads a peer's version beside the file, unless ours is the same or newer.</summary>
    private async Task FetchAsync(string target, string path, string sha256, string peerId, string versionVector,
        FileMetadataInfo? metadata = null)
    {
        var local = await ManifestManager.GetByPathAsync(path);
        if (local?.Sha256Hash == sha256) return;
        // Theirs older or equal: nothing to take. Newer or concurrent: AcceptVersionAsync decides.
        var order = local == null
            ? VersionVector.Order.Newer
            : VersionVector.Compare(versionVector, local.VersionVector);
        if (order is VersionVector.Order.Older or VersionVector.Order.Equal) return;

        var partialPath = FullPath(path) + ".grass-partial";
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
        var progress = new Progress<TransferProgress>(p => TransferProgressChanged?.Invoke(this, p));
        if (!await _transport.DownloadFileAsync(target, path, partialPath, progress, _stopping.Token)) return;
        await AcceptRemoteVersionAsync(path, sha256, peerId, versionVector, metadata);
    }

    /// <summary>Takes a peer's version, waiting beside the file, when AcceptVersionAsync decides so.</summary>
    private Task AcceptRemoteVersionAsync(string path, string sha256, string peerId, string versionVector,
        FileMetadataInfo? metadata) => ApplyAsync(new LockedFileRetryItem
    {
        FilePath = path,
        Operation = LockedFileOperation.AcceptVersion,
        PeerId = peerId,
        Sha256 = sha256,
        VersionVector = versionVector,
    }, metadata);

    private Task ApplyRemoteDeleteAsync(string path, string peerId, string versionVector) =>
        ApplyAsync(new LockedFileRetryItem
        {
            FilePath = path,
            Operation = LockedFileOperation.Delete,
            PeerId = peerId,
            VersionVector = versionVector,
        });

    /// <summary>Runs a remote operation; one that meets a locked file waits in the retry queue.</summary>
    private async Task ApplyAsync(LockedFileRetryItem item, FileMetadataInfo? metadata = null, bool isRetry = false)
    {
        var resolvedConflict = false;
        try
        {
            await _manifestLock.WaitAsync();
            try
            {
                switch (item.Operation)
                {
                    case LockedFileOperation.AcceptVersion:
                        resolvedConflict = await AcceptVersionAsync(item, metadata);
                        break;
                    case LockedFileOperation.Delete: await DeleteAsync(item); break;
                    default: DeleteEmptyFolders(item.FilePath); break;
                }
            }
            finally { _manifestLock.Release(); }
        }
        catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
        {
            Log?.Invoke($"[Sync] {item.FilePath} is locked ({item.Operation}), retrying later");
            if (!isRetry) _lockedFiles.Enqueue(item);
            else if (!_lockedFiles.Reschedule(item))
                Log?.Invoke($"[Sync] Gave up on {item.Operation} of {item.FilePath}");
        }
        // The resolved conflict goes on to every device, the one it came from too, so that all
        // end with the same edit at the path; outside the lock, as a peer may push back meanwhile.
        if (resolvedConflict) await SendToPeersAsync(item.FilePath, "push");
        if (item.Operation == LockedFileOperation.Delete && !isRetry)
            await ApplyAsync(new LockedFileRetryItem
            {
                FilePath = item.FilePath,
                Operation = LockedFileOperation.DirectoryDelete,
                PeerId = item.PeerId,
            });
    }

    /// <summary>
    /// Takes the waiting partial file when its version is newer (saving ours in history first),
    /// and drops it when ours is newer. Concurrent edits keep both: the edit of the greater peer
    /// id stays at the path, the other becomes the conflict copy, so that every device that
    /// decides ends alike. Returns true when it resolved such a conflict.
    /// </summary>
    private async Task<bool> AcceptVersionAsync(LockedFileRetryItem item, FileMetadataInfo? metadata)
    {
        var fullPath = FullPath(item.FilePath);
        var partialPath = fullPath + ".grass-partial";
        var local = await ManifestManager.GetByPathAsync(item.FilePath);
        var localExists = local != null && local.Sha256Hash != DeletedHash && File.Exists(fullPath);
        var order = local == null
            ? VersionVector.Order.Newer
            : VersionVector.Compare(item.VersionVector, local.VersionVector);
        var merged = VersionVector.Merge(local?.VersionVector, item.VersionVector);

        // Theirs older or equal: ours stands.
        if (order is VersionVector.Order.Older or VersionVector.Order.Equal)
        {
            File.Delete(partialPath);
            return false;
        }
        // The same contents: only the versions merge, so that our next edit is newer than theirs.
        if (local != null && local.Sha256Hash == item.Sha256)
        {
            File.Delete(partialPath);
            await KeepLocalAsync(local, merged);
            return false;
        }

        var conflict = order == VersionVector.Order.Concurrent && localExists;
        var theirsStays = string.CompareOrdinal(item.PeerId, _localPeerId) > 0;
        if (conflict)
        {
            // The edit that gives way is kept beside the file, named after its peer.
            var (loserPath, loserPeer) = theirsStays ? (fullPath, _localPeerId) : (partialPath, item.PeerId);
            string copy;
            await using (var loser = File.OpenRead(loserPath))
                copy = await _conflictResolver.CreateConflictCopyAsync(_syncRoot, item.FilePath, loser, loserPeer);
            await ConflictManager.RecordConflictAsync(item.FilePath, local!.Sha256Hash, item.Sha256!, item.PeerId);
            Log?.Invoke($"[Sync] Conflict on {item.FilePath}: kept both, {Short(loserPeer)}'s as {copy}");
            if (!theirsStays)
            {
                // Ours stays, under the merged version, which supersedes both edits.
                File.Delete(partialPath);
                await KeepLocalAsync(local, merged);
                return true;
            }
        }
        else if (localExists) await VersionHistory.SaveVersionAsync(item.FilePath);

        File.Move(partialPath, fullPath, overwrite: true);
        ApplyMetadata(fullPath, metadata);
        await ManifestManager.UpsertAsync(new ManifestEntry
        {
            FilePath = item.FilePath,
            Sha256Hash = item.Sha256!,
            VersionVector = merged,
            LastModifiedUtc = File.GetLastWriteTimeUtc(fullPath),
            FileSize = new FileInfo(fullPath).Length,
        });
        Log?.Invoke($"[Sync] Took {item.FilePath} from {Short(item.PeerId)}");
        return conflict;
    }

    private Task KeepLocalAsync(ManifestEntry local, string versionVector) =>
        ManifestManager.UpsertAsync(new ManifestEntry
        {
            FilePath = local.FilePath,
            Sha256Hash = local.Sha256Hash,
            VersionVector = versionVector,
            LastModifiedUtc = local.LastModifiedUtc,
            FileSize = local.FileSize,
        });

    /// <summary>
    /// A pushed file carries its times and attributes; a fetched one only its last-write time, from
    /// the peer's manifest.
    /// </summary>
    private static void ApplyMetadata(string fullPath, FileMetadataInfo? metadata)
    {
        if (metadata == null) return;
        if (metadata.CreationTimeUtc != default) File.SetCreationTimeUtc(fullPath, metadata.CreationTimeUtc);
        File.SetLastWriteTimeUtc(fullPath, metadata.LastWriteTimeUtc);
        if (metadata.FileAttributes != 0) File.SetAttributes(fullPath, metadata.FileAttributes);
    }

    /// <summary>
    /// A newer remote delete moves our copy to the trash; against a concurrent local edit the edit
    /// stays.
    /// </summary>
    private async Task DeleteAsync(LockedFileRetryItem item)
    {
        var local = await ManifestManager.GetByPathAsync(item.FilePath);
        if (local == null || local.Sha256Hash == DeletedHash) return;
        // Only a delete newer than our version applies; a concurrent one loses to our edit.
        if (VersionVector.Compare(item.VersionVector, local.VersionVector) != VersionVector.Order.Newer) return;
        if (File.Exists(FullPath(item.FilePath)))
            await TrashManager.SoftDeleteAsync(item.FilePath, item.PeerId);
        await WriteTombstoneAsync(item.FilePath, VersionVector.Merge(local.VersionVector, item.VersionVector));
        Log?.Invoke($"[Sync] {item.FilePath} deleted by {Short(item.PeerId)}, moved to trash");
    }

    /// <summary>Folders a remote delete left empty go too, up to the sync root.</summary>
    private void DeleteEmptyFolders(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(FullPath(path)));
        while (dir != null && !IsOutsideRoot(Path.GetRelativePath(_syncRoot, dir))
            && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
        {
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir);
        }
    }

    private async Task RetryLockedFilesAsync()
    {
        foreach (var item in _lockedFiles.TakeDue())
            await RunAsync($"Retry {item.Operation} of {item.FilePath}", () => ApplyAsync(item, isRetry: true));
    }

    /// <summary>Reports Syncing while any operation runs, Idle when the last ends, Error when one fails.</summary>
    private async Task RunAsync(string what, Func<Task> work)
    {
        if (Interlocked.Increment(ref _activeOperations) == 1)
            StatusChanged?.Invoke(this, new SyncStatusChangedEventArgs { Status = SyncStatus.Syncing });
        var failed = false;
        try { await work(); }
        catch (Exception ex)
        {
            failed = true;
            Log?.Invoke($"[Sync] {what} failed: {ex.Message}");
            StatusChanged?.Invoke(this, new SyncStatusChangedEventArgs
            {
                Status = SyncStatus.Error,
                Message = $"{what}: {ex.Message}",
            });
        }
        finally
        {
            if (Interlocked.Decrement(ref _activeOperations) == 0 && !failed)
                StatusChanged?.Invoke(this, new SyncStatusChangedEventArgs { Status = SyncStatus.Idle });
        }
    }

    private bool IsExcluded(string path) => SyncFilterManager.IsExcluded(path, _enabledFilters);

    /// <summary>A peer's path that leaves the sync root, or is the root itself, is refused.</summary>
    private bool IsOutsideRoot(string path)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_syncRoot)) + Path.DirectorySeparatorChar;
        return !Path.GetFullPath(FullPath(path)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameOrUnder(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    private List<(string PeerId, string Endpoint)> ConnectedSyncPeers()
    {
        var connected = GetConnectedPeers?.Invoke() ?? [];
        lock (_syncPeers) return connected.Where(p => _syncPeers.Contains(p.PeerId)).ToList();
    }

    /// <summary>Manifest and wire paths use '/', whatever the platform.</summary>
    private static string Normalize(string path) => path.Replace('\\', '/');

    private string FullPath(string path) => Path.Combine(_syncRoot, path);

    private static string Short(string peerId) => peerId[..Math.Min(8, peerId.Length)];
}
