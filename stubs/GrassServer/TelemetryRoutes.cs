/*
 * Maps HTTP routes that keep each caller's connection reports in ServerState under its lock, list
 * them newest first or grouped by session, return the comma-separated StunServers setting, and
 * offer client updates from zip files named by version in the UpdatesFolder setting.
 */
using Grass.Shared.DTOs;
using static GrassServer.GrassServerApp;

namespace GrassServer;

/// <summary>Connection telemetry, the STUN server list and client updates.</summary>
public static class TelemetryRoutes
{
    /// <summary>Updates need no token: the client checks before anyone has signed in.</summary>
    public static void Map(WebApplication app, RouteGroupBuilder api)
    {
        api.MapPost("/telemetry/connection", (ReportConnectionRequest r, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                s.Telemetry.Add((c.Caller().Id, new ConnectionTelemetryResponse
                {
                    PeerId = r.PeerId,
                    NatType = r.NatType,
                    ConnectionMethod = r.ConnectionMethod,
                    Direction = r.Direction,
                    Success = r.Success,
                    ErrorReason = r.ErrorReason,
                    SessionId = r.SessionId,
                    LocalReachability = r.LocalReachability,
                    Timestamp = DateTime.UtcNow,
                }));
            return Results.Ok();
        });

        api.MapGet("/telemetry/connections", (int? limit, string? peerId, string? sessionId, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(Events(s, c)
                    .Where(e => (peerId == null || e.PeerId == peerId) && (sessionId == null || e.SessionId == sessionId))
                    .Reverse().Take(limit ?? 100).ToList());
        });

        api.MapGet("/telemetry/sessions", (int? limit, HttpContext c, ServerState s) =>
        {
            lock (s.Lock)
                return Results.Ok(Events(s, c).GroupBy(e => e.SessionId)
                    .Select(g => new TelemetrySessionResponse
                    {
                        SessionId = g.Key,
                        StartedAt = g.Min(e => e.Timestamp),
                        LastEventAt = g.Max(e => e.Timestamp),
                        SuccessCount = g.Count(e => e.Success),
                        FailureCount = g.Count(e => !e.Success),
                    })
                    .OrderByDescending(x => x.LastEventAt).Take(limit ?? 10).ToList());
        });

        api.MapGet("/config/stun-servers", (ServerState s) => Results.Ok(new StunServerListResponse
        {
            Servers = (s.Config["StunServers"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        }));

        app.MapGet("/api/updates/check", (string current, ServerState s) =>
        {
            // No release at all is "no update", as for an older one.
            var newest = Releases(s).OrderByDescending(r => r.Version).FirstOrDefault();
            var available = newest.Path != null && Version.TryParse(current, out var running) && newest.Version > running;
            return Results.Ok(new UpdateCheckResponse { UpdateAvailable = available, LatestVersion = newest.Version?.ToString() });
        });

        app.MapGet("/api/updates/download/{version}", (string version, ServerState s) =>
            Releases(s).FirstOrDefault(r => r.Version.ToString() == version) is { Path: not null } release
                ? Results.File(release.Path, "application/zip")
                : Error(404, "No such version"));
    }

    private static IEnumerable<ConnectionTelemetryResponse> Events(ServerState s, HttpContext c) =>
        s.Telemetry.Where(t => t.UserId == c.Caller().Id).Select(t => t.Event);

    /// <summary>Each "&lt;version&gt;.zip" in the UpdatesFolder setting is a release.</summary>
    private static IEnumerable<(Version Version, string Path)> Releases(ServerState s)
    {
        var folder = Path.GetFullPath(s.Config["UpdatesFolder"] ?? "updates");
        if (!Directory.Exists(folder)) return [];
        return Directory.GetFiles(folder, "*.zip")
            .Select(f => (Ok: Version.TryParse(Path.GetFileNameWithoutExtension(f), out var v), Version: v!, Path: f))
            .Where(r => r.Ok).Select(r => (r.Version, r.Path)).ToList();
    }
}
