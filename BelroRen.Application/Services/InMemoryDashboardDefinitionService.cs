/*
 * Builds a fixed, role-dependent dashboard layout entirely in memory, with no storage or outside
 * calls. GetDashboardAsync checks the tenant's role and picks one of two hard-coded widget
 * catalogues. The plant set has eight widgets and the financial set has eight. It wraps the chosen
 * list in a DashboardDefinition with a fixed refresh interval and a two-column grid. Each widget
 * gets its question hints from one of two small factory methods: scalar hints for cards and
 * gauges, and label-filter hints for line charts and grids. The class has no fields, so every call
 * builds fresh objects and nothing is shared between calls or tenants.
 */
using BelroRen.Application.Abstractions;
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Tenancy;

namespace BelroRen.Application.Services;

/// <summary>
/// Stateless implementation of IDashboardDefinitionService. Because no field is kept, one instance
/// can serve concurrent callers, and any change to a dashboard means editing the builder methods
/// below.
/// </summary>
public sealed class InMemoryDashboardDefinitionService : IDashboardDefinitionService
{
    /// <summary>
    /// Does its work synchronously and hands back an already completed task via Task.FromResult.
    /// Only Role and TenantId are read from the tenant context.
    /// </summary>
    public Task<DashboardDefinition> GetDashboardAsync(TenantContext tenantContext, CancellationToken cancellationToken)
    {
        // A blank role is rejected before any lookup. A null role raises ArgumentNullException,
        // while "" or "   " raises ArgumentException. Without this guard, the Equals call below
        // would throw NullReferenceException on a null role.
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantContext.Role);

        // The role is kept exactly as passed, casing included. A caller sending "cfo" gets the
        // financial widgets but sees "cfo", not "CFO", in DashboardRole.
        var role = tenantContext.Role;
        // Only a case-insensitive match on "CFO" selects the financial catalogue, so "CFO" and
        // "cfo" match. Every other non-blank role, such as "Plant Manager" or " CFO" with a
        // leading space, falls through to the plant widgets.
        IReadOnlyList<WidgetDefinition> widgets = role.Equals("CFO", StringComparison.OrdinalIgnoreCase)
            ? BuildFinancialWidgets()
            : BuildPlantWidgets();

