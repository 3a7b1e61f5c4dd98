namespace Grass.Core.Backup;

/// <summary>
/// Shards this node holds, for itself or for other users, as rootDir/&lt;fileHash&gt;/&lt;shardIndex&gt;.shard.
/// Every subfolder of the root is one file hash, which storage accounting and eviction rely on.
/// </summary>
public class ShardStore
{
    private readonly string _rootDir;

    public ShardStore(string rootDir)
    {
        _rootDir = rootDir;
        Directory.CreateDirectory(rootDir);
    }

    public async Task StoreAsync(string fileHash, int shardIndex, byte[] data)
    {
        Directory.CreateDirectory(Path.Combine(_rootDir, fileHash));
        await File.WriteAllBytesAsync(ShardPath(fileHash, shardIndex), data);
    }

    /// <summary>Null when the shard is not held.</summary>
    public async Task<byte[]?> RetrieveAsync(string fileHash, int shardIndex)
    {
        var path = ShardPath(fileHash, shardIndex);
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }

    public bool HasShard(string fileHash, int shardIndex) => File.Exists(ShardPath(fileHash, shardIndex));

    /// <summary>The file's folder goes with its last shard.</summary>
    public void RemoveShard(string fileHash, int shardIndex)
    {
        File.Delete(ShardPath(fileHash, shardIndex));
        var dir = Path.Combine(_rootDir, fileHash);
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            Directory.Delete(dir);
    }

    public IEnumerable<int> GetStoredShardIndices(string fileHash)
    {
        var dir = Path.Combine(_rootDir, fileHash);
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.shard")
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var i) ? i : -1)
            .Where(i => i >= 0)
            .Order()
            .ToList();
    }

    /// <summary>Size on disk, metadata header included; 0 when the shard is not held.</summary>
    public long GetShardSize(string fileHash, int shardIndex)
    {
        var file = new FileInfo(ShardPath(fileHash, shardIndex));
        return file.Exists ? file.Length : 0;
    }

    public long GetTotalStorageUsed() =>
        Directory.EnumerateFiles(_rootDir, "*.shard", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    private string ShardPath(string fileHash, int shardIndex) =>
        Path.Combine(_rootDir, fileHash, $"{shardIndex}.shard");
}
