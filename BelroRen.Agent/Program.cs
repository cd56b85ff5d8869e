/*
 * Builds and runs the agent as a generic host. AddBelroRenAgent binds AgentOptions from
 * configuration and registers the executors, the connection resolver and the HTTP tunnel client as
 * singletons. It also adds the hosted service that RunAsync starts and keeps running until
 * shutdown.
 */
using BelroRen.Agent;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddBelroRenAgent(builder.Configuration);
await builder.Build().RunAsync();

namespace BelroRen.Agent
{
    using BelroRen.Agent.Configuration;
    using BelroRen.Agent.Services;
    using Microsoft.Extensions.Options;

    /// <summary>
    /// The agent's services as the start joins them.
    /// </summary>
    internal static class AgentServiceCollectionExtensions
    {
        public static IServiceCollection AddBelroRenAgent(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<AgentOptions>(configuration.GetSection(AgentOptions.SectionName));
            services.AddSingleton(TimeProvider.System);
            // Both executors are registered under one interface and the container keeps both, so
            // an IEnumerable of it yields the SQL Server one and then the SQLite one, while a
            // single resolve returns SQLite.
            services.AddSingleton<IProviderReadOnlyErpQueryExecutor, SqlServerReadOnlyErpQueryExecutor>();
            services.AddSingleton<IProviderReadOnlyErpQueryExecutor, SqliteReadOnlyErpQueryExecutor>();
            services.AddSingleton<AgentConnectionProfileResolver>();
            services.AddSingleton<IReadOnlyErpQueryExecutor, ProviderRoutingReadOnlyErpQueryExecutor>();
            services.AddSingleton<IOutboundTunnelClient>(provider => new HttpOutboundTunnelClient(
                new HttpClient(),
                provider.GetRequiredService<IOptions<AgentOptions>>()));
            services.AddHostedService<DataRequestProcessor>();
            return services;
        }
    }
}
