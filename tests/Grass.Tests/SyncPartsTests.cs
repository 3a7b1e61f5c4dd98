/*
 * Checks the sync engine's parts one at a time inside a temporary root folder: the debouncing
 * ChangeDetector, conflict copy naming, the trash, version history, and the cleanup service that
 * expires history and trash. Each test owns a TempDatabase whose folder also holds the sync root,
 * so files and rows are removed together on dispose. The timing tests use a 300 ms debounce window
 * and wait well past it before asserting.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Grass.Core.Models;
using Grass.SyncEngine;

namespace Grass.Tests;

public class SyncPartsTests : IDisposable
{
    private readonly TempDatabase _temp = new();
    private readonly string _root;

    public SyncPartsTests()
    {
        // Placing the root inside the temp folder means disposing _temp removes it too.
        _root = Path.Combine(_temp.Dir, "root");
        Directory.CreateDirectory(_root);
    }

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Creates parent folders as needed and returns the full path for later edits or moves.
    /// </summary>
    private string Write(string relativePath, string text)
    {
        var full = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    [Fact]
    public async Task ChangeDetectorRaisesOneEventPerBurstAndIgnoresTempFiles()
    {
        var events = new ConcurrentBag<FileChangeEventArgs>();
        using var detector = new ChangeDetector(_root, TimeSpan.FromMilliseconds(300));
        detector.FileChanged += (_, e) => events.Add(e);
        detector.Start();

        // Five writes 50 ms apart all fall inside one 300 ms window. Only one event is expected:
        // Created, with the hash of the final contents, "version 4".
        for (var i = 0; i < 5; i++)
        {
            Write("doc.txt", $"version {i}");
            await Task.Delay(50);
        }
        // Names ending in .grass-partial or .tmp, or starting with ~$, are written afterwards and
        // must raise no event.
        Write("doc.txt.grass-partial", "x");
        Write("scratch.tmp", "x");
        Write("~$doc.docx", "x");
        await Task.Delay(2000);

        var change = Assert.Single(events);
        Assert.Equal(("doc.txt", FileChangeType.Created), (change.RelativePath, change.ChangeType));
        // The expected hash is the lowercase hex SHA-256 of the last contents written.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("version 4"u8)).ToLowerInvariant(), change.Sha256Hash);
    }

    [Fact]
    public async Task ChangeDetectorKeepsAndRescansChangesWhenItsWatcherFails()
    {
        var events = new ConcurrentQueue<FileChangeEventArgs>();
        // missed.txt exists before Start, so no watcher event ever covers it; only a rescan can
        // find it.
        Write("missed.txt", "no event seen");
        using var detector = new ChangeDetector(_root, TimeSpan.FromMilliseconds(300));
        detector.FileChanged += (_, e) => events.Enqueue(e);
        detector.Start();

        // The watcher's buffer overflows while a change waits.
        Write("queued.txt", "q");
        await Task.Delay(200);
        // Reflection fetches the detector's private _watcher and invokes the watcher's non-public
        // OnError directly with an InternalBufferOverflowException.
        var watcher = (FileSystemWatcher)typeof(ChangeDetector).GetField("_watcher", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(detector)!;
        typeof(FileSystemWatcher).GetMethod("OnError", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(watcher, [new ErrorEventArgs(new InternalBufferOverflowException())]);
        await Task.Delay(1500);
        // The pending queued.txt still arrives as Created, and the rescan reports missed.txt as
        // Modified; both carry a hash. Order() makes the check independent of which event comes
        // first.
        Assert.Equal(["Created queued.txt True", "Modified missed.txt True"],
            events.Select(e => $"{e.ChangeType} {e.RelativePath} {e.Sha256Hash != null}").Order());
    }

    [Fact]
    public async Task ChangeDetectorRaisesALockedFileOnceFreeAndARenamedNewFileOnce()
    {
        var events = new ConcurrentQueue<FileChangeEventArgs>();
        using var detector = new ChangeDetector(_root, TimeSpan.FromMilliseconds(300));
        detector.FileChanged += (_, e) => events.Enqueue(e);
        detector.Start();

        // A new file renamed within the window, and a file held open through every hash attempt.
        Write("draft.txt", "d");
        // The move happens within the debounce window of the create.
        File.Move(Path.Combine(_root, "draft.txt"), Path.Combine(_root, "final.txt"));
        // While this FileShare.None stream stays open, no other reader can open the file, so no
        // hash can be taken until the using block closes it.
        using (var locked = new FileStream(Path.Combine(_root, "locked.txt"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            locked.Write("held"u8);
            locked.Flush();
            await Task.Delay(2000);
        }
        await Task.Delay(1500);
        // The locked file is raised once after release, with a hash and no old path, which leaves
        // the double space. The renamed file arrives once as Renamed with draft.txt as its old
        // path.
        Assert.Equal(["Created locked.txt  True", "Renamed final.txt draft.txt True"],
            events.Select(e => $"{e.ChangeType} {e.RelativePath} {e.OldRelativePath} {e.Sha256Hash != null}").Order());
    }

    [Fact]
    public async Task ConflictCopiesAreNamedForThePeerAndNumbered()
    {
        var resolver = new ConflictResolver();
        // The copy name carries the current UTC date in yyyy-MM-dd form.
        var date = DateTime.UtcNow.ToString("yyyy-MM-dd");

        var first = await resolver.CreateConflictCopyAsync(_root, Path.Combine("dir", "a.txt"), new MemoryStream("remote"u8.ToArray()), "abcdef123");
        var second = await resolver.CreateConflictCopyAsync(_root, Path.Combine("dir", "a.txt"), new MemoryStream("again"u8.ToArray()), "abcdef999");

        // The name keeps the folder and extension and inserts the first six characters of the peer
        // id. Both ids start with abcdef, so the second copy would collide and gains " (2)"
        // instead.
        Assert.Equal(Path.Combine("dir", $"a (conflict - abcdef - {date}).txt"), first);
        Assert.Equal(Path.Combine("dir", $"a (conflict - abcdef - {date}) (2).txt"), second);
        Assert.Equal("remote", File.ReadAllText(Path.Combine(_root, first)));
    }

    [Fact]
    public async Task TrashSoftDeletesRestoresAndExpires()
    {
        var trash = new TrashManager(_temp.Db, Path.Combine(_temp.Dir, "trash"), _root);
        var full = Write("a.txt", "hello");
        // A manifest row for a.txt lets the test see the soft delete remove it.
        await new Data.Managers.ManifestManager(_temp.Db).UpsertAsync(new ManifestEntry { FilePath = "a.txt", Sha256Hash = "h", VersionVector = "{}" });

        await trash.SoftDeleteAsync("a.txt", "peer-9");
        Assert.False(File.Exists(full));
        Assert.Empty(await new Data.Managers.ManifestManager(_temp.Db).GetAllAsync());
        var entry = Assert.Single(await trash.ListTrashAsync());
        // A FileSize of 5 is the byte length of "hello".
        Assert.Equal(("a.txt", 5L, "peer-9"), (entry.Path, entry.FileSize, entry.DeletedByPeer));

        await trash.RestoreAsync(entry.Id);
        Assert.Equal("hello", File.ReadAllText(full));
        Assert.Empty(await trash.ListTrashAsync());

        await trash.SoftDeleteAsync("a.txt");
        // Ages the trash row to 31 days, past the 30-day limit passed to CleanupExpiredAsync.
        await _temp.AgeAsync("trash", "deleted_at", TimeSpan.FromDays(31));
        // StoredAt is read before cleanup so the test can check that the stored file itself is
        // deleted.
        var stored = (await trash.ListTrashAsync()).Single().StoredAt;
        await trash.CleanupExpiredAsync(30);
        Assert.Empty(await trash.ListTrashAsync());
        Assert.False(File.Exists(stored));
        // a.txt is gone from disk, so a further soft delete throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => trash.SoftDeleteAsync("a.txt"));
    }

    [Fact]
    public async Task VersionHistorySavesListsAndRestores()
    {
        var history = new VersionHistoryManager(_temp.Db, Path.Combine(_temp.Dir, "history"), _root);
        var full = Write(Path.Combine("d", "b.txt"), "one");
        await history.SaveVersionAsync(Path.Combine("d", "b.txt"));
        File.WriteAllText(full, "two");
        // Saving a file that does not exist adds no version; the single-version assertion below
        // depends on that.
        await history.SaveVersionAsync("missing.txt");

        var saved = Assert.Single(await history.ListVersionsAsync(Path.Combine("d", "b.txt")));
        // 3 is the byte length of "one", the contents at save time.
        Assert.Equal(3, saved.FileSize);
        Assert.Contains("LastWriteTimeUtc", saved.MetadataJson);

        // Restoring saves the current "two" as a version before writing "one" back, which is why
        // two versions exist afterwards.
        await history.RestoreVersionAsync(saved.Id);
        Assert.Equal("one", File.ReadAllText(full));
        var versions = await history.ListVersionsAsync(Path.Combine("d", "b.txt"));
        Assert.Equal(2, versions.Count);
        Assert.Contains(versions, v => File.ReadAllText(v.StoredAt) == "two");
    }

    [Fact]
    public async Task CleanupRemovesExpiredHistoryAndTrashOnly()
    {
        var history = new VersionHistoryManager(_temp.Db, Path.Combine(_temp.Dir, "history"), _root);
        var trash = new TrashManager(_temp.Db, Path.Combine(_temp.Dir, "trash"), _root);
        Write("old.txt", "old");
        await history.SaveVersionAsync("old.txt");
        await trash.SoftDeleteAsync("old.txt");
        // Both tables are aged 10 days, beyond the 7-day retention given to CleanupService below.
        await _temp.AgeAsync("file_versions", "created_at", TimeSpan.FromDays(10));
        await _temp.AgeAsync("trash", "deleted_at", TimeSpan.FromDays(10));
        Write("new.txt", "new");
        await history.SaveVersionAsync("new.txt");
        await trash.SoftDeleteAsync("new.txt");

        // With 7 days of retention, the rows aged 10 days are removed and the fresh new.txt rows
        // stay.
        using var cleanup = new CleanupService(history, trash, retentionDays: 7);
        await cleanup.RunCleanupAsync();

        Assert.Equal(["new.txt"], (await trash.ListTrashAsync()).Select(t => t.Path));
        Assert.Empty(await history.ListVersionsAsync("old.txt"));
        Assert.Single(await history.ListVersionsAsync("new.txt"));
    }
}
