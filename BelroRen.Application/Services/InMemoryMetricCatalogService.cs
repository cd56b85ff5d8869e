/*
 * Answers metric lookups from a hard-coded seed table that is rebuilt on every call and stamped
 * with the requesting tenant's id. Requested ids are deduplicated case-insensitively and resolved
 * in first-seen order. Ids missing from the table get a placeholder snapshot instead of an error.
 * Seed entries are built with two helpers: one turns label/value/status tuples into summary rows,
 * and the other lays a value sequence out backwards in time at a fixed day step. The work runs
 * synchronously and is returned as an already-completed task, and the cancellation token is never
 * read.
 */
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Metrics;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Services;

/// <summary>
/// Has no fields, so nothing carries over between calls, and every timestamp in a result reflects
/// the moment of that call.
/// </summary>
public sealed class InMemoryMetricCatalogService : IMetricCatalogService
{
    /// <summary>
    /// Returns one snapshot per distinct id, so the result can be shorter than the input but never
    /// longer. An empty id sequence gives an empty array. A null sequence makes Distinct throw
    /// ArgumentNullException, and a null tenantContext fails when TenantId is read.
    /// </summary>
    public Task<IReadOnlyList<KpiMetricSnapshot>> GetMetricsAsync(
        TenantContext tenantContext,
        IEnumerable<string> metricIds,
        CancellationToken cancellationToken)
    {
        // The whole table is built before any id is examined, so even an empty request creates all
        // sixteen seed snapshots.
        var lookup = CreateSeedMetrics(tenantContext.TenantId);
        // Distinct and the dictionary both ignore case, and each keeps the first spelling it
        // meets. For example, ["Finance/Revenue-MTD", "finance/revenue-mtd", "x"] yields two
        // items. The first is the seeded revenue snapshot, whose MetricId is the seed's lowercase
        // "finance/revenue-mtd" rather than the caller's casing. The second is a fallback whose
        // MetricId and DisplayName are exactly "x".
        var items = metricIds
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(metricId => lookup.TryGetValue(metricId, out var item) ? item : BuildFallbackMetric(tenantContext.TenantId, metricId))
            .ToArray();

        // The array is handed back as the read-only list type, and the task is already complete
        // when the caller receives it.
        return Task.FromResult<IReadOnlyList<KpiMetricSnapshot>>(items);
    }

