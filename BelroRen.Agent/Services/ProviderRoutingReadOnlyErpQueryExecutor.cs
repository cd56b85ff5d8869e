/*
 * Routes a read-only ERP query to the provider-specific executor that matches the provider of the
 * query's resolved connection profile. The constructor indexes the injected executors by provider
 * name. Each call then resolves the profile, picks the executor and passes the query and profile
 * on, so executors never resolve profiles themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Metrics;

namespace BelroRen.Agent.Services;

/// <summary>
/// Agent query executor kompozytowy: rozstrzyga profil ERP i deleguje do implementacji specyficznej dla providera.
/// </summary>
internal sealed class ProviderRoutingReadOnlyErpQueryExecutor : IReadOnlyErpQueryExecutor
{
    private readonly AgentConnectionProfileResolver connectionProfileResolver;
    private readonly IReadOnlyDictionary<string, IProviderReadOnlyErpQueryExecutor> executorsByProvider;

    /// <summary>
    /// Tworzy nowy router wykonawczy agenta.
    /// </summary>
    /// <param name="connectionProfileResolver">Resolver aktywnego profilu agenta.</param>
    /// <param name="executors">Dostępne implementacje ADO.NET wspierających providerów ERP.</param>
    public ProviderRoutingReadOnlyErpQueryExecutor(
        AgentConnectionProfileResolver connectionProfileResolver,
        IEnumerable<IProviderReadOnlyErpQueryExecutor> executors)
    {
        this.connectionProfileResolver = connectionProfileResolver;
        // The keys ignore case, so profile provider names match regardless of casing; two
        // executors whose names differ only in case make ToDictionary throw during construction.
        executorsByProvider = executors.ToDictionary(executor => executor.ProviderName, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<KpiMetricSnapshot>> ExecuteAsync(EnterpriseReadQuery query, CancellationToken cancellationToken)
    {
        var profile = connectionProfileResolver.Resolve(query);
        // An unknown provider fails here, before any executor or database work starts.
        if (!executorsByProvider.TryGetValue(profile.Provider, out var executor))
        {
            // The list is sorted so the error text stays stable regardless of collection order.
            var supportedProviders = string.Join(", ", DatabaseProviderNames.SupportedProviders.OrderBy(provider => provider));
            throw new InvalidOperationException($"Provider '{profile.Provider}' is not supported by the agent. Supported providers: {supportedProviders}.");
        }

        return await executor.ExecuteAsync(query, profile, cancellationToken);
    }
}
