/*
 * Assembles the dashboard, its metrics and the agent heartbeat for one fixed sample tenant into a
 * single bundle. The three service calls run one after another, because the metric keys are
 * derived from the dashboard's widgets. The heartbeat call does not depend on either earlier
 * result.
 */
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Metrics;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Mobile.Services;

public sealed class SampleDashboardDataService : IMobileDashboardDataService
{
    private readonly IDashboardDefinitionService dashboardDefinitionService;
    private readonly IMetricCatalogService metricCatalogService;
    private readonly IAgentCommandService agentCommandService;

    public SampleDashboardDataService(
        IDashboardDefinitionService dashboardDefinitionService,
        IMetricCatalogService metricCatalogService,
        IAgentCommandService agentCommandService)
    {
        this.dashboardDefinitionService = dashboardDefinitionService;
        this.metricCatalogService = metricCatalogService;
        this.agentCommandService = agentCommandService;
    }

    public async Task<DashboardBundle> GetDashboardBundleAsync(CancellationToken cancellationToken = default)
    {
        // Every call uses this hard-coded tenant context, whoever is signed in on the device.
        var tenant = new TenantContext("mfg_client_091", "mobile-sample-user", "PlantManager");
        var dashboard = await dashboardDefinitionService.GetDashboardAsync(tenant, cancellationToken);
        // Each key is the endpoint with the metrics route prefix removed case-insensitively, so
        // "/API/v1/metrics/oee" gives "oee". Endpoints without the prefix pass through unchanged,
        // and duplicate keys are kept. The query is deferred until the catalog service enumerates
        // it.
        var keys = dashboard.LayoutGrid.Widgets.Select(widget => widget.DataEndpoint.Replace("/api/v1/metrics/", string.Empty, StringComparison.OrdinalIgnoreCase));
        var metrics = await metricCatalogService.GetMetricsAsync(tenant, keys, cancellationToken);
        var heartbeat = await agentCommandService.GetHeartbeatAsync(tenant, cancellationToken);

        return new DashboardBundle
        {
            Dashboard = dashboard,
            Metrics = metrics,
            AgentHeartbeat = heartbeat
        };
    }
}
