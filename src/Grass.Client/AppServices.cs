using Grass.Bootstrap;
using Grass.Client.Services;
using Grass.Core.Backup;
using Grass.Core.Crypto;
using Grass.Core.Interfaces;
using Grass.Core.Net;
using Grass.Data;
using Grass.SyncEngine;
using Grass.Transport.Hosting;
using Grass.Transport.Security;

namespace Grass.Client;

/// <summary>
/// The services of the running app, shared by App and the pages. Api and Auth exist from the
/// start, since the update check and the sign-in window need them; App fills the rest as it starts
/// each service, so they stay null when a step is skipped.
/// </summary>
public static class AppServices
{
#if DEBUG
    public static AppMode Mode => AppMode.Debug;
#else
    public static AppMode Mode => AppMode.Release;
#endif

    /// <summary>GRASS_SERVER_URL, without a trailing slash; the stand-in server's address when unset.</summary>
    public static string ServerBaseUrl { get; } =
        (Environment.GetEnvironmentVariable("GRASS_SERVER_URL") ?? "http://127.0.0.1:5080").TrimEnd('/');

    public static ApiClient Api { get; } = new(ServerBaseUrl + "/");
    public static AuthService Auth { get; } = new();
    public static string? UserId => Auth.UserId;
    public static string? UserEmail => Auth.UserEmail;
    public static string? AuthToken => Auth.Token;
    public static bool IsAuthenticated => Auth.IsAuthenticated;

    /// <summary>Groups this run's connection telemetry.</summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString();

    public static GrassDatabase? Database { get; set; }
    public static PeerIdentity? Identity { get; set; }
    public static ShardStore? ShardStore { get; set; }
    public static int GrpcPort { get; set; }
    public static GrpcServerHost? GrpcServer { get; set; }
    public static PeerTlsCredentials? Credentials { get; set; }
    public static IPeerTransport? PeerTransport { get; set; }
    public static PeerConnectionService? PeerConnection { get; set; }
    public static SignalRBootstrapService? Bootstrap { get; set; }
    public static GrassSyncEngine? SyncEngine { get; set; }
    public static CleanupService? Cleanup { get; set; }
    public static BackupCoordinator? BackupCoordinator { get; set; }
    public static RebalanceService? RebalanceService { get; set; }

    /// <summary>Set only once the gateway mapped the port, so exit knows to remove it.</summary>
    public static UpnpPortMapper? UpnpMapper { get; set; }
    public static bool UpnpActive { get; set; }
    public static string? ExternalIp { get; set; }
    public static string? LocalCandidatesJson { get; set; }
    public static NatType DetectedNatType { get; set; } = NatType.Unknown;
}

/// <summary>Debug turns on verbose and SQL logging.</summary>
public enum AppMode
{
    Release,
    Debug,
}
