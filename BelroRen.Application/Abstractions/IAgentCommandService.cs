/*
 * Declares tenant-scoped agent operations: creating a refresh request for one metric id, and
 * reading the agent's heartbeat.
 */
using BelroRen.Shared.Integration;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Abstractions;

public interface IAgentCommandService
{
    Task<AgentDataRequest> CreateRefreshRequestAsync(TenantContext tenantContext, string metricId, CancellationToken cancellationToken);

    Task<AgentHeartbeat> GetHeartbeatAsync(TenantContext tenantContext, CancellationToken cancellationToken);
}
