namespace BelroRen.Shared.Integration;

/// <summary>
/// A query sent to a tenant's agent; the response carries the same RequestId.
/// </summary>
public sealed record AgentDataRequest
{
    public Guid RequestId { get; init; } = Guid.NewGuid();
    public string TenantId { get; init; } = string.Empty;
    public string AgentId { get; init; } = string.Empty;
    public EnterpriseReadQuery Query { get; init; } = new();
}
