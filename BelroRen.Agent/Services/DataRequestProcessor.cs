/*
 * Declares the tunnel and query-executor contracts and the background loop that ties them
 * together. The loop connects, then takes requests one at a time, passes each request's query to
 * the executor and sends back a response carrying the same request and tenant ids. Each response
 * is sent before the next receive, so answers leave in the order their requests arrived. The
 * provider-level contract adds a provider name and a resolved connection profile, which the SQL
 * Server and SQLite executors build on.
 */
using BelroRen.Agent.Configuration;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Metrics;
using System.Data.Common;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Npgsql;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Agent.Services;

public interface IOutboundTunnelClient
{
    Task ConnectAsync(CancellationToken cancellationToken);
    /// <summary>
    /// A null result is skipped by the loop and the same connection keeps receiving.
    /// </summary>
    Task<AgentDataRequest?> ReceiveRequestAsync(CancellationToken cancellationToken);
    Task SendResponseAsync(AgentDataResponse response, CancellationToken cancellationToken);
}

public interface IReadOnlyErpQueryExecutor
{
    Task<IReadOnlyList<KpiMetricSnapshot>> ExecuteAsync(
        EnterpriseReadQuery query,
        CancellationToken cancellationToken);
}

/// <summary>
/// Per-provider variant: unlike the public executor it is handed the connection profile to run
/// against.
/// </summary>
internal interface IProviderReadOnlyErpQueryExecutor
{
    string ProviderName { get; }

    Task<IReadOnlyList<KpiMetricSnapshot>> ExecuteAsync(
        EnterpriseReadQuery query,
        ResolvedConnectionProfile profile,
        CancellationToken cancellationToken);
}

/// <summary>
/// The agent's request loop: connects out through the tunnel, runs each request it receives and
/// sends the answer back. A failed query is answered with its error; a failed connect, receive or
/// send waits and connects again, the delay growing by the backoff multiplier up to the maximum and
/// starting over after a good connect.
/// </summary>
internal sealed class DataRequestProcessor : BackgroundService
{
    private readonly IOutboundTunnelClient tunnelClient;
    private readonly IReadOnlyErpQueryExecutor queryExecutor;
    private readonly IOptions<AgentOptions> options;
    /// <summary>
    /// Drives only the reconnect delay.
    /// </summary>
    private readonly TimeProvider timeProvider;
    private readonly ILogger<DataRequestProcessor> logger;

    public DataRequestProcessor(
        IOutboundTunnelClient tunnelClient,
        IReadOnlyErpQueryExecutor queryExecutor,
        IOptions<AgentOptions> options,
        TimeProvider timeProvider,
        ILogger<DataRequestProcessor> logger)
    {
        this.tunnelClient = tunnelClient;
        this.queryExecutor = queryExecutor;
        this.options = options;
        this.timeProvider = timeProvider;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Options are read once here and the same values serve every reconnect for the life of
        // this run.
        var agentOptions = options.Value;
        var reconnectDelaySeconds = agentOptions.InitialReconnectDelaySeconds;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await tunnelClient.ConnectAsync(stoppingToken);
                logger.LogInformation("Agent {AgentId} connected to {ControlPlaneUrl}.", agentOptions.AgentId, agentOptions.ControlPlaneUrl);
                // The reset happens as soon as ConnectAsync returns, so a tunnel that drops right
                // after connecting waits only the initial delay again.
                reconnectDelaySeconds = agentOptions.InitialReconnectDelaySeconds;
                // This loop leaves only by an exception, which is how a dropped tunnel reaches the
                // reconnect handler below.
                while (true)
                {
                    var request = await tunnelClient.ReceiveRequestAsync(stoppingToken);
                    if (request is null)
                    {
                        continue;
                    }

                    // ProcessAsync turns query errors into an error response, so a bad query does
                    // not tear down the tunnel.
                    var response = await ProcessAsync(request, stoppingToken);
                    await tunnelClient.SendResponseAsync(response, stoppingToken);
                }
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter on this handler lets an exception raised after shutdown is requested
                // leave the method instead of being logged and retried.
                logger.LogWarning("Tunnel failed ({Message}); connecting again in {Delay} s.", exception.Message, reconnectDelaySeconds);
                // If shutdown is requested during the wait, Task.Delay throws and ExecuteAsync
                // ends.
                await Task.Delay(TimeSpan.FromSeconds(reconnectDelaySeconds), timeProvider, stoppingToken);
                // Example with multiplier 2 and maximum 30: a delay of 16 becomes 30, not 32, and
                // stays 30 until a connect succeeds.
                reconnectDelaySeconds = Math.Min(
                    reconnectDelaySeconds * agentOptions.ReconnectBackoffMultiplier,
                    agentOptions.MaxReconnectDelaySeconds);
            }
        }
    }

    /// <summary>
    /// The ids are copied from the request before the query runs, so the error response and the
    /// result response both match the request.
    /// </summary>
    private async Task<AgentDataResponse> ProcessAsync(AgentDataRequest request, CancellationToken cancellationToken)
    {
        var response = new AgentDataResponse
        {
            RequestId = request.RequestId,
            TenantId = request.TenantId,
            AgentId = options.Value.AgentId
        };

        try
        {
            // The with expression copies the response, setting Metrics on success or only
            // ErrorMessage on failure.
            return response with { Metrics = await queryExecutor.ExecuteAsync(request.Query, cancellationToken) };
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // During shutdown the filter lets the exception through, and the outer loop's filter
            // lets it end the service.
            logger.LogWarning("Request {RequestId} failed: {Message}", request.RequestId, exception.Message);
            return response with { ErrorMessage = exception.Message };
        }
    }
}
