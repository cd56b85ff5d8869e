/*
 * These queries travel inside AgentDataRequest; the agent picks a connection from TenantId and
 * DataSource, then runs SqlText.
 */
namespace BelroRen.Shared.Integration;

/// <summary>
/// A read-only ERP query that the agent runs for one tenant and metric.
/// </summary>
public sealed record EnterpriseReadQuery
{
    public string TenantId { get; init; } = string.Empty;
    public string MetricId { get; init; } = string.Empty;
    public string DataSource { get; init; } = string.Empty;
    public string SqlText { get; init; } = string.Empty;
    /// <summary>
    /// Without a tenant connection, the server and database entries fill the profile, and missing
    /// keys become empty.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
    public bool IsReadOnly { get; init; } = true;
    public string? ResultShape { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public bool HigherIsBetter { get; init; }
    public decimal? CriticalThreshold { get; init; }
    public decimal? WarningThreshold { get; init; }
}