        // The refresh interval of 300 seconds (five minutes) and the two-column grid are the same
        // for every role. Only the widget list differs between the CFO and plant dashboards.
        return Task.FromResult(new DashboardDefinition
        {
            TenantId = tenantContext.TenantId,
            DashboardRole = role,
            RefreshIntervalSeconds = 300,
            LayoutGrid = new LayoutGridDefinition
            {
                Columns = 2,
                Widgets = widgets
            }
        });
    }

    /// <summary>
    /// Returns eight operations widgets covering OEE, scrap, downtime, stockouts, due work orders,
    /// vendor service, throughput and low stock. A new list and new Properties dictionaries are
    /// created on each call.
    /// </summary>
    private static IReadOnlyList<WidgetDefinition> BuildPlantWidgets()
    {
        // The order of entries is the order of the returned list. Ids are distinct within this
        // list, so anything keyed on Id can tell the widgets apart.
        return
        [
            new WidgetDefinition
            {
                // Each Properties metricId equals the DataEndpoint with "/api/v1/metrics/"
                // removed; here that is "manufacturing/oee-overall". Both must change together.
                // Properties dictionaries use a case-insensitive comparer, so a lookup of
                // "MetricId" finds "metricId". Threshold direction varies by widget. Here Critical
                // 65 < Warning 80 < Optimal 90 rises, while the downtime and work-order widgets
                // below run the other way, for example downtime at 120 > 60 > 15. The three values
                // are therefore not always ascending.
                Id = "widget_oee_overall",
                Type = "RadialGaugeView",
                Title = "Overall Equipment Effectiveness",
                DataEndpoint = "/api/v1/metrics/manufacturing/oee-overall",
                Thresholds = new ThresholdSet { Critical = 65, Warning = 80, Optimal = 90 },
                ColorTheme = "IndustrialGreen",
                Questioning = CreateScalarQuestioning("Overall Equipment Effectiveness"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "manufacturing/oee-overall",
                    ["unit"] = "%",
                    ["timeWindow"] = "CurrentMonth",
                    ["domain"] = "Operations"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_scrap_trend",
                Type = "LineChartView",
                Title = "Weekly Scrap Metric",
                DataEndpoint = "/api/v1/metrics/manufacturing/scrap-rate-trend",
                ColorTheme = "WarningOrange",
                Questioning = CreateLabelQuestioning(
                    "Weekly Scrap Metric",
                    fieldName: "Week",
                    suggestionPrefix: "Show week",
                    aliases: ["period", "week label"]),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "manufacturing/scrap-rate-trend",
                    ["unit"] = "%",
                    ["aggregation"] = "Weekly",
                    ["domain"] = "Quality"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_downtime",
                Type = "KpiCardView",
                Title = "Downtime Minutes",
                DataEndpoint = "/api/v1/metrics/manufacturing/downtime-minutes",
                Thresholds = new ThresholdSet { Critical = 120, Warning = 60, Optimal = 15 },
                Questioning = CreateScalarQuestioning("Downtime Minutes"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "manufacturing/downtime-minutes",
                    ["unit"] = "min",
                    ["aggregation"] = "CurrentShift",
                    ["domain"] = "Operations"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_stockouts",
                Type = "DataGridSummaryView",
                Title = "Critical Inventory Gaps",
                DataEndpoint = "/api/v1/metrics/inventory/critical-stockouts",
                Questioning = CreateLabelQuestioning(
                    "Critical Inventory Gaps",
                    fieldName: "Part",
                    suggestionPrefix: "Show item",
                    aliases: ["item", "location"]),
                Columns =
                [
                    new GridColumnDefinition { Header = "Part", Field = "Part" },
                    new GridColumnDefinition { Header = "Location", Field = "Location" },
                    new GridColumnDefinition { Header = "Coverage", Field = "Coverage" }
                ],
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "inventory/critical-stockouts",
                    ["rowLabel"] = "Part",
                    ["severityField"] = "Coverage",
                    ["severityModel"] = "SafetyStockCoverage",
                    ["domain"] = "Inventory"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_work_orders_due",
                Type = "KpiCardView",
                Title = "Work Orders Due Today",
                DataEndpoint = "/api/v1/metrics/production/work-orders-due-today",
                Thresholds = new ThresholdSet { Critical = 25, Warning = 15, Optimal = 5 },
                Questioning = CreateScalarQuestioning("Work Orders Due Today"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "production/work-orders-due-today",
                    ["unit"] = "orders",
                    ["aggregation"] = "Today",
                    ["domain"] = "Production"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_vendor_ontime",
                Type = "RadialGaugeView",
                Title = "Vendor Service Level",
                DataEndpoint = "/api/v1/metrics/purchasing/vendor-on-time-rate",
                Thresholds = new ThresholdSet { Critical = 70, Warning = 85, Optimal = 95 },
                ColorTheme = "SupplyBlue",
                Questioning = CreateScalarQuestioning("Vendor Service Level"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "purchasing/vendor-on-time-rate",
                    ["unit"] = "%",
                    ["aggregation"] = "QuarterToDate",
                    ["semantic"] = "OnTimeAndCompleteReceipts",
                    ["domain"] = "Purchasing"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_output_trend",
                Type = "LineChartView",
                Title = "Weekly Production Throughput",
                DataEndpoint = "/api/v1/metrics/production/output-trend",
                ColorTheme = "IndustrialGreen",
                Questioning = CreateLabelQuestioning(
                    "Weekly Production Throughput",
                    fieldName: "Week",
                    suggestionPrefix: "Show week",
                    aliases: ["period", "week label"]),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "production/output-trend",
                    ["unit"] = "work orders",
                    ["aggregation"] = "WeeklyCompleted",
                    ["domain"] = "Production"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_low_stock",
                Type = "DataGridSummaryView",
                Title = "Low Stock Watchlist",
                DataEndpoint = "/api/v1/metrics/warehouse/low-stock-items",
                Questioning = CreateLabelQuestioning(
                    "Low Stock Watchlist",
                    fieldName: "Product",
                    suggestionPrefix: "Show product",
                    aliases: ["item", "sku"]),
                Columns =
                [
                    new GridColumnDefinition { Header = "Product", Field = "Product" },
                    new GridColumnDefinition { Header = "On Hand", Field = "OnHand" },
                    new GridColumnDefinition { Header = "Safety", Field = "Safety" }
                ],
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "warehouse/low-stock-items",
                    ["rowLabel"] = "Product",
                    ["severityField"] = "OnHand",
                    ["severityModel"] = "SafetyStockCoverage",
                    ["domain"] = "Warehouse"
                }
            }
        ];
    }

    /// <summary>
    /// Returns eight CFO widgets covering revenue, margin, DSO, average order value, spend,
    /// headcount, top customers and territory sales. It follows the same conventions as the plant
    /// list. Cards and gauges carry thresholds and scalar questioning, while line charts and grids
    /// carry none and use label questioning instead.
    /// </summary>
    private static IReadOnlyList<WidgetDefinition> BuildFinancialWidgets()
    {
        // In both catalogues, each grid widget keeps three values aligned. Its Properties
        // rowLabel, its questioning fieldName, and one of its Columns Field values are the same
        // name, such as "Customer" or "Territory". Its severityField is also one of the column
        // Fields, such as "Tier" or "Trend". Renaming a column therefore means updating all of
        // these.
        return
        [
            new WidgetDefinition
            {
                // All the financial thresholds here rise from Critical to Optimal. Revenue, for
                // example, goes from 500000 to 1000000 to 1500000, in the unit given by the "unit"
                // entry ("USD").
                Id = "widget_revenue_mtd",
                Type = "KpiCardView",
                Title = "Revenue Month to Date",
                DataEndpoint = "/api/v1/metrics/finance/revenue-mtd",
                Thresholds = new ThresholdSet { Critical = 500000, Warning = 1000000, Optimal = 1500000 },
                Questioning = CreateScalarQuestioning("Revenue Month to Date"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "finance/revenue-mtd",
                    ["unit"] = "USD",
                    ["domain"] = "Finance",
                    ["audience"] = "CFO"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_margin_pct",
                Type = "RadialGaugeView",
                Title = "Gross Margin %",
                DataEndpoint = "/api/v1/metrics/finance/gross-margin-pct",
                Thresholds = new ThresholdSet { Critical = 18, Warning = 25, Optimal = 32 },
                ColorTheme = "FinanceBlue",
                Questioning = CreateScalarQuestioning("Gross Margin %"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "finance/gross-margin-pct",
                    ["unit"] = "%",
                    ["aggregation"] = "MonthToDate",
                    ["domain"] = "Finance"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_dso",
                Type = "LineChartView",
                Title = "Days Sales Outstanding",
                DataEndpoint = "/api/v1/metrics/finance/dso-trend",
                ColorTheme = "FinanceBlue",
                Questioning = CreateLabelQuestioning(
                    "Days Sales Outstanding",
                    fieldName: "Week",
                    suggestionPrefix: "Show week",
                    aliases: ["period", "week label"]),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "finance/dso-trend",
                    ["unit"] = "days",
                    ["aggregation"] = "Weekly",
                    ["domain"] = "Finance"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_avg_order_value",
                Type = "KpiCardView",
                Title = "Average Order Value",
                DataEndpoint = "/api/v1/metrics/sales/average-order-value",
                Thresholds = new ThresholdSet { Critical = 1500, Warning = 2500, Optimal = 4000 },
                Questioning = CreateScalarQuestioning("Average Order Value"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "sales/average-order-value",
                    ["unit"] = "USD",
                    ["aggregation"] = "MonthToDate",
                    ["domain"] = "Sales"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_purchase_spend",
                Type = "LineChartView",
                Title = "Purchase Spend Trend",
                DataEndpoint = "/api/v1/metrics/purchasing/spend-trend",
                ColorTheme = "FinanceBlue",
                Questioning = CreateLabelQuestioning(
                    "Purchase Spend Trend",
                    fieldName: "Month",
                    suggestionPrefix: "Show month",
                    aliases: ["period", "month label"]),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "purchasing/spend-trend",
                    ["unit"] = "USD",
                    ["aggregation"] = "Monthly",
                    ["domain"] = "Purchasing"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_headcount",
                Type = "KpiCardView",
                Title = "Active Headcount",
                DataEndpoint = "/api/v1/metrics/hr/active-headcount",
                Thresholds = new ThresholdSet { Critical = 200, Warning = 260, Optimal = 320 },
                Questioning = CreateScalarQuestioning("Active Headcount"),
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "hr/active-headcount",
                    ["unit"] = "employees",
                    ["aggregation"] = "Current",
                    ["domain"] = "HR"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_top_customers",
                Type = "DataGridSummaryView",
                Title = "Top Customers",
                DataEndpoint = "/api/v1/metrics/sales/top-customers",
                Questioning = CreateLabelQuestioning(
                    "Top Customers",
                    fieldName: "Customer",
                    suggestionPrefix: "Show customer",
                    aliases: ["account", "customer id"]),
                Columns =
                [
                    new GridColumnDefinition { Header = "Customer", Field = "Customer" },
                    new GridColumnDefinition { Header = "Revenue", Field = "Revenue" },
                    new GridColumnDefinition { Header = "Tier", Field = "Tier" }
                ],
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "sales/top-customers",
                    ["rowLabel"] = "Customer",
                    ["severityField"] = "Tier",
                    ["domain"] = "Sales"
                }
            },
            new WidgetDefinition
            {
                Id = "widget_sales_territories",
                Type = "DataGridSummaryView",
                Title = "Sales by Territory",
                DataEndpoint = "/api/v1/metrics/sales/by-territory",
                Questioning = CreateLabelQuestioning(
                    "Sales by Territory",
                    fieldName: "Territory",
                    suggestionPrefix: "Show territory",
                    aliases: ["region", "sales region"]),
                Columns =
                [
                    new GridColumnDefinition { Header = "Territory", Field = "Territory" },
                    new GridColumnDefinition { Header = "Revenue", Field = "Revenue" },
                    new GridColumnDefinition { Header = "Trend", Field = "Trend" }
                ],
                Properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["metricId"] = "sales/by-territory",
                    ["rowLabel"] = "Territory",
                    ["severityField"] = "Trend",
                    ["domain"] = "Sales"
                }
            }
        ];
    }

    /// <summary>
    /// Builds question hints for single-value widgets. It sets only ExampleQuestions and leaves
    /// AllowedFilterFields at whatever WidgetQuestioningDefinition defaults to.
    /// </summary>
    private static WidgetQuestioningDefinition CreateScalarQuestioning(string title)
    {
        // The title is inserted verbatim. For example, "Downtime Minutes" yields "What is the
        // current value of Downtime Minutes?", followed by the fixed second hint.
        return new WidgetQuestioningDefinition
        {
            ExampleQuestions =
            [
                $"What is the current value of {title}?",
                "Show full widget again"
            ]
        };
    }

    /// <summary>
    /// Builds question hints for row- or period-based widgets. It declares exactly one filterable
    /// field with its aliases and suggestion prefix. The call sites pass aliases by name as a
    /// collection expression, such as ["period", "week label"]. Omitting the argument would give an
    /// empty array through params, not null.
    /// </summary>
    private static WidgetQuestioningDefinition CreateLabelQuestioning(
        string title,
        string fieldName,
        string suggestionPrefix,
        params string[] aliases)
    {
        // The example questions are word for word the same as those from CreateScalarQuestioning.
        // Only the filter-field entry distinguishes the two kinds of questioning.
        return new WidgetQuestioningDefinition
        {
            AllowedFilterFields =
            [
                new WidgetQuestionFilterFieldDefinition
                {
                    // The field name passed in matches a data field of the widget. For grids it is
                    // the rowLabel and a column Field, such as "Product" for the low-stock grid.
                    // For trend charts it is the period label, such as "Week" or "Month", with the
                    // suggestion prefix ("Show week") paired to it.
                    FieldName = fieldName,
                    Aliases = aliases,
                    SuggestionPrefix = suggestionPrefix
                }
            ],
            ExampleQuestions =
            [
                $"What is the current value of {title}?",
                "Show full widget again"
            ]
        };
    }
}
