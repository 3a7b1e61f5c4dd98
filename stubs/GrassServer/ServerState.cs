// Stand-in for the Grass platform server, which is not part of this code: the REST routes ApiClient
// calls and the SignalR hub SignalRBootstrapService talks to, kept in memory. Mail to users is a
// stand-in too: one-time codes and reset notices go to the server's log (and MailOutbox).
using System.Security.Cryptography;
using Grass.Shared.DTOs;

namespace GrassServer;

public class User
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required byte[] Salt { get; init; }
    public required byte[] PasswordHash { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? PhoneNumber { get; init; }
    public int RetentionDays { get; set; } = 30;
    public bool NeedsRebalance { get; set; }
    public Dictionary<Guid, string> Contacts { get; } = [];
}

public class Share
{
    public required string Id { get; init; }
    public required string FolderPath { get; init; }
    public required User Owner { get; init; }
    public required User Recipient { get; init; }
    public string Status { get; set; } = "pending";
}

public class FileMap
{
    public required string UserId { get; init; }
    public required ShardMapResponse Map { get; init; }
}

public class BackupPeer
{
    public required string PeerId { get; init; }
    public required string UserId { get; init; }
    public required RegisterBackupPeerRequest Registration { get; set; }
    public long UsedBytes { get; set; }
    public string? ClientVersion { get; set; }
    public DateTime LastHeartbeat { get; set; }
}

public class HubPeer
{
    public required string ConnectionId { get; init; }
    public required string UserId { get; init; }
    public string? PeerId { get; set; }
    public string? CandidatesJson { get; set; }
    public HashSet<string> Groups { get; } = [];

    /// <summary>Connections that were told of this peer, and so are told when it leaves.</summary>
    public HashSet<string> SeenBy { get; } = [];
}

/// <summary>Everything the server knows; every access holds Lock.</summary>
public class ServerState(IConfiguration config, ILogger<ServerState> log)
{
    /// <summary>A device is online while its heartbeat is this recent (clients beat every 10 minutes).</summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(15);

    public object Lock { get; } = new();
    public List<User> Users { get; } = [];
    public Dictionary<string, (string UserId, DateTime Expires)> Tokens { get; } = [];
    public Dictionary<string, (string Code, DateTime Expires)> Codes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Share> Shares { get; } = [];
    public List<FileMap> FileMaps { get; } = [];
    public Dictionary<string, BackupPeer> BackupPeers { get; } = [];
    public List<(string PeerId, string ReporterId, string Reason)> Reports { get; } = [];
    public List<(string UserId, ConnectionTelemetryResponse Event)> Telemetry { get; } = [];
    public Dictionary<string, HubPeer> HubPeers { get; } = [];
    public List<string> MailOutbox { get; } = [];

    public IConfiguration Config { get; } = config;

    public User? FindUser(string email) => Users.FirstOrDefault(u => u.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

    public User? UserForToken(string? token) =>
        token != null && Tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? Users.First(u => u.Id == t.UserId) : null;

    public string IssueToken(User user)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        Tokens[token] = (user.Id, DateTime.UtcNow.AddMinutes(Config.GetValue("TokenLifetimeMinutes", 60.0)));
        return token;
    }

    public AuthResponse Session(User user) => new()
    {
        Token = IssueToken(user),
        UserId = user.Id,
        Email = user.Email,
        FirstName = user.FirstName,
        LastName = user.LastName,
        RetentionDays = user.RetentionDays,
    };

    public static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>The mail stand-in: the message is logged instead of sent.</summary>
    public void Mail(string to, string text)
    {
        MailOutbox.Add($"{to}: {text}");
        log.LogInformation("[Mail to {To}] {Text}", to, text);
    }

    public bool IsOnline(string peerId) =>
        HubPeers.Values.Any(p => p.PeerId == peerId)
        || (BackupPeers.TryGetValue(peerId, out var peer) && DateTime.UtcNow - peer.LastHeartbeat < OnlineWindow);

    public string Status(string peerId) => IsOnline(peerId) ? "online" : "offline";
}
