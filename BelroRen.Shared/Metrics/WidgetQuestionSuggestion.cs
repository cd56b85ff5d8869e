/*
 * A suggested question and its category: "Example" or a filter field's name.
 */
namespace BelroRen.Shared.Metrics;

public sealed record WidgetQuestionSuggestion
{
    public string Text { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
}
