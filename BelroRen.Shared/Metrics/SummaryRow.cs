/*
 * A labelled summary row with its value and status as text and named cells, empty by default.
 */
namespace BelroRen.Shared.Metrics;

public sealed record SummaryRow
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> Cells { get; init; } = new Dictionary<string, string>();
}
