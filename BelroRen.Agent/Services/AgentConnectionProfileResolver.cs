using BelroRen.Agent.Configuration;
using BelroRen.Shared.Integration;
using Microsoft.Extensions.Options;

namespace BelroRen.Agent.Services;

/// <summary>
/// Picks the database a query runs against: the tenant's configured connection when there is one,
/// otherwise the provider named by the scheme of the query's DataSource, with the server and
/// database from its parameters and the AdventureWorks connection string.
/// </summary>
internal sealed class AgentConnectionProfileResolver
{
    private const string SchemeSeparator = "://";
    private readonly IOptions<AgentOptions> options;

    public AgentConnectionProfileResolver(IOptions<AgentOptions> options)
    {
        this.options = options;
    }

    public ResolvedConnectionProfile Resolve(EnterpriseReadQuery query)
    {
        var agentOptions = options.Value;
        if (agentOptions.TenantConnections.TryGetValue(query.TenantId, out var connection))
        {
            return new ResolvedConnectionProfile(
                connection.Provider,
                connection.ConnectionString,
                connection.DataSource,
                connection.DatabaseName,
                connection.IntegratedSecurity);
        }

        var schemeLength = query.DataSource.IndexOf(SchemeSeparator, StringComparison.Ordinal);
        if (schemeLength <= 0)
        {
            throw new InvalidOperationException(
                $"Tenant '{query.TenantId}' has no configured connection and its query names no data source provider.");
        }

        // An unknown scheme is passed on as written, so the router's message names it.
        var scheme = query.DataSource[..schemeLength];
        var provider = DatabaseProviderNames.SupportedProviders
            .FirstOrDefault(name => name.Equals(scheme, StringComparison.OrdinalIgnoreCase)) ?? scheme;

        return new ResolvedConnectionProfile(
            provider,
            agentOptions.AdventureWorksConnectionString,
            query.Parameters.GetValueOrDefault("server", string.Empty),
            query.Parameters.GetValueOrDefault("database", string.Empty),
            IntegratedSecurity: false);
    }
}
