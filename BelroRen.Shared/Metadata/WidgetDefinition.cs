/*
 * One widget in a LayoutGrid, with its identity, type and title, optional thresholds, theme and
 * questioning settings, and free-form properties.
 */
namespace BelroRen.Shared.Metadata;

public sealed record WidgetDefinition
{
    public string Id { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string DataEndpoint { get; init; } = string.Empty;
    public ThresholdSet? Thresholds { get; init; }
    public string? ColorTheme { get; init; }
    public WidgetQuestioningDefinition? Questioning { get; init; }
    public IReadOnlyList<GridColumnDefinition> Columns { get; init; } = [];
    /// <summary>
    /// The default dictionary ignores key case; a replacement assigned through init keeps whatever
    /// comparer it has.
    /// </summary>
    public IReadOnlyDictionary<string, string> Properties { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
