using BelroRen.Application;
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Stubs.ControlPlane;

/// <summary>
/// Builds the stand-in's web application: its services and the calls of the contract.
/// </summary>
public static class ControlPlaneApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddBelroRenApplication();
        builder.Services.AddSingleton<AgentTunnel>();
        builder.Services.AddProblemDetails();

        var app = builder.Build();
        MapAgentTunnel(app);
        MapOperatorCalls(app);
        return app;
    }

    private static void MapAgentTunnel(WebApplication app)
    {
        app.MapPost("api/v1/agents/connect", (AgentConnectRequest connect, AgentTunnel tunnel) =>
        {
            tunnel.Connect(connect.TenantId, connect.AgentId);
            return Results.NoContent();
        });

        app.MapGet("api/v1/agents/{agentId}/requests/next", async (string agentId, AgentTunnel tunnel, CancellationToken cancellationToken) =>
        {
            if (!tunnel.IsConnected(agentId))
            {
                return Results.Problem(detail: $"Agent '{agentId}' has not connected.", statusCode: StatusCodes.Status404NotFound);
            }

            var request = await tunnel.ReceiveAsync(agentId, cancellationToken);
            return request is null ? Results.NoContent() : Results.Ok(request);
        });

        app.MapPost("api/v1/agents/{agentId}/responses", (string agentId, AgentDataResponse response, AgentTunnel tunnel) =>
        {
            tunnel.Complete(response);
            return Results.NoContent();
        });
    }

    private static void MapOperatorCalls(WebApplication app)
    {
        app.MapPost("api/v1/tenants/{tenantId}/queries", (string tenantId, EnterpriseReadQuery query, AgentTunnel tunnel, CancellationToken cancellationToken) =>
            tunnel.SendAsync(
                new AgentDataRequest { TenantId = tenantId, Query = query with { TenantId = tenantId } },
                Results.Ok,
                cancellationToken));

        app.MapPost("api/v1/tenants/{tenantId}/refresh", async (string tenantId, string metricId, IAgentCommandService agentCommands, AgentTunnel tunnel, CancellationToken cancellationToken) =>
        {
            var request = await agentCommands.CreateRefreshRequestAsync(
                new TenantContext(tenantId, "operator", "Operator"),
                metricId,
                cancellationToken);
            return await tunnel.SendAsync(request, Results.Ok, cancellationToken);
        });
    }

    private sealed record AgentConnectRequest(string TenantId, string AgentId);
}
