/*
 * A labelled, timestamped decimal value in a metric's series.
 */
namespace BelroRen.Shared.Metrics;

public sealed record TimeSeriesPoint
{
    public string Label { get; init; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; init; }
    public decimal Value { get; init; }
}
