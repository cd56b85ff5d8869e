/*
 * Every call builds its address from ControlPlaneUrl, adding the escaped AgentId for the per-agent
 * calls. Any non-success status throws HttpRequestException through EnsureSuccessStatusCode, and
 * all three calls share one HttpClient.
 */
using System.Net;
using System.Net.Http.Json;
using BelroRen.Agent.Configuration;
using BelroRen.Shared.Integration;
using Microsoft.Extensions.Options;

namespace BelroRen.Agent.Services;

/// <summary>
/// The agent tunnel over HTTP: connect, long-poll for the next request, post each response, all
/// relative to AgentOptions.ControlPlaneUrl.
/// </summary>
internal sealed class HttpOutboundTunnelClient : IOutboundTunnelClient
{
    private readonly HttpClient httpClient;
    private readonly IOptions<AgentOptions> options;

    public HttpOutboundTunnelClient(HttpClient httpClient, IOptions<AgentOptions> options)
    {
        this.httpClient = httpClient;
        this.options = options;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        var agentOptions = options.Value;
        // PostAsJsonAsync uses web JSON defaults, so the body carries camel-cased tenantId and
        // agentId.
        using var response = await httpClient.PostAsJsonAsync(
            BuildUri("api/v1/agents/connect"),
            new { agentOptions.TenantId, agentOptions.AgentId },
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<AgentDataRequest?> ReceiveRequestAsync(CancellationToken cancellationToken)
    {
        using var response = await httpClient.GetAsync(BuildAgentUri("requests/next"), cancellationToken);
        response.EnsureSuccessStatusCode();
        // A 204 passes EnsureSuccessStatusCode, so this check is what turns an empty poll into
        // null; any other success body is read as a request.
        return response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await response.Content.ReadFromJsonAsync<AgentDataRequest>(cancellationToken);
    }

    public async Task SendResponseAsync(AgentDataResponse response, CancellationToken cancellationToken)
    {
        using var httpResponse = await httpClient.PostAsJsonAsync(BuildAgentUri("responses"), response, cancellationToken);
        httpResponse.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Escaping keeps the id to one path segment, so agent 7 becomes agent%207 and a/b becomes
    /// a%2Fb.
    /// </summary>
    private Uri BuildAgentUri(string path) => BuildUri($"api/v1/agents/{Uri.EscapeDataString(options.Value.AgentId)}/{path}");

    /// <summary>
    /// Relative resolution drops the base's last path segment unless the base ends in a slash, and
    /// a ControlPlaneUrl that is not absolute throws UriFormatException.
    /// </summary>
    private Uri BuildUri(string path) => new(new Uri(options.Value.ControlPlaneUrl, UriKind.Absolute), path);
}
