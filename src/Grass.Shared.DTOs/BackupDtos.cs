/*
 * Request and response bodies for backups kept as shards on other devices. They cover pushing and
 * reading a file's shard map and registering a device as a storage peer with heartbeats. They also
 * cover asking the marketplace for peers to hold shards, confirming and evicting stored shards,
 * and reporting peers. A shard map is tied to a FileHash and RelativePath with a Version. Lists
 * start empty and required strings start as empty strings.
 */
namespace Grass.Shared.DTOs;

/// <summary>Where a backed-up file's shards are, pushed after each backup.</summary>
public class PushShardMapRequest
{
    public string FileHash { get; set; } = "";
    public string RelativePath { get; set; } = "";
    /// <summary>
    /// Version is a long that orders the maps of one file; ShardMapEntryDto.IsStale marks entries
    /// of a map superseded by a newer version.
    /// </summary>
    public long Version { get; set; }
    public List<ShardMapEntryDto> Entries { get; set; } = [];
}

/// <summary>One shard's holder. IsStale is set by the server once a newer version of the file is mapped.</summary>
public class ShardMapEntryDto
{
    public int ShardIndex { get; set; }
    public string PeerId { get; set; } = "";
    public int ShardSize { get; set; }
    /// <summary>
    /// ShardHash may be null, so a consumer cannot assume every entry carries a hash to check the
    /// shard against.
    /// </summary>
    public string? ShardHash { get; set; }
    public bool IsStale { get; set; }
}

public class ShardMapResponse
{
    public string FileHash { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public long Version { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<ShardMapEntryDto> Entries { get; set; } = [];
}

public class DeleteStaleShardsRequest
{
    public List<StaleShardEntry> Entries { get; set; } = [];
}

public class RegisterBackupPeerRequest
{
    public string PeerId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public long CapacityBytes { get; set; }
    /// <summary>
    /// Candidates travel as one JSON string, not a typed list; it may be null here, while
    /// MarketplacePeerResponse.CandidatesJson starts as an empty string.
    /// </summary>
    public string? CandidatesJson { get; set; }
    public string NatType { get; set; } = "";
    public string? ClientVersion { get; set; }
}

public class HeartbeatRequest
{
    public string PeerId { get; set; } = "";
    /// <summary>
    /// UsedBytes is sent with each heartbeat, while CapacityBytes is sent only at registration;
    /// BackupPeerResponse reports both.
    /// </summary>
    public long UsedBytes { get; set; }
    public string? ClientVersion { get; set; }
}

public class BackupPeerResponse
{
    public string PeerId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string NatType { get; set; } = "";
    public long CapacityBytes { get; set; }
    public long UsedBytes { get; set; }
    public DateTime LastHeartbeat { get; set; }
}

/// <summary>One of the user's own devices.</summary>
public class AccountPeerResponse
{
    public string PeerId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime LastHeartbeat { get; set; }
    public string? ClientVersion { get; set; }
}

/// <summary>A device of a user who shares a folder with this user.</summary>
public class SharedPeerResponse
{
    public string PeerId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string Status { get; set; } = "";
    public string OwnerEmail { get; set; } = "";
}

/// <summary>A device that holds this user's backup shards.</summary>
public class BackupStoragePeerResponse
{
    public string PeerId { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string Status { get; set; } = "";
    public int ShardCount { get; set; }
    public long TotalStoredBytes { get; set; }
}

public class MarketplacePeerRequest
{
    public string ExcludePeerId { get; set; } = "";
    /// <summary>
    /// CurrentPeers starts as an empty list, so a request built without it sends no peer ids rather
    /// than null.
    /// </summary>
    public List<string> CurrentPeers { get; set; } = [];
    public int NeededCount { get; set; }
    public long ShardSizeBytes { get; set; }
}

/// <summary>IsExisting marks a peer that already holds some of this user's shards.</summary>
public class MarketplacePeerResponse
{
    public string PeerId { get; set; } = "";
    public string CandidatesJson { get; set; } = "";
    public bool IsExisting { get; set; }
}

public class ConfirmStorageRequest
{
    public string PeerId { get; set; } = "";
    public string FileHash { get; set; } = "";
    public int ShardIndex { get; set; }
    public long ShardSizeBytes { get; set; }
    /// <summary>
    /// RemainingCapacityBytes travels with each confirmation, so the holder's free space is sent
    /// along with each stored shard's size.
    /// </summary>
    public long RemainingCapacityBytes { get; set; }
}

public class EvictShardsRequest
{
    public string PeerId { get; set; } = "";
    public List<EvictedShardEntry> Entries { get; set; } = [];
}

public class RebalanceStatusRequest
{
    public bool NeedsRebalance { get; set; }
}

public class ReportPeerRequest
{
    public string PeerId { get; set; } = "";
    public string Reason { get; set; } = "";
}

public class PeerReputationResponse
{
    public string PeerId { get; set; } = "";
    public int ReportCount { get; set; }
    /// <summary>
    /// IsBlacklisted is its own flag rather than derived here from ReportCount; Reasons holds the
    /// report reasons as plain strings.
    /// </summary>
    public bool IsBlacklisted { get; set; }
    public List<string> Reasons { get; set; } = [];
}
