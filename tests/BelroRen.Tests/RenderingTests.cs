/*
 * Checks how the phone app turns a dashboard bundle into controls: the layout renderer's grid of
 * widget cards, a single grid card's columns, the metric detail page and the display formatter's
 * rules. The sample bundle comes from the app's own dashboard data service. Texts flattens a
 * control tree into its label and button texts in visual order, so most assertions compare
 * positions in that list.
 */
using System.Globalization;
using BelroRen.Mobile;
using BelroRen.Mobile.Rendering;
using BelroRen.Mobile.Services;
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace BelroRen.Tests;

public sealed class RenderingTests
{
    /// <summary>
    /// xUnit builds the class once per test, so each test gets a newly built app.
    /// </summary>
    private readonly IServiceProvider services = MauiProgram.CreateMauiApp().Services;

    /// <summary>
    /// Fixing the invariant culture keeps decimal and thousands separators stable; under another
    /// culture, values like 1,234,568 would be formatted differently.
    /// </summary>
    public RenderingTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Walks the tree depth first: an element's own label or button text comes first, then each
    /// visual child's texts in order, and elements with neither add only their children's texts.
    /// </summary>
    internal static IReadOnlyList<string> Texts(Element element) =>
        new[] { (element as Label)?.Text ?? (element as Button)?.Text }
            .Concat(((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(Texts))
            .OfType<string>()
            .ToArray();

    private Task<DashboardBundle> SampleBundleAsync() =>
        services.GetRequiredService<IMobileDashboardDataService>().GetDashboardBundleAsync();

    [Fact]
    public async Task Renderer_builds_the_sample_bundle_as_eight_widgets_of_their_kinds_with_their_values()
    {
        var bundle = await SampleBundleAsync();

        var grid = Assert.IsType<Grid>(services.GetRequiredService<DashboardLayoutRenderer>().Build(bundle));

        var cards = grid.Children.Cast<Border>().Select(card => Texts(card)).ToArray();
        // Each card starts with the widget's title and then its type, and the cards follow the
        // layout's widget order.
        Assert.Equal(bundle.Dashboard.LayoutGrid.Widgets.Select(widget => (widget.Title, widget.Type)), cards.Select(texts => (texts[0], texts[1])));
        Assert.Contains("88.6%", cards[0]);
        Assert.Contains("W1", cards[1]);
        Assert.Contains("2.4 %", cards[1]);
        Assert.Contains("38", cards[2]);
        // The grids' configured columns are not in the rows' cells, so the rows' own columns show.
        Assert.Equal(["LABEL", "VALUE", "STATUS", "Touring Tire Tube / Paint", "Critical"], cards[3].Skip(3).Take(5));
        Assert.Contains("12 on hand", cards[7]);
    }

    [Fact]
    public async Task Renderer_shows_the_configured_grid_columns_that_the_rows_carry()
    {
        var bundle = await SampleBundleAsync();
        var widget = bundle.Dashboard.LayoutGrid.Widgets.Single(widget => widget.Id == "widget_stockouts");
        // This row fills Cells with values for the widget's configured columns, which the sample
        // rows do not carry.
        var row = new SummaryRow
        {
            Label = "Chain Lock / Assembly",
            Value = "Replenishing",
            Status = "Warning",
            Cells = new Dictionary<string, string> { ["Part"] = "Chain Lock", ["Coverage"] = "3 / 12 safety" }
        };

        var card = services.GetRequiredService<DashboardLayoutRenderer>().BuildWidget(
            new DashboardMetricDetailContext("PlantManager", widget, new KpiMetricSnapshot { Status = "Warning", SummaryRows = [row] }));

        // After the card's first three texts come the column headers in upper case and then the
        // row's cell values in the same order.
        Assert.Equal(["PART", "COVERAGE", "Chain Lock", "3 / 12 safety"], Texts(card).Skip(3).Take(4));
    }

    [Fact]
    public async Task Metric_detail_page_shows_the_selected_summary_row_before_a_selected_point()
    {
        var bundle = await SampleBundleAsync();
        var widget = bundle.Dashboard.LayoutGrid.Widgets.Single(widget => widget.Id == "widget_stockouts");
        // The with-copy adds a one-point series, so a trend point can be selected as well as a
        // summary row.
        var metric = bundle.Metrics.Single(metric => metric.MetricId == "inventory/critical-stockouts") with
        {
            Series = [new TimeSeriesPoint { Label = "W1", Value = 3 }]
        };

        // Both RowIndex 2 and SeriesIndex 0 are set; the page is expected to show the summary row
        // and leave out the trend point.
        var texts = Texts(new MetricDetailPage(new DashboardMetricDetailContext("PlantManager", widget, metric, RowIndex: 2, SeriesIndex: 0)));

        // The row at index 2 of the sample metric is expected to be Chain Lock / Assembly with its
        // value and status.
        Assert.Equal(["Selected summary row", "Chain Lock / Assembly", "Replenishing", "Warning"],
            texts.SkipWhile(text => text != "Selected summary row").Take(4));
        Assert.DoesNotContain("Selected trend point", texts);
        Assert.Contains("4 rows", texts);
        Assert.DoesNotContain("Threshold guide", texts);
    }

    [Fact]
    public void Display_formatter_formats_by_unit_and_falls_back_for_blank_status_and_trend()
    {
        // With % the value 12.34 gives 12.3, with DAYS 34 gives 34.0, with usd 1234567.8 rounds to
        // 1,234,568 with grouping, and with units 18240.6 rounds to 18241 without grouping.
        Assert.Equal("12.3", DashboardMetricDisplayFormatter.FormatValue(12.34m, "%"));
        Assert.Equal("34.0", DashboardMetricDisplayFormatter.FormatValue(34m, "DAYS"));
        Assert.Equal("1,234,568", DashboardMetricDisplayFormatter.FormatValue(1234567.8m, "usd"));
        Assert.Equal("18241", DashboardMetricDisplayFormatter.FormatValue(18240.6m, "units"));
        // A blank status falls back to Observed, an empty snapshot's trend to Stable, and a point
        // without a timestamp to a fixed text.
        Assert.Equal("Observed", DashboardMetricDisplayFormatter.GetStatusDisplay(" "));
        Assert.Equal("Stable", DashboardMetricDisplayFormatter.GetTrendText(new KpiMetricSnapshot()));
        Assert.Equal("No timestamp recorded", DashboardMetricDisplayFormatter.FormatPointTimestamp(new TimeSeriesPoint()));
        // Status colors depend on case: Critical and critical map to different colors.
        Assert.Equal(Color.FromArgb("#B42318"), DashboardMetricDisplayFormatter.ResolveStatusColor("Critical"));
        Assert.Equal(Color.FromArgb("#027A48"), DashboardMetricDisplayFormatter.ResolveStatusColor("critical"));
    }
}
