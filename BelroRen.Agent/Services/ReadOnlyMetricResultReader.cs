/*
 * Turns the rows of an already executed database reader into one KPI snapshot, picking a reader
 * routine by metric id or, when the query's "custom_metric" parameter is "true", by the query's
 * result shape. Each routine walks the reader forward, pulls cells through the shared null- and
 * range-tolerant helpers ReadDecimal, ReadText and ReadLabel, and rates the result as Critical,
 * Warning or Optimal. Built-in metrics carry fixed names, units and thresholds. Custom metrics
 * take theirs from the query, or from a target cell found in the row. Since all routines consume
 * the same forward-only reader, only one may run per reader.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using BelroRen.Shared.Integration;
using BelroRen.Shared.Metrics;

namespace BelroRen.Agent.Services;

internal static class ReadOnlyMetricResultReader
{
    /// <summary>
    /// Returns a list holding exactly one snapshot. Unknown metric ids do not fail: they go to
    /// ReadFallbackMetricAsync with status Unknown. The custom flag is checked first, so a custom
    /// query that reuses a built-in id still takes the custom path.
    /// </summary>
    public static async Task<IReadOnlyList<KpiMetricSnapshot>> ReadAsync(DbDataReader reader, EnterpriseReadQuery query, CancellationToken cancellationToken)
    {
        if (query.Parameters.TryGetValue("custom_metric", out var customMetricValue)
            && customMetricValue.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            var customMetric = await ReadCustomMetricAsync(reader, query, cancellationToken);
            return [customMetric];
        }

        // Each arm fixes the column layout the query must return: scalar arms read column 0 of the
        // first row, series arms read label in column 0 and value in column 1, and list arms read
        // their own ordinals. Threshold pairs follow EvaluateStatus: for higher-is-better metrics
        // critical sits below warning, otherwise above it.
        var metric = query.MetricId switch
        {
            "manufacturing/oee-overall" => await ReadScalarMetricAsync(reader, query, "Overall Equipment Effectiveness", "%", higherIsBetter: true, criticalThreshold: 65m, warningThreshold: 80m, cancellationToken),
            "manufacturing/scrap-rate-trend" => await ReadSeriesMetricAsync(reader, query, "Weekly Scrap Rate", "%", higherIsBetter: false, criticalThreshold: 4m, warningThreshold: 2.5m, cancellationToken),
            "manufacturing/downtime-minutes" => await ReadScalarMetricAsync(reader, query, "Downtime Minutes", "min", higherIsBetter: false, criticalThreshold: 120m, warningThreshold: 60m, cancellationToken),
            "inventory/critical-stockouts" => await ReadInventoryStockoutsAsync(reader, query, cancellationToken),
            "production/work-orders-due-today" => await ReadScalarMetricAsync(reader, query, "Work Orders Due Today", "orders", higherIsBetter: false, criticalThreshold: 25m, warningThreshold: 15m, cancellationToken),
            "purchasing/vendor-on-time-rate" => await ReadScalarMetricAsync(reader, query, "Vendor Service Level", "%", higherIsBetter: true, criticalThreshold: 70m, warningThreshold: 85m, cancellationToken),
            "production/output-trend" => await ReadSeriesMetricAsync(reader, query, "Weekly Production Throughput", "work orders", higherIsBetter: true, criticalThreshold: 650m, warningThreshold: 725m, cancellationToken),
            "warehouse/low-stock-items" => await ReadLowStockItemsAsync(reader, query, cancellationToken),
            "finance/revenue-mtd" => await ReadScalarMetricAsync(reader, query, "Revenue Month to Date", "USD", higherIsBetter: true, criticalThreshold: 500_000m, warningThreshold: 1_000_000m, cancellationToken),
            "finance/gross-margin-pct" => await ReadScalarMetricAsync(reader, query, "Gross Margin %", "%", higherIsBetter: true, criticalThreshold: 18m, warningThreshold: 25m, cancellationToken),
            "finance/dso-trend" => await ReadSeriesMetricAsync(reader, query, "Days Sales Outstanding", "days", higherIsBetter: false, criticalThreshold: 45m, warningThreshold: 38m, cancellationToken),
            "sales/average-order-value" => await ReadScalarMetricAsync(reader, query, "Average Order Value", "USD", higherIsBetter: true, criticalThreshold: 1500m, warningThreshold: 2500m, cancellationToken),
            "purchasing/spend-trend" => await ReadSeriesMetricAsync(reader, query, "Purchase Spend Trend", "USD", higherIsBetter: true, criticalThreshold: 350_000m, warningThreshold: 425_000m, cancellationToken),
            "hr/active-headcount" => await ReadScalarMetricAsync(reader, query, "Active Headcount", "employees", higherIsBetter: true, criticalThreshold: 200m, warningThreshold: 260m, cancellationToken),
            "sales/top-customers" => await ReadTopCustomersAsync(reader, query, cancellationToken),
            "sales/by-territory" => await ReadSalesByTerritoryAsync(reader, query, cancellationToken),
            _ => await ReadFallbackMetricAsync(reader, query, cancellationToken)
        };

        return [metric];
    }

    /// <summary>
    /// Shapes other than exactly "Series" or "Summary" (case-sensitive), including null, fall to
    /// the scalar reader.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadCustomMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        return query.ResultShape switch
        {
            "Series" => await ReadCustomSeriesMetricAsync(reader, query, cancellationToken),
            "Summary" => await ReadCustomSummaryMetricAsync(reader, query, cancellationToken),
            _ => await ReadCustomScalarMetricAsync(reader, query, cancellationToken),
        };
    }

    /// <summary>
    /// Reads only the first row. With no row the value stays 0 and is still rated, so an empty
    /// result shows Critical for higher-is-better metrics and Optimal for the others.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadScalarMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        string displayName,
        string unit,
        bool higherIsBetter,
        decimal criticalThreshold,
        decimal warningThreshold,
        CancellationToken cancellationToken)
    {
        var value = 0m;
        if (await reader.ReadAsync(cancellationToken))
        {
            value = ReadDecimal(reader, 0);
        }

        // The trend is fixed at Stable because one value gives nothing to compare.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = displayName,
            Value = value,
            Unit = unit,
            TrendDirection = "Stable",
            Status = EvaluateStatus(value, higherIsBetter, criticalThreshold, warningThreshold),
            LastUpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Reads every row in the order the query returns it, so the query's ORDER BY decides which
    /// point counts as latest and which as first.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadSeriesMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        string displayName,
        string unit,
        bool higherIsBetter,
        decimal criticalThreshold,
        decimal warningThreshold,
        CancellationToken cancellationToken)
    {
        var series = new List<TimeSeriesPoint>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // All points get the read time as timestamp; only Label carries the period.
            series.Add(new TimeSeriesPoint
            {
                Label = ReadLabel(reader, 0),
                TimestampUtc = DateTimeOffset.UtcNow,
                Value = ReadDecimal(reader, 1)
            });
        }

        // Trend compares last against first and ignores the points between. Example: 3.1, 2.8, 3.4
        // gives latest 3.4, which is above 3.1, so Up; the snapshot's value and status come from
        // 3.4.
        var latestValue = series.Count == 0 ? 0m : series[^1].Value;
        var trendDirection = series.Count < 2
            ? "Stable"
            : latestValue.CompareTo(series[0].Value) switch
            {
                > 0 => "Up",
                < 0 => "Down",
                _ => "Stable"
            };

        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = displayName,
            Value = latestValue,
            Unit = unit,
            TrendDirection = trendDirection,
            Status = EvaluateStatus(latestValue, higherIsBetter, criticalThreshold, warningThreshold),
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            Series = series
        };
    }

    /// <summary>
    /// Expects columns 0 and 1 as two parts of the label, column 2 as the item status and column 3
    /// as a status text that falls back to column 2 when blank.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadInventoryStockoutsAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var rows = new List<SummaryRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var itemStatus = ReadText(reader, 2);
            var status = ReadText(reader, 3);
            if (string.IsNullOrWhiteSpace(status))
            {
                status = itemStatus;
            }

            // The displayed value is the status text while the row status is always column 2, so
            // overall severity depends on column 2 alone.
            rows.Add(new SummaryRow
            {
                Label = $"{ReadText(reader, 0)} / {ReadText(reader, 1)}",
                Value = status,
                Status = itemStatus
            });
        }

        // Value is the number of listed items. Any row whose column 2 reads Critical (any case)
        // makes the whole snapshot Critical; any other non-empty list is Warning and an empty one
        // Optimal.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = "Stockout Alerts",
            Value = rows.Count,
            Unit = "items",
            TrendDirection = "Stable",
            Status = rows.Any(row => row.Status.Equals("Critical", StringComparison.OrdinalIgnoreCase)) ? "Critical" : rows.Count > 0 ? "Warning" : "Optimal",
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SummaryRows = rows
        };
    }

    /// <summary>
    /// Expects item label in column 0, quantity in column 1 and reorder point in column 2; every
    /// returned row is treated as low stock.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadLowStockItemsAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var rows = new List<SummaryRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var quantity = ReadDecimal(reader, 1);
            var reorderPoint = ReadDecimal(reader, 2);
            // A row is Critical when quantity is at most half the reorder point. Example: quantity
            // 40 against reorder point 100 gives 40 <= 50, so Critical; quantity 60 gives Warning
            // and the text "60 / 100 safety".
            rows.Add(new SummaryRow
            {
                Label = ReadText(reader, 0),
                Value = string.Create(CultureInfo.InvariantCulture, $"{quantity:0} / {reorderPoint:0} safety"),
                Status = quantity <= reorderPoint * 0.5m ? "Critical" : "Warning"
            });
        }

        // Row statuses are set only to the exact strings above, so the plain equality check is
        // enough here.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = "Low Stock Watchlist",
            Value = rows.Count,
            Unit = "items",
            TrendDirection = "Stable",
            Status = rows.Any(row => row.Status == "Critical") ? "Critical" : rows.Count > 0 ? "Warning" : "Optimal",
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SummaryRows = rows
        };
    }

    /// <summary>
    /// Expects customer label in column 0 and an amount in column 1, formatted as invariant
    /// currency with no decimals.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadTopCustomersAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var rows = new List<SummaryRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // rows.Count is read before the row is added, so the first two rows are Optimal and
            // all later ones Warning; the ranking comes purely from query order.
            rows.Add(new SummaryRow
            {
                Label = ReadText(reader, 0),
                Value = ReadDecimal(reader, 1).ToString("C0", CultureInfo.InvariantCulture),
                Status = rows.Count < 2 ? "Optimal" : "Warning"
            });
        }

        // Status and trend are fixed; only the row count varies.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = "Top Customers",
            Value = rows.Count,
            Unit = "customers",
            TrendDirection = "Up",
            Status = "Optimal",
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SummaryRows = rows
        };
    }

    /// <summary>
    /// Expects territory label in column 0 and revenue in column 1.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadSalesByTerritoryAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var rows = new List<SummaryRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            var revenue = ReadDecimal(reader, 1);
            // Example: 450,000 is Optimal, 350,000 is Warning and 250,000 is Critical.
            rows.Add(new SummaryRow
            {
                Label = ReadText(reader, 0),
                Value = revenue.ToString("C0", CultureInfo.InvariantCulture),
                Status = revenue >= 400_000m ? "Optimal" : revenue >= 300_000m ? "Warning" : "Critical"
            });
        }

        // A Critical territory lowers the snapshot only to Warning, so this metric's overall
        // status is never Critical.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = "Sales by Territory",
            Value = rows.Count,
            Unit = "territories",
            TrendDirection = "Up",
            Status = rows.Any(row => row.Status == "Critical") ? "Warning" : "Optimal",
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SummaryRows = rows
        };
    }

    /// <summary>
    /// With three or more columns the third column is taken as the value, otherwise the first; a
    /// reader with no columns or no rows yields 0.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadFallbackMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var value = 0m;
        if (await reader.ReadAsync(cancellationToken))
        {
            value = reader.FieldCount > 2
                ? ReadDecimal(reader, 2)
                : reader.FieldCount > 0
                    ? ReadDecimal(reader, 0)
                    : 0m;
        }

        // No thresholds exist for unknown ids, so the status is Unknown and the id doubles as
        // display name.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = query.MetricId,
            Value = value,
            Unit = string.Empty,
            TrendDirection = "Stable",
            Status = "Unknown",
            LastUpdatedUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Reads only the first row. The value comes from a column named Value, else from a used/pool
    /// ratio, else from column 0, and every cell of the row is kept for the summary row.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadCustomScalarMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var value = 0m;
        var unit = query.Unit;
        IReadOnlyDictionary<string, string> cells = new Dictionary<string, string>();
        if (await reader.ReadAsync(cancellationToken))
        {
            cells = ReadCells(reader);
            if (TryReadByName(reader, "Value", out var valueOrdinal))
            {
                value = ReadDecimal(reader, valueOrdinal);
            }
            else if (TryReadRatioValue(reader, out var ratioValue))
            {
                value = ratioValue;
                // A ratio is a percentage, so it overrides the unit set on the query.
                unit = "%";
            }
            else
            {
                value = reader.FieldCount > 0 ? ReadDecimal(reader, 0) : 0m;
            }
        }

        // A positive target found among the cells takes precedence; without one the query's
        // thresholds apply, and without both thresholds the status is Optimal.
        var status = TryEvaluateTargetStatus(value, cells, query.HigherIsBetter) ?? EvaluateCustomStatus(value, query);
        // When no row was read, or the row has no columns, cells is empty and no summary row is
        // produced.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = string.IsNullOrWhiteSpace(query.DisplayName) ? query.MetricId : query.DisplayName,
            Value = value,
            Unit = unit,
            TrendDirection = "Stable",
            Status = status,
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SummaryRows = cells.Count == 0
                ? []
                : [
                    new SummaryRow
                    {
                        Label = string.IsNullOrWhiteSpace(query.DisplayName) ? query.MetricId : query.DisplayName,
                        Value = value.ToString(CultureInfo.InvariantCulture),
                        Status = status,
                        Cells = cells
                    }
                ]
        };
    }

    /// <summary>
    /// Computes used divided by pool as a percentage rounded to two places. Example: columns
    /// UsedSeats = 45 and SeatPool = 60 give 75.00; 1 of 3 gives 33.33.
    /// </summary>
    private static bool TryReadRatioValue(DbDataReader reader, out decimal value)
    {
        value = 0m;
        if (reader.FieldCount < 2)
        {
            return false;
        }

        // Matching is by substring, so the first column whose name contains any token wins. A name
        // such as TotalCapacity matches both lists at the same ordinal, which is then rejected
        // below.
        var usedOrdinal = FindOrdinalByName(reader, "used", "actual", "completed", "received", "count", "total");
        var poolOrdinal = FindOrdinalByName(reader, "pool", "available", "capacity", "target", "goal", "maximum", "max");
        if (usedOrdinal < 0 || poolOrdinal < 0 || usedOrdinal == poolOrdinal)
        {
            return false;
        }

        // A zero pool is refused here, before the division, so it cannot throw.
        var pool = ReadDecimal(reader, poolOrdinal);
        if (pool == 0m)
        {
            return false;
        }

        value = decimal.Round((ReadDecimal(reader, usedOrdinal) / pool) * 100m, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Returns null when no target cell parses or the target is not positive, letting the caller
    /// fall back to query thresholds.
    /// </summary>
    private static string? TryEvaluateTargetStatus(
        decimal value,
        IReadOnlyDictionary<string, string> cells,
        bool higherIsBetter)
    {
        if (!TryReadCellDecimal(cells, ["TargetValue", "TargetSalesGoal", "Target", "Goal"], ["target", "goal"], out var target)
            || target <= 0m)
        {
            return null;
        }

        // For higher-is-better, below 75% of target is Critical. Example: target 200 makes 140
        // Critical (under 150), 180 Warning and 200 Optimal.
        if (higherIsBetter)
        {
            if (value < target * 0.75m)
            {
                return "Critical";
            }

            return value < target ? "Warning" : "Optimal";
        }

        // For lower-is-better, above 125% of target is Critical. Example: target 40 makes 55
        // Critical (over 50), 45 Warning and 40 Optimal.
        if (value > target * 1.25m)
        {
            return "Critical";
        }

        return value > target ? "Warning" : "Optimal";
    }

    /// <summary>
    /// Exact names are tried first, in the given order; a present name whose text does not parse
    /// moves on to the next name.
    /// </summary>
    private static bool TryReadCellDecimal(
        IReadOnlyDictionary<string, string> cells,
        IReadOnlyList<string> exactNames,
        IReadOnlyList<string> fallbackTokens,
        out decimal value)
    {
        foreach (var name in exactNames)
        {
            if (cells.TryGetValue(name, out var text) && TryParseDecimal(text, out value))
            {
                return true;
            }
        }

        // The fallback needs every token in the key, so with target and goal a key like
        // SalesTargetGoal qualifies but Target alone does not.
        foreach (var cell in cells)
        {
            if (fallbackTokens.All(token => cell.Key.Contains(token, StringComparison.OrdinalIgnoreCase))
                && TryParseDecimal(cell.Value, out value))
            {
                return true;
            }
        }

        value = 0m;
        return false;
    }

    /// <summary>
    /// NumberStyles.Any accepts currency symbols, thousands separators and parentheses. Invariant
    /// culture is tried before the machine's culture, so text valid in both reads the invariant
    /// way.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Returns the lowest ordinal whose column name contains any token, ignoring case, or -1 when
    /// none does.
    /// </summary>
    private static int FindOrdinalByName(DbDataReader reader, params string[] tokens)
    {
        for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            var columnName = reader.GetName(ordinal);
            if (tokens.Any(token => columnName.Contains(token, StringComparison.OrdinalIgnoreCase)))
            {
                return ordinal;
            }
        }

        return -1;
    }

    /// <summary>
    /// Column ordinals are resolved from column names before the first row is read.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadCustomSeriesMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        // Without a Label or Value column, columns 0 and 1 are used, clamped to the last column; a
        // one-column result uses column 0 for both, and a column-less one gets -1, which the read
        // helpers turn into empty text and 0.
        var labelOrdinal = TryReadByName(reader, "Label", out var named) ? named : ClampOrdinal(reader, 0);
        var valueOrdinal = TryReadByName(reader, "Value", out var namedValue) ? namedValue : ClampOrdinal(reader, 1);
        var series = new List<TimeSeriesPoint>();
        while (await reader.ReadAsync(cancellationToken))
        {
            series.Add(new TimeSeriesPoint
            {
                Label = ReadLabel(reader, labelOrdinal),
                TimestampUtc = DateTimeOffset.UtcNow,
                Value = ReadDecimal(reader, valueOrdinal)
            });
        }

        // Latest value and trend follow the same last-versus-first rule as ReadSeriesMetricAsync.
        var latestValue = series.Count == 0 ? 0m : series[^1].Value;
        var trendDirection = series.Count < 2
            ? "Stable"
            : latestValue.CompareTo(series[0].Value) switch
            {
                > 0 => "Up",
                < 0 => "Down",
                _ => "Stable"
            };

        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = string.IsNullOrWhiteSpace(query.DisplayName) ? query.MetricId : query.DisplayName,
            Value = latestValue,
            Unit = query.Unit,
            TrendDirection = trendDirection,
            Status = EvaluateCustomStatus(latestValue, query),
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            Series = series
        };
    }

    /// <summary>
    /// Every row becomes a summary row with all its cells; the snapshot value is the row count.
    /// </summary>
    private static async Task<KpiMetricSnapshot> ReadCustomSummaryMetricAsync(
        DbDataReader reader,
        EnterpriseReadQuery query,
        CancellationToken cancellationToken)
    {
        var labelOrdinal = TryReadByName(reader, "Label", out var named) ? named : ClampOrdinal(reader, 0);
        var valueOrdinal = TryReadByName(reader, "Value", out var namedValue) ? namedValue : ClampOrdinal(reader, 1);
        var hasStatusColumn = TryReadByName(reader, "Status", out var statusOrdinal);
        var rows = new List<SummaryRow>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Without a Status column, or with a blank status, the row counts as Optimal; other
            // status texts are kept as written.
            var rowStatus = hasStatusColumn ? ReadText(reader, statusOrdinal) : "Optimal";
            var cells = ReadCells(reader);
            rows.Add(new SummaryRow
            {
                Label = ReadLabel(reader, labelOrdinal),
                Value = ReadText(reader, valueOrdinal),
                Status = string.IsNullOrWhiteSpace(rowStatus) ? "Optimal" : rowStatus,
                Cells = cells
            });
        }

        // Critical outranks Warning, compared ignoring case; unrecognised row status texts count
        // as Optimal for the overall status.
        return new KpiMetricSnapshot
        {
            TenantId = query.TenantId,
            MetricId = query.MetricId,
            DisplayName = string.IsNullOrWhiteSpace(query.DisplayName) ? query.MetricId : query.DisplayName,
            Value = rows.Count,
            Unit = query.Unit,
            TrendDirection = "Stable",
            Status = rows.Any(row => row.Status.Equals("Critical", StringComparison.OrdinalIgnoreCase))
                ? "Critical"
                : rows.Any(row => row.Status.Equals("Warning", StringComparison.OrdinalIgnoreCase))
                    ? "Warning"
                    : "Optimal",
            LastUpdatedUtc = DateTimeOffset.UtcNow,
            SummaryRows = rows
        };
    }

    /// <summary>
    /// Keys ignore case, so the exact-name target lookups in TryReadCellDecimal match regardless of
    /// column name casing.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadCells(DbDataReader reader)
    {
        var cells = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            var name = reader.GetName(ordinal);
            if (string.IsNullOrWhiteSpace(name))
            {
                // Unnamed columns get one-based names, e.g. the third column becomes "Column 3".
                name = $"Column {ordinal + 1}";
            }

            // Columns whose names differ only by case share one key, and the later column's text
            // replaces the earlier one.
            cells[name] = ReadText(reader, ordinal);
        }

        return cells;
    }

    /// <summary>
    /// Boundaries count as the better side: for higher-is-better with critical 65 and warning 80,
    /// exactly 65 is Warning and exactly 80 is Optimal. Example: OEE 72 is Warning; downtime 90
    /// against 120/60 is Warning.
    /// </summary>
    private static string EvaluateStatus(decimal value, bool higherIsBetter, decimal criticalThreshold, decimal warningThreshold)
    {
        if (higherIsBetter)
        {
            if (value < criticalThreshold)
            {
                return "Critical";
            }

            return value < warningThreshold ? "Warning" : "Optimal";
        }

        if (value > criticalThreshold)
        {
            return "Critical";
        }

        return value > warningThreshold ? "Warning" : "Optimal";
    }

    /// <summary>
    /// Both thresholds must be present; one alone is ignored and Optimal is returned.
    /// </summary>
    private static string EvaluateCustomStatus(decimal value, EnterpriseReadQuery query)
    {
        if (!query.CriticalThreshold.HasValue || !query.WarningThreshold.HasValue)
        {
            return "Optimal";
        }

        return EvaluateStatus(value, query.HigherIsBetter, query.CriticalThreshold.Value, query.WarningThreshold.Value);
    }

    /// <summary>
    /// Example: preferred ordinal 1 with a single column gives 0; no columns gives -1.
    /// </summary>
    private static int ClampOrdinal(DbDataReader reader, int preferredOrdinal)
    {
        if (reader.FieldCount == 0)
        {
            return -1;
        }

        return Math.Clamp(preferredOrdinal, 0, reader.FieldCount - 1);
    }

    /// <summary>
    /// Only an exact name match counts here, ignoring case, unlike the substring search in
    /// FindOrdinalByName.
    /// </summary>
    private static bool TryReadByName(DbDataReader reader, string columnName, out int ordinal)
    {
        for (var candidate = 0; candidate < reader.FieldCount; candidate++)
        {
            if (reader.GetName(candidate).Equals(columnName, StringComparison.OrdinalIgnoreCase))
            {
                ordinal = candidate;
                return true;
            }
        }

        ordinal = -1;
        return false;
    }

    /// <summary>
    /// Dates become year-month text, so rows from different days of one month get the same label.
    /// </summary>
    private static string ReadLabel(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        var value = reader.GetValue(ordinal);
        return value switch
        {
            DateTime dateTime => dateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            DateOnly dateOnly => dateOnly.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>
    /// Missing ordinals and database nulls both become an empty string, never null.
    /// </summary>
    private static string ReadText(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return string.Empty;
        }

        return Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Missing ordinals and database nulls read as 0, so absent data looks like a real zero.
    /// Integral types widen to decimal directly.
    /// </summary>
    private static decimal ReadDecimal(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0 || ordinal >= reader.FieldCount || reader.IsDBNull(ordinal))
        {
            return 0m;
        }

        var value = reader.GetValue(ordinal);
        return value switch
        {
            decimal decimalValue => decimalValue,
            int intValue => intValue,
            long longValue => longValue,
            short shortValue => shortValue,
            double doubleValue => Convert.ToDecimal(doubleValue, CultureInfo.InvariantCulture),
            float floatValue => Convert.ToDecimal(floatValue, CultureInfo.InvariantCulture),
            byte byteValue => byteValue,
            sbyte sbyteValue => sbyteValue,
            uint uintValue => uintValue,
            ulong ulongValue => Convert.ToDecimal(ulongValue, CultureInfo.InvariantCulture),
            _ => TryConvertDecimal(value)
        };
    }

    /// <summary>
    /// Tries the value's own IConvertible conversion first, then parses its invariant text in
    /// invariant and then current culture; for example a boolean converts to 1 or 0.
    /// </summary>
    private static decimal TryConvertDecimal(object value)
    {
        if (value is IConvertible convertible)
        {
            try
            {
                return convertible.ToDecimal(CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
            catch (OverflowException)
            {
            }
        }

        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariantValue))
        {
            return invariantValue;
        }

        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out var currentCultureValue))
        {
            return currentCultureValue;
        }

        // Only a value that neither converts nor parses reaches here, and the exception ends the
        // whole read.
        throw new InvalidOperationException("The query returned a non-numeric value for a metric field.");
    }
}
