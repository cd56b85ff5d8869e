using System.Collections.Concurrent;
using System.Threading.Channels;
using BelroRen.Shared.Integration;

namespace BelroRen.Stubs.ControlPlane;

/// <summary>
/// The stand-in's side of the agent tunnel: one queue of requests per tenant, read by that tenant's
/// connected agents, and the callers waiting on each request's response.
/// </summary>
public sealed class AgentTunnel
{
    private static readonly TimeSpan ReceiveWait = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ResponseWait = TimeSpan.FromSeconds(60);

    private readonly ConcurrentDictionary<string, string> tenantByAgent = new();
    private readonly ConcurrentDictionary<string, Channel<AgentDataRequest>> requestsByTenant = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<AgentDataResponse>> waiters = new();

    public void Connect(string tenantId, string agentId) => tenantByAgent[agentId] = tenantId;

    public bool IsConnected(string agentId) => tenantByAgent.ContainsKey(agentId);

    public bool HasAgent(string tenantId) => tenantByAgent.Values.Contains(tenantId, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The next request for the agent's tenant, or null when none came within the wait.
    /// </summary>
    public async Task<AgentDataRequest?> ReceiveAsync(string agentId, CancellationToken cancellationToken)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(ReceiveWait);
        try
        {
            return await Requests(tenantByAgent[agentId]).Reader.ReadAsync(wait.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Complete(AgentDataResponse response)
    {
        if (waiters.TryRemove(response.RequestId, out var waiter))
        {
            waiter.TrySetResult(response);
        }
    }

    /// <summary>
    /// Queues the request for its tenant's agent and answers with what <paramref name="answer"/>
    /// makes of the response: 404 when no agent of the tenant connected, 504 when none came in time.
    /// </summary>
    public async Task<IResult> SendAsync(AgentDataRequest request, Func<AgentDataResponse, IResult> answer, CancellationToken cancellationToken)
    {
        if (!HasAgent(request.TenantId))
        {
            return ControlPlaneApp.Problem(StatusCodes.Status404NotFound, $"No agent of tenant '{request.TenantId}' has connected.");
        }

        var waiter = new TaskCompletionSource<AgentDataResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiters[request.RequestId] = waiter;
        try
        {
            await Requests(request.TenantId).Writer.WriteAsync(request, cancellationToken);
            return answer(await waiter.Task.WaitAsync(ResponseWait, cancellationToken));
        }
        catch (TimeoutException)
        {
            return ControlPlaneApp.Problem(StatusCodes.Status504GatewayTimeout, "The tenant's agent did not answer in time.");
        }
        finally
        {
            waiters.TryRemove(request.RequestId, out _);
        }
    }

    private Channel<AgentDataRequest> Requests(string tenantId) =>
        requestsByTenant.GetOrAdd(tenantId, _ => Channel.CreateUnbounded<AgentDataRequest>());
}
