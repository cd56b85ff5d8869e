/*
 * Holds an immutable record of a dashboard widget's metric detail, whose optional indices resolve
 * into the selected summary row or series point.
 */
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Metrics;

namespace BelroRen.Mobile.Rendering;

/// <summary>
/// Contexte immuable du détail d'un indicateur du tableau de bord.
/// </summary>
public sealed record DashboardMetricDetailContext(
    string DashboardRole,
    WidgetDefinition Widget,
    KpiMetricSnapshot Metric,
    int? RowIndex = null,
    int? SeriesIndex = null,
    string? InitialQuestion = null)
{
    /// <summary>
    /// Yields null when RowIndex is null, negative or past the end, so RowIndex 3 with three rows
    /// gives null.
    /// </summary>
    public SummaryRow? SelectedRow => RowIndex is >= 0 && RowIndex.Value < Metric.SummaryRows.Count
        ? Metric.SummaryRows[RowIndex.Value]
        : null;

    /// <summary>
    /// Applies the same bounds rule to Metric.Series.
    /// </summary>
    public TimeSeriesPoint? SelectedSeriesPoint => SeriesIndex is >= 0 && SeriesIndex.Value < Metric.Series.Count
        ? Metric.Series[SeriesIndex.Value]
        : null;
}
