/*
 * A filter field name for widget questions, plus its aliases and a suggestion prefix.
 */
namespace BelroRen.Shared.Metadata;

public sealed record WidgetQuestionFilterFieldDefinition
{
    public string FieldName { get; init; } = string.Empty;
    public IReadOnlyList<string> Aliases { get; init; } = [];
    public string SuggestionPrefix { get; init; } = string.Empty;
}
