/*
 * One tenant's reading of one metric as an init-only record: decimal value, unit, trend and status
 * text, last update time, and series points and summary rows that start empty.
 */
namespace BelroRen.Shared.Metrics;

public sealed record KpiMetricSnapshot
{
    public string TenantId { get; init; } = string.Empty;
    public string MetricId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public decimal Value { get; init; }
    public string Unit { get; init; } = string.Empty;
    public string TrendDirection { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset LastUpdatedUtc { get; init; }
    public IReadOnlyList<TimeSeriesPoint> Series { get; init; } = [];
    public IReadOnlyList<SummaryRow> SummaryRows { get; init; } = [];
}
