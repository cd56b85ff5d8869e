using System.Data.Common;
using BelroRen.Agent.Configuration;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Metrics;
using Microsoft.Extensions.Options;

namespace BelroRen.Agent.Services;

/// <summary>
/// Runs a guarded read-only query over an ADO.NET connection that the derived class creates.
/// </summary>
internal abstract class DbProviderReadOnlyErpQueryExecutor : IProviderReadOnlyErpQueryExecutor
{
    private readonly IOptions<AgentOptions> options;

    protected DbProviderReadOnlyErpQueryExecutor(IOptions<AgentOptions> options)
    {
        this.options = options;
    }

    public abstract string ProviderName { get; }

    protected abstract DbConnection CreateConnection(ResolvedConnectionProfile profile);

    public async Task<IReadOnlyList<KpiMetricSnapshot>> ExecuteAsync(
        EnterpriseReadQuery query,
        ResolvedConnectionProfile profile,
        CancellationToken cancellationToken)
    {
        // The guard runs before any connection is made, so a refused query never reaches the
        // database.
        ReadOnlyQueryGuard.Validate(query);

        await using var connection = CreateConnection(profile);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = query.SqlText;
        command.CommandTimeout = options.Value.QueryCommandTimeoutSeconds;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await ReadOnlyMetricResultReader.ReadAsync(reader, query, cancellationToken);
    }
}
