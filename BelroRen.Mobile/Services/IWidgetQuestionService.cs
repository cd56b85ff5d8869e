/*
 * Defines how a question about one widget is resolved within a dashboard role.
 */
using BelroRen.Shared.Metrics;

namespace BelroRen.Mobile.Services;

public interface IWidgetQuestionService
{
    Task<WidgetQuestionResponse> ResolveAsync(
        string dashboardRole,
        string widgetId,
        string questionText,
        CancellationToken cancellationToken = default);
}
