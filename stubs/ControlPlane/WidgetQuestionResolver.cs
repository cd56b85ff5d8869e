using BelroRen.Shared.Metadata;
using BelroRen.Shared.Metrics;

namespace BelroRen.Stubs.ControlPlane;

/// <summary>
/// Answers a widget question from the widget's metric: a question that names the label of a summary
/// row or series point gets the metric with only that row or point, any other the whole metric.
/// </summary>
internal static class WidgetQuestionResolver
{
    public static WidgetQuestionResponse Resolve(WidgetQuestionRequest question, WidgetDefinition widget, KpiMetricSnapshot metric)
    {
        var row = metric.SummaryRows.FirstOrDefault(row => Names(question, row.Label));
        var point = row is null ? metric.Series.FirstOrDefault(point => Names(question, point.Label)) : null;
        var label = row?.Label ?? point?.Label;
        return new WidgetQuestionResponse
        {
            DashboardRole = question.DashboardRole,
            QuestionText = question.QuestionText,
            Metric = row is not null ? metric with { SummaryRows = [row] }
                : point is not null ? metric with { Series = [point] }
                : metric,
            Matched = label is not null,
            ResolutionMessage = label is not null
                ? $"Showing {label} from {widget.Title}."
                : $"No row or point of {widget.Title} is named in the question, so the whole widget is shown.",
            Suggestions = Suggest(widget, metric)
        };
    }

    private static bool Names(WidgetQuestionRequest question, string label) =>
        !string.IsNullOrWhiteSpace(label) && question.QuestionText.Contains(label, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The widget's example questions, then the first filter field's prefix with each row or point label.
    /// </summary>
    private static IReadOnlyList<WidgetQuestionSuggestion> Suggest(WidgetDefinition widget, KpiMetricSnapshot metric)
    {
        var examples = widget.Questioning?.ExampleQuestions
            .Select(text => new WidgetQuestionSuggestion { Text = text, Category = "Example" }) ?? [];
        var labels = widget.Questioning?.AllowedFilterFields.FirstOrDefault() is { } field
            ? metric.SummaryRows.Select(row => row.Label).Concat(metric.Series.Select(point => point.Label))
                .Select(label => new WidgetQuestionSuggestion { Text = $"{field.SuggestionPrefix} {label}", Category = field.FieldName })
            : [];
        return examples.Concat(labels).ToArray();
    }
}
