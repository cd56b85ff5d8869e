/*
 * A free-text question about one widget, found by id, on one role's dashboard.
 */
namespace BelroRen.Shared.Metrics;

public sealed record WidgetQuestionRequest
{
    public string DashboardRole { get; init; } = string.Empty;
    public string WidgetId { get; init; } = string.Empty;
    public string QuestionText { get; init; } = string.Empty;
}
