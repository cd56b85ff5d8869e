using BelroRen.Shared.Integration;
using BelroRen.Shared.Metadata;

namespace BelroRen.Shared.Metrics;

/// <summary>
/// A dashboard with every metric its widgets show and the tenant's agent heartbeat.
/// </summary>
public sealed record DashboardBundle
{
    public DashboardDefinition Dashboard { get; init; } = new();
    public IReadOnlyList<KpiMetricSnapshot> Metrics { get; init; } = [];
    public AgentHeartbeat AgentHeartbeat { get; init; } = new();
}
