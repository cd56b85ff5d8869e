/*
 * Declares an asynchronous, tenant-scoped lookup that returns one dashboard definition.
 */
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Abstractions;

public interface IDashboardDefinitionService
{
    Task<DashboardDefinition> GetDashboardAsync(TenantContext tenantContext, CancellationToken cancellationToken);
}
