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

/// <summary>
/// Connection is opened outward from the agent; requests arrive and responses leave through this
/// tunnel.
/// </summary>
public interface IOutboundTunnelClient
{
    Task ConnectAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Nullable result: a null means no request was produced by this receive.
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
/// One implementation per database provider, picked by ProviderName; unlike the public executor, it
/// takes an already resolved connection profile.
/// </summary>
internal interface IProviderReadOnlyErpQueryExecutor
{
    string ProviderName { get; }

    Task<IReadOnlyList<KpiMetricSnapshot>> ExecuteAsync(
        EnterpriseReadQuery query,
        ResolvedConnectionProfile profile,
        CancellationToken cancellationToken);
}