    /// <summary>
    /// Each key repeats the MetricId of its entry. Six entries carry a time series whose last point
    /// equals the entry's Value, for example 88.6 for overall equipment effectiveness. Four entries
    /// carry summary rows instead.
    /// </summary>
    private static Dictionary<string, KpiMetricSnapshot> CreateSeedMetrics(string tenantId)
    {
        // A single captured instant keeps every seed snapshot's LastUpdatedUtc, and every series
        // point derived from it, aligned to the same moment.
        var now = DateTimeOffset.UtcNow;
        // The case-insensitive comparer must match the one Distinct uses above. With an ordinal
        // dictionary, an id like "Finance/Revenue-MTD" would survive deduplication but miss the
        // lookup and fall back to a placeholder.
        return new Dictionary<string, KpiMetricSnapshot>(StringComparer.OrdinalIgnoreCase)
        {
            ["manufacturing/oee-overall"] = new()
            {
                TenantId = tenantId,
                MetricId = "manufacturing/oee-overall",
                DisplayName = "Overall Equipment Effectiveness",
                Value = 88.6m,
                Unit = "%",
                TrendDirection = "Up",
                Status = "Warning",
                LastUpdatedUtc = now,
                Series = BuildSeries(now, "W", 7, 81.2m, 82.7m, 84.1m, 85.4m, 87.1m, 88.6m)
            },
            ["manufacturing/scrap-rate-trend"] = new()
            {
                TenantId = tenantId,
                MetricId = "manufacturing/scrap-rate-trend",
                DisplayName = "Weekly Scrap Rate",
                Value = 2.4m,
                Unit = "%",
                TrendDirection = "Down",
                Status = "Optimal",
                LastUpdatedUtc = now,
                Series = BuildSeries(now, "W", 7, 4.8m, 4.1m, 3.7m, 3.1m, 2.8m, 2.4m)
            },
            ["manufacturing/downtime-minutes"] = new()
            {
                TenantId = tenantId,
                MetricId = "manufacturing/downtime-minutes",
                DisplayName = "Downtime",
                Value = 38,
                Unit = "min",
                TrendDirection = "Down",
                Status = "Optimal",
                LastUpdatedUtc = now
            },
            ["inventory/critical-stockouts"] = new()
            {
                TenantId = tenantId,
                MetricId = "inventory/critical-stockouts",
                DisplayName = "Critical Stockouts",
                Value = 4,
                Unit = "items",
                TrendDirection = "Stable",
                Status = "Warning",
                LastUpdatedUtc = now,
                SummaryRows = BuildSummaryRows(
                    ("Touring Tire Tube / Paint", "Critical", "Critical"),
                    ("HL Mountain Rim / Main WH", "Critical", "Critical"),
                    ("Chain Lock / Assembly", "Replenishing", "Warning"),
                    ("Road Bottle Cage / Tool Crib", "Critical", "Critical"))
            },
            ["production/work-orders-due-today"] = new()
            {
                TenantId = tenantId,
                MetricId = "production/work-orders-due-today",
                DisplayName = "Work Orders Due Today",
                Value = 11,
                Unit = "orders",
                TrendDirection = "Down",
                Status = "Warning",
                LastUpdatedUtc = now
            },
            ["purchasing/vendor-on-time-rate"] = new()
            {
                TenantId = tenantId,
                MetricId = "purchasing/vendor-on-time-rate",
                DisplayName = "Vendor On-Time Delivery",
                Value = 91.7m,
                Unit = "%",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now
            },
            ["production/output-trend"] = new()
            {
                TenantId = tenantId,
                MetricId = "production/output-trend",
                DisplayName = "Monthly Production Output",
                Value = 18240,
                Unit = "units",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now,
                Series = BuildSeries(now, "M", 30, 14250m, 15140m, 15980m, 16720m, 17410m, 18240m)
            },
            ["warehouse/low-stock-items"] = new()
            {
                TenantId = tenantId,
                MetricId = "warehouse/low-stock-items",
                DisplayName = "Low Stock Watchlist",
                Value = 5,
                Unit = "items",
                TrendDirection = "Stable",
                Status = "Warning",
                LastUpdatedUtc = now,
                SummaryRows = BuildSummaryRows(
                    ("HL Road Frame", "12 on hand", "Warning"),
                    ("Mountain Bottle Cage", "7 on hand", "Critical"),
                    ("Touring Front Wheel", "9 on hand", "Critical"),
                    ("Chainring Bolt", "14 on hand", "Warning"))
            },
            ["finance/revenue-mtd"] = new()
            {
                TenantId = tenantId,
                MetricId = "finance/revenue-mtd",
                DisplayName = "Revenue Month to Date",
                Value = 1384200m,
                Unit = "USD",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now
            },
            ["finance/gross-margin-pct"] = new()
            {
                TenantId = tenantId,
                MetricId = "finance/gross-margin-pct",
                DisplayName = "Gross Margin %",
                Value = 29.4m,
                Unit = "%",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now,
                Series = BuildSeries(now, "M", 30, 24.8m, 25.6m, 26.9m, 27.8m, 28.6m, 29.4m)
            },
            ["finance/dso-trend"] = new()
            {
                TenantId = tenantId,
                MetricId = "finance/dso-trend",
                DisplayName = "Days Sales Outstanding",
                Value = 34,
                Unit = "days",
                TrendDirection = "Down",
                Status = "Optimal",
                LastUpdatedUtc = now,
                Series = BuildSeries(now, "W", 7, 43m, 41m, 39m, 37m, 35m, 34m)
            },
            ["sales/average-order-value"] = new()
            {
                TenantId = tenantId,
                MetricId = "sales/average-order-value",
                DisplayName = "Average Order Value",
                Value = 2780m,
                Unit = "USD",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now
            },
            ["purchasing/spend-trend"] = new()
            {
                TenantId = tenantId,
                MetricId = "purchasing/spend-trend",
                DisplayName = "Purchase Spend Trend",
                Value = 482300m,
                Unit = "USD",
                TrendDirection = "Up",
                Status = "Warning",
                LastUpdatedUtc = now,
                Series = BuildSeries(now, "M", 30, 361200m, 389450m, 412380m, 438900m, 461110m, 482300m)
            },
            ["hr/active-headcount"] = new()
            {
                TenantId = tenantId,
                MetricId = "hr/active-headcount",
                DisplayName = "Active Headcount",
                Value = 290,
                Unit = "employees",
                TrendDirection = "Stable",
                Status = "Optimal",
                LastUpdatedUtc = now
            },
            ["sales/top-customers"] = new()
            {
                TenantId = tenantId,
                MetricId = "sales/top-customers",
                DisplayName = "Top Customers",
                Value = 5,
                Unit = "customers",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now,
                SummaryRows = BuildSummaryRows(
                    ("Customer 11091", "$248K", "Tier 1"),
                    ("Customer 11003", "$226K", "Tier 1"),
                    ("Customer 11078", "$214K", "Tier 1"),
                    ("Customer 11019", "$176K", "Tier 2"))
            },
            ["sales/by-territory"] = new()
            {
                TenantId = tenantId,
                MetricId = "sales/by-territory",
                DisplayName = "Sales by Territory",
                Value = 4,
                Unit = "territories",
                TrendDirection = "Up",
                Status = "Optimal",
                LastUpdatedUtc = now,
                SummaryRows = BuildSummaryRows(
                    ("Northwest", "$522K / Up", "Optimal"),
                    ("Canada", "$478K / Up", "Optimal"),
                    ("Southwest", "$441K / Flat", "Warning"),
                    ("France", "$396K / Down", "Critical"))
            }
        };
    }

