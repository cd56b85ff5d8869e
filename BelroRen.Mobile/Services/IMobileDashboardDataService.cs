/*
 * Defines how the mobile app fetches all of its dashboard data as one DashboardBundle.
 */
using BelroRen.Shared.Metrics;

namespace BelroRen.Mobile.Services;

public interface IMobileDashboardDataService
{
    Task<DashboardBundle> GetDashboardBundleAsync(CancellationToken cancellationToken = default);
}
