using BelroRen.Application;
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Metrics;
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
        builder.Services.AddSingleton<UserDirectory>();
        builder.Services.AddProblemDetails();

        var app = builder.Build();
        MapAgentTunnel(app);
        MapOperatorCalls(app);
        MapPhoneCalls(app);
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
                return Problem(StatusCodes.Status404NotFound, $"Agent '{agentId}' has not connected.");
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

    private static void MapPhoneCalls(WebApplication app)
    {
        app.MapPost("api/v1/auth/sign-in", (SignInRequest signIn, UserDirectory users) =>
            users.SignIn(signIn.UserName, signIn.Password) is var (user, accessToken)
                ? Results.Ok(new { user.UserName, user.DisplayName, user.TenantId, user.DashboardRole, AccessToken = accessToken })
                : Problem(StatusCodes.Status401Unauthorized, "The user name or password is incorrect."));

        app.MapPost("api/v1/auth/change-password", (ChangePasswordRequest change, HttpRequest request, UserDirectory users) =>
        {
            if (users.FindByToken(request) is not { } user)
            {
                return SignInRequired();
            }

            if (user.Password != change.CurrentPassword)
            {
                return Problem(StatusCodes.Status401Unauthorized, "The current password is incorrect.");
            }

            if (string.IsNullOrWhiteSpace(change.NewPassword))
            {
                return Problem(StatusCodes.Status400BadRequest, "The new password must not be blank.");
            }

            if (change.NewPassword != change.ConfirmNewPassword)
            {
                return Problem(StatusCodes.Status400BadRequest, "The new password and its confirmation differ.");
            }

            users.ChangePassword(user, change.NewPassword);
            return Results.NoContent();
        });

        app.MapGet("api/v1/talk-to-database/sources", (HttpRequest request, UserDirectory users, AgentTunnel tunnel) =>
            users.FindByToken(request) is { } user ? Results.Ok(tunnel.HasAgent(user.TenantId)) : SignInRequired());

        app.MapPost("api/v1/widget-queries/resolve", async (WidgetQuestionRequest question, HttpRequest request, UserDirectory users, IDashboardDefinitionService dashboards, IMetricCatalogService metrics, CancellationToken cancellationToken) =>
        {
            if (users.FindByToken(request) is not { } user)
            {
                return SignInRequired();
            }

            var tenant = new TenantContext(user.TenantId, user.UserName, question.DashboardRole);
            var dashboard = await dashboards.GetDashboardAsync(tenant, cancellationToken);
            if (dashboard.LayoutGrid.Widgets.FirstOrDefault(widget => widget.Id == question.WidgetId) is not { } widget)
            {
                return Problem(StatusCodes.Status404NotFound, $"Widget '{question.WidgetId}' is not on the {question.DashboardRole} dashboard.");
            }

            var metric = (await metrics.GetMetricsAsync(tenant, [widget.Properties.GetValueOrDefault("metricId", string.Empty)], cancellationToken))[0];
            return Results.Ok(WidgetQuestionResolver.Resolve(question, widget, metric));
        });

        app.MapPost("api/v1/talk-to-database/ask", (TalkToDatabaseQuestion question, HttpRequest request, UserDirectory users, AgentTunnel tunnel, CancellationToken cancellationToken) =>
        {
            if (users.FindByToken(request) is not { } user)
            {
                return Task.FromResult(SignInRequired());
            }

            // Stands in for the text-to-SQL service: the question itself is the SQL of a custom
            // Summary query.
            var query = new EnterpriseReadQuery
            {
                TenantId = user.TenantId,
                MetricId = "talk-to-database",
                SqlText = question.QuestionText,
                ResultShape = "Summary",
                DisplayName = question.QuestionText,
                Parameters = new Dictionary<string, string> { ["custom_metric"] = "true" }
            };
            return tunnel.SendAsync(
                new AgentDataRequest { TenantId = user.TenantId, Query = query },
                response => response.ErrorMessage is not null
                    ? Problem(StatusCodes.Status400BadRequest, response.ErrorMessage)
                    : Results.Ok(ToAnswer(response.Metrics.SelectMany(metric => metric.SummaryRows).ToArray())),
                cancellationToken);
        });
    }

    private static TalkToDatabaseAnswerResponse ToAnswer(IReadOnlyList<SummaryRow> rows) =>
        new() { Answer = $"{rows.Count} rows", Rows = rows };

    private static IResult SignInRequired() =>
        Problem(StatusCodes.Status401Unauthorized, $"Sign in is required: send a valid {UserDirectory.AccessTokenHeader} header.");

    /// <summary>
    /// An error answer of the contract: the status code and {"detail": "…"}.
    /// </summary>
    internal static IResult Problem(int statusCode, string detail) => Results.Problem(detail: detail, statusCode: statusCode);

    private sealed record AgentConnectRequest(string TenantId, string AgentId);

    private sealed record SignInRequest(string UserName, string Password);

    private sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword, string ConfirmNewPassword);

    private sealed record TalkToDatabaseQuestion(string DashboardRole, string QuestionText);
}
