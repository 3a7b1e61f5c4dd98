namespace Grass.Shared.DTOs;

/// <summary>One attempt to reach a peer, for diagnosing NAT traversal.</summary>
public class ReportConnectionRequest
{
    public string PeerId { get; set; } = "";
    public string NatType { get; set; } = "";
    public string ConnectionMethod { get; set; } = "";
    public string Direction { get; set; } = "";
    public bool Success { get; set; }
    public string? ErrorReason { get; set; }
    public string SessionId { get; set; } = "";
    public string LocalReachability { get; set; } = "";
}

/// <summary>A reported connection event as the server recorded it.</summary>
public class ConnectionTelemetryResponse : ReportConnectionRequest
{
    public DateTime Timestamp { get; set; }
}

public class TelemetrySessionResponse
{
    public string SessionId { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime LastEventAt { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
}
