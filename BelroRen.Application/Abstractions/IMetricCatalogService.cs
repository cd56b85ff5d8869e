/*
 * Declares an asynchronous, tenant-scoped lookup that returns a read-only list of metric snapshots
 * for given ids.
 */
using BelroRen.Shared.Metrics;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Abstractions;

public interface IMetricCatalogService
{
    Task<IReadOnlyList<KpiMetricSnapshot>> GetMetricsAsync(TenantContext tenantContext, IEnumerable<string> metricIds, CancellationToken cancellationToken);
}
