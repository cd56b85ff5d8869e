/*
 * Registers the application's three service implementations as singletons, so one instance of each
 * is shared for the container's lifetime, and returns the collection for chaining.
 */
using BelroRen.Application.Abstractions;
using BelroRen.Application.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BelroRen.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddBelroRenApplication(this IServiceCollection services)
    {
        services.AddSingleton<IDashboardDefinitionService, InMemoryDashboardDefinitionService>();
        services.AddSingleton<IMetricCatalogService, InMemoryMetricCatalogService>();
        services.AddSingleton<IAgentCommandService, AgentCommandService>();

        return services;
    }
}
