/*
 * Heartbeat data, whose AgentId, Status and LatencyMilliseconds the phone's dashboard formats into
 * its agent status line.
 */
namespace BelroRen.Shared.Integration;

public sealed record AgentHeartbeat
{
    public string TenantId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public int LatencyMilliseconds { get; init; }
    public DateTimeOffset ConnectedAtUtc { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
}