    /// <summary>
    /// Builds the snapshot for ids that are not seeded. It echoes the id as its display name, with
    /// value 0, an empty unit and status "Unknown". TrendDirection, Series and SummaryRows are not
    /// set here. Its timestamp is read separately, so it can differ slightly from the seed entries
    /// in the same result.
    /// </summary>
    private static KpiMetricSnapshot BuildFallbackMetric(string tenantId, string metricId) =>
        new()
        {
            TenantId = tenantId,
            MetricId = metricId,
            DisplayName = metricId,
            Value = 0,
            Unit = string.Empty,
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            Status = "Unknown"
        };

    /// <summary>
    /// Maps each tuple to a row with the same three strings stored twice: once as properties and
    /// once in a Cells dictionary keyed "Label", "Value" and "Status". For example, ("HL Road
    /// Frame", "12 on hand", "Warning") gives Cells["Value"] = "12 on hand". Passing no tuples
    /// yields an empty array.
    /// </summary>
    private static IReadOnlyList<SummaryRow> BuildSummaryRows(params (string Label, string Value, string Status)[] rows) =>
        rows.Select(row => new SummaryRow
        {
            Label = row.Label,
            Value = row.Value,
            Status = row.Status,
            Cells = new Dictionary<string, string>
            {
                ["Label"] = row.Label,
                ["Value"] = row.Value,
                ["Status"] = row.Status
            }
        }).ToArray();

    /// <summary>
    /// Orders points oldest to newest and labels them with the prefix plus a 1-based index. The
    /// offset is -(count - index) * stepDays, so with six values and stepDays 7, W1 falls 42 days
    /// before now and W6 falls 7 days before now. The newest point therefore sits one step before
    /// now, not at now. With "M" and 30 days, the series spans 180 to 30 days back.
    /// </summary>
    private static IReadOnlyList<TimeSeriesPoint> BuildSeries(DateTimeOffset now, string labelPrefix, int stepDays, params decimal[] values) =>
        values.Select((value, index) => new TimeSeriesPoint
        {
            Label = $"{labelPrefix}{index + 1}",
            TimestampUtc = now.AddDays(-(values.Length - index) * stepDays),
            Value = value
        }).ToArray();
}
