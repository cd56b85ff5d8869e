/*
 * Turns dashboard metric values, trend labels, timestamps and status strings into display text and
 * colours for the mobile UI. Each method is a static, stateless pure function, so callers can use
 * them in any order. The three status colour methods share one matching rule, so a status gets its
 * text, background and border colours from the same row.
 */
using Microsoft.Maui.Graphics;
using BelroRen.Shared.Metrics;

namespace BelroRen.Mobile.Rendering;

internal static class DashboardMetricDisplayFormatter
{
    public static string FormatMetricValue(KpiMetricSnapshot metric) => FormatValue(metric.Value, metric.Unit);

    public static string FormatValue(decimal value, string unit)
    {
        // The unit check ignores case, so "DAYS" and "%" both get one decimal place, for example
        // 12.34 becomes "12.3"; the current culture sets the decimal separator.
        if (string.Equals(unit, "%", StringComparison.OrdinalIgnoreCase)
            || string.Equals(unit, "days", StringComparison.OrdinalIgnoreCase))
        {
            return value.ToString("0.0");
        }

        if (string.Equals(unit, "USD", StringComparison.OrdinalIgnoreCase))
        {
            // "N0" rounds to a whole number with group separators, so 1234.56 USD becomes "1,235"
            // under en-US.
            return value.ToString("N0");
        }

        // Any other unit, including null, is rounded to a whole number without separators.
        return value.ToString("0");
    }

    public static string GetTrendText(KpiMetricSnapshot metric)
    {
        // A null metric, or a blank trend, shows "Stable" rather than throwing.
        return string.IsNullOrWhiteSpace(metric?.TrendDirection) ? "Stable" : metric.TrendDirection!;
    }

    public static string FormatTimestamp(DateTimeOffset timestamp)
        => timestamp.ToLocalTime().ToString("MMM d, yyyy h:mm tt");

    public static string FormatPointTimestamp(TimeSeriesPoint point)
        => point.TimestampUtc == default ? "No timestamp recorded" : FormatTimestamp(point.TimestampUtc);

    public static string GetStatusDisplay(string status)
        => string.IsNullOrWhiteSpace(status) ? "Observed" : status;

    /// <summary>
    /// The match is exact and case-sensitive, so "critical" or null falls to the last, non-alert
    /// colour.
    /// </summary>
    public static Color ResolveStatusColor(string? status)
        => status switch
        {
            "Critical" => Color.FromArgb("#B42318"),
            "Warning" => Color.FromArgb("#B54708"),
            _ => Color.FromArgb("#027A48")
        };

    public static Color ResolveStatusBackground(string? status)
        => status switch
        {
            "Critical" => Color.FromArgb("#FFF2F0"),
            "Warning" => Color.FromArgb("#FFF8E8"),
            _ => Color.FromArgb("#EFFCF6")
        };

    public static Color ResolveStatusBorder(string? status)
        => status switch
        {
            "Critical" => Color.FromArgb("#FECDCA"),
            "Warning" => Color.FromArgb("#FEDF89"),
            _ => Color.FromArgb("#ABEFC6")
        };
}
