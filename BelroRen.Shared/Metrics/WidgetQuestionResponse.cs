namespace BelroRen.Shared.Metrics;

/// <summary>
/// A widget's metric filtered by a question: Matched tells whether the question named a row or point.
/// </summary>
public sealed record WidgetQuestionResponse
{
    public string DashboardRole { get; init; } = string.Empty;
    public string QuestionText { get; init; } = string.Empty;
    public KpiMetricSnapshot Metric { get; init; } = new();
    public bool Matched { get; init; }
    public string ResolutionMessage { get; init; } = string.Empty;
    public IReadOnlyList<WidgetQuestionSuggestion> Suggestions { get; init; } = [];
}
