using BelroRen.Shared.Metrics;

namespace BelroRen.Shared.Integration;

/// <summary>
/// The agent's answer to one AgentDataRequest: the metrics read, or the error that stopped the query.
/// </summary>
public sealed record AgentDataResponse
{
    public Guid RequestId { get; init; }
    public string TenantId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public IReadOnlyList<KpiMetricSnapshot> Metrics { get; init; } = [];
    public string? ErrorMessage { get; init; }
}
