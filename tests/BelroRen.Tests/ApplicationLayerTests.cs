/*
 * Checks the application-layer services that AddBelroRenApplication registers: dashboard layouts
 * chosen by role, the metric catalogue's lookup by id, and agent refresh requests with their
 * heartbeat. Each test resolves one service from a shared provider and calls it with a context
 * from Tenant, which keeps tenant and user fixed and varies only the role.
 */
using BelroRen.Application;
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Tenancy;
using Microsoft.Extensions.DependencyInjection;

namespace BelroRen.Tests;

public sealed class ApplicationLayerTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own provider and no
    /// service state carries over between tests.
    /// </summary>
    private readonly ServiceProvider provider = new ServiceCollection().AddBelroRenApplication().BuildServiceProvider();

    /// <summary>
    /// This tenant id is the one the assertions expect back in TenantId, in snapshots and inside
    /// the agent id.
    /// </summary>
    private static TenantContext Tenant(string role) => new("mfg_client_091", "user-1", role);

    [Fact]
    public async Task Dashboard_cfo_gets_the_finance_layout_and_every_other_role_the_plant_layout()
    {
        var service = provider.GetRequiredService<IDashboardDefinitionService>();

        // The role is passed in lower case on purpose, and the finance layout is still expected,
        // so the role check must ignore case.
        var cfo = await service.GetDashboardAsync(Tenant("cfo"), CancellationToken.None);
        // A role other than the finance one, here Auditor, is expected to fall back to the plant
        // layout rather than fail.
        var other = await service.GetDashboardAsync(Tenant("Auditor"), CancellationToken.None);

        Assert.Equal(8, cfo.LayoutGrid.Widgets.Count);
        Assert.Contains(cfo.LayoutGrid.Widgets, widget => widget.Id == "widget_revenue_mtd");
        Assert.Equal("widget_oee_overall", other.LayoutGrid.Widgets[0].Id);
        // The role comes back exactly as it was passed, with its casing unchanged, and the plant
        // layout is expected to use two grid columns.
        Assert.Equal(("mfg_client_091", "Auditor", 2), (other.TenantId, other.DashboardRole, other.LayoutGrid.Columns));
        // A grid widget's questions filter on the column that labels its rows.
        Assert.All(cfo.LayoutGrid.Widgets.Concat(other.LayoutGrid.Widgets).Where(widget => widget.Columns.Count > 0),
            widget => Assert.Equal(widget.Properties["rowLabel"], Assert.Single(widget.Questioning!.AllowedFilterFields).FieldName));
        // A role of only whitespace is rejected with ArgumentException instead of falling back to
        // the plant layout.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GetDashboardAsync(Tenant(" "), CancellationToken.None));
    }

    [Fact]
    public async Task Catalogue_returns_one_snapshot_per_distinct_id_with_placeholders_for_unknown_ids()
    {
        var service = provider.GetRequiredService<IMetricCatalogService>();

        var metrics = await service.GetMetricsAsync(
            Tenant("PlantManager"),
            ["manufacturing/oee-overall", "MANUFACTURING/OEE-OVERALL", "no/such-metric"],
            CancellationToken.None);

        Assert.Equal(2, metrics.Count);
        Assert.Equal((88.6m, "mfg_client_091"), (metrics[0].Value, metrics[0].TenantId));
        Assert.Equal(("no/such-metric", "Unknown", 0m), (metrics[1].DisplayName, metrics[1].Status, metrics[1].Value));
    }

    [Fact]
    public async Task Refresh_request_carries_the_metric_sql_and_parameters_and_the_heartbeat_agent_id()
    {
        var service = provider.GetRequiredService<IAgentCommandService>();
        var tenant = Tenant("PlantManager");

        var known = await service.CreateRefreshRequestAsync(tenant, "hr/active-headcount", CancellationToken.None);
        var unknown = await service.CreateRefreshRequestAsync(tenant, "no/such-metric", CancellationToken.None);
        var heartbeat = await service.GetHeartbeatAsync(tenant, CancellationToken.None);

        Assert.Equal("SELECT COUNT(*) AS ActiveHeadcount FROM HumanResources.Employee;", known.Query.SqlText);
        Assert.True(known.Query.IsReadOnly);
        Assert.Equal("AdventureWorks2019", known.Query.Parameters["database"]);
        Assert.Equal("hr/active-headcount", known.Query.Parameters["metric_id"]);
        Assert.StartsWith("SELECT TOP (25) SalesOrderID", unknown.Query.SqlText);
        Assert.NotEqual(known.RequestId, unknown.RequestId);
        Assert.Equal("agent-mfg_client_091", known.AgentId);
        Assert.Equal(known.AgentId, heartbeat.AgentId);
    }
}
