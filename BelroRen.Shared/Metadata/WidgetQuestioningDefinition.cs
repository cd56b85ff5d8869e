/*
 * A widget's questioning settings: allowed filter fields and example questions, both empty by
 * default.
 */
namespace BelroRen.Shared.Metadata;

public sealed record WidgetQuestioningDefinition
{
    public IReadOnlyList<WidgetQuestionFilterFieldDefinition> AllowedFilterFields { get; init; } = [];
    public IReadOnlyList<string> ExampleQuestions { get; init; } = [];
}
