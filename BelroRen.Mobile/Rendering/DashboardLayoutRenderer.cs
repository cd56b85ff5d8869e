/*
 * Turns a dashboard bundle into a tree of .NET MAUI views. Build lays the widgets out on a grid of
 * equal star columns and pairs each widget with a metric snapshot, using the id taken from the
 * widget's data endpoint. Each pair goes to CreateWidgetView, which picks a card, line chart, bar
 * chart, gauge, pie-bar or table builder by widget type. Every builder finishes in Wrap, which
 * adds the title, a status badge and an optional sample-question footer around its content. Nested
 * IDrawable classes paint the charts and gauge from points or a GaugeModel computed beforehand.
 * Taps and footer buttons call the two optional async callbacks with a
 * DashboardMetricDetailContext, which exists only when a metric was found.
 */
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Metrics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace BelroRen.Mobile.Rendering;

/// <summary>
/// Holds no state: every helper is static, so one instance can build any number of dashboards, and
/// the two instance methods only serve as entry points.
/// </summary>
public sealed class DashboardLayoutRenderer
{
    /// <summary>
    /// Returns a Grid whose cells fill left to right, then top to bottom. When openDetailAsync is
    /// null no tap gestures are attached anywhere in the tree, and when openQueryAsync is null no
    /// question footer is added to any card.
    /// </summary>
    public View Build(DashboardBundle bundle, Func<DashboardMetricDetailContext, Task>? openDetailAsync = null, Func<DashboardMetricDetailContext, Task>? openQueryAsync = null)
    {
        var root = new Grid
        {
            ColumnSpacing = 14,
            RowSpacing = 14
        };

        var columnCount = GetEffectiveColumnCount(bundle.Dashboard.LayoutGrid.Columns);
        for (var i = 0; i < columnCount; i++)
        {
            root.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        // Metric ids are matched ignoring case. ToDictionary throws ArgumentException if two
        // snapshots share an id, including ids that differ only in case.
        var metricsById = bundle.Metrics.ToDictionary(
            metric => metric.MetricId,
            StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < bundle.Dashboard.LayoutGrid.Widgets.Count; index++)
        {
            // Rows are created lazily: a new Auto row is added when a widget's row index reaches
            // the current row count. With 3 columns, widgets 0 to 2 share row 0, and widget 3 (3 /
            // 3 = 1) triggers the second row.
            if (index / columnCount >= root.RowDefinitions.Count)
            {
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            var widget = bundle.Dashboard.LayoutGrid.Widgets[index];
            // The metric id is the endpoint with the fixed prefix removed, ignoring case, and an
            // endpoint without the prefix is looked up whole. An unmatched id leaves metric null,
            // and the builders then render placeholders with no taps, badge or footer.
            var metricId = widget.DataEndpoint.Replace("/api/v1/metrics/", string.Empty, StringComparison.OrdinalIgnoreCase);
            metricsById.TryGetValue(metricId, out var metric);

            var element = CreateWidgetView(widget, metric, bundle.Dashboard.DashboardRole, openDetailAsync, openQueryAsync);
            // The column is index % columnCount and the row is index / columnCount, so widget 4 in
            // a 3-column grid lands in column 1, row 1.
            root.Add(element, index % columnCount, index / columnCount);
        }

        return root;
    }

    /// <summary>
    /// Renders a single widget card from an existing detail context. It goes through the same
    /// CreateWidgetView dispatch that Build uses for each widget, so the card is built the same
    /// way.
    /// </summary>
    public Border BuildWidget(
        DashboardMetricDetailContext context,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync = null,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync = null)
    {
        return CreateWidgetView(context.Widget, context.Metric, context.DashboardRole, openDetailAsync, openQueryAsync);
    }

    /// <summary>
    /// Phones always get one column whatever the configuration. Elsewhere a configured value of
    /// zero or less is raised to 1, so the modulo and division in Build never divide by zero.
    /// </summary>
    private static int GetEffectiveColumnCount(int configuredColumns)
    {
        var columns = Math.Max(1, configuredColumns);
        return DeviceInfo.Idiom == DeviceIdiom.Phone ? 1 : columns;
    }

    private static Border CreateWidgetView(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        // Dispatch is an exact, case-sensitive string match on widget.Type. PieBarChartView and
        // DataGridSummaryView both go to CreateSummaryGrid, which branches again on the type. Any
        // unrecognized or differently cased type falls back to a KPI card.
        return widget.Type switch
        {
            "KpiCardView" => CreateCard(widget, metric, dashboardRole, openDetailAsync, openQueryAsync),
            "LineChartView" => CreateLineChart(widget, metric, dashboardRole, openDetailAsync, openQueryAsync),
            "BarChartView" => CreateBarChart(widget, metric, dashboardRole, openDetailAsync, openQueryAsync),
            "PieBarChartView" => CreateSummaryGrid(widget, metric, dashboardRole, openDetailAsync, openQueryAsync),
            "RadialGaugeView" => CreateGauge(widget, metric, dashboardRole, openDetailAsync, openQueryAsync),
            "DataGridSummaryView" => CreateSummaryGrid(widget, metric, dashboardRole, openDetailAsync, openQueryAsync),
            _ => CreateCard(widget, metric, dashboardRole, openDetailAsync, openQueryAsync)
        };
    }

    /// <summary>
    /// Builds a stack of value, unit and trend lines. With no metric the value shows a dash, the
    /// unit and trend lines are empty strings, and the detail context is null, so neither the tap
    /// nor the underline is applied.
    /// </summary>
    private static Border CreateCard(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        var detailContext = CreateDetailContext(dashboardRole, widget, metric);
        var valueLabel = new Label
        {
            Text = metric is null ? "-" : DashboardMetricDisplayFormatter.FormatMetricValue(metric),
            FontSize = 34,
            FontAttributes = FontAttributes.Bold,
            TextColor = DashboardMetricDisplayFormatter.ResolveStatusColor(metric?.Status)
        };
        // underlineLabel takes effect only when AttachDetailTap actually attaches a gesture, so
        // the underline appears only on values that can be tapped.
        AttachDetailTap(valueLabel, detailContext, openDetailAsync, underlineLabel: true);

        // The same detail context is handed to Wrap, where it drives the status badge and the
        // question footer.
        return Wrap(widget, new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                valueLabel,
                new Label
                {
                    Text = metric?.Unit ?? string.Empty,
                    FontSize = 14,
                    TextColor = Color.FromArgb("#5C6F73")
                },
                new Label
                {
                    Text = metric is null ? string.Empty : "Trend " + DashboardMetricDisplayFormatter.GetTrendText(metric),
                    FontSize = 13,
                    TextColor = Color.FromArgb("#5C6F73")
                }
            }
        }, detailContext, openQueryAsync);
    }

    /// <summary>
    /// Every number comes from BuildGaugeModel, so the drawn needle, the large value label and the
    /// target and range line share one set of values, including the defaults used when the metric
    /// is missing.
    /// </summary>
    private static Border CreateGauge(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        var detailContext = CreateDetailContext(dashboardRole, widget, metric);
        var model = BuildGaugeModel(widget, metric);
        var valueLabel = new Label
        {
            Text = FormatGaugeValue(model.Value, metric?.Unit),
            FontSize = 32,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Color.FromArgb("#102A2E")
        };
        // The underline flag follows whether a metric exists; with no metric the context is
        // already null, and nothing is attached.
        AttachDetailTap(valueLabel, detailContext, openDetailAsync, metric is not null);

        // The canvas size is fixed per idiom, 240 by 145 on phones and 320 by 190 elsewhere.
        // GaugeDrawable derives its radius from whatever rectangle it receives.
        var gauge = new Grid
        {
            WidthRequest = IsPhone() ? 240 : 320,
            HeightRequest = IsPhone() ? 145 : 190,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new GraphicsView
                {
                    Drawable = new GaugeDrawable(model),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                }
            }
        };

        // With no metric and no optimal threshold on the widget, this line still shows the
        // BuildGaugeModel defaults: value 0, Target 100, Range 0 - 120.
        var content = new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                gauge,
                valueLabel,
                new Label
                {
                    Text = $"Target {FormatGaugeValue(model.TargetValue, metric?.Unit)} / Range {FormatGaugeValue(model.MinValue, metric?.Unit)} - {FormatGaugeValue(model.MaxValue, metric?.Unit)}",
                    FontSize = 12,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Color.FromArgb("#5C6F73")
                }
            }
        };

        return Wrap(widget, content, detailContext, openQueryAsync);
    }

    private static Border CreateBarChart(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        var detailContext = CreateDetailContext(dashboardRole, widget, metric);
        var points = GetChartPoints(metric);
        // The scale uses absolute values and never drops below 1, so BarChartDrawable can divide
        // by it and a placeholder or all-zero series still draws. Values 3, -8 and 5 give a scale
        // of 8.
        var maxValue = Math.Max(1m, points.Max(point => Math.Abs(point.Value)));
        // Each bar gets at least 54 units, with a floor of 460 on phones and 640 elsewhere. Twelve
        // buckets need 648, so beyond the floor the chart widens and the horizontal ScrollView
        // lets the user pan it.
        var chartWidth = Math.Max(IsPhone() ? 460d : 640d, points.Count * 54d);
        var graphicsView = new GraphicsView
        {
            Drawable = new BarChartDrawable(points, maxValue, metric?.Unit),
            WidthRequest = chartWidth,
            HeightRequest = IsPhone() ? 175 : 220,
            HorizontalOptions = LayoutOptions.Start
        };
        // The whole chart surface is one tap target carrying the metric-level context, so single
        // bars cannot be tapped on their own.
        AttachDetailTap(graphicsView, detailContext, openDetailAsync);

        var content = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new ScrollView
                {
                    Orientation = ScrollOrientation.Horizontal,
                    Content = graphicsView
                }
            }
        };

        // The value line is added only for a real metric. Unlike the card, its underline is set
        // directly on the label rather than through AttachDetailTap.
        if (metric is not null)
        {
            var valueLabel = new Label
            {
                Text = (DashboardMetricDisplayFormatter.FormatMetricValue(metric) + " " + metric.Unit).Trim(),
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = DashboardMetricDisplayFormatter.ResolveStatusColor(metric.Status),
                TextDecorations = TextDecorations.Underline
            };
            AttachDetailTap(valueLabel, detailContext, openDetailAsync);
            content.Children.Add(valueLabel);
        }

        return Wrap(widget, content, detailContext, openQueryAsync);
    }

    private static Border CreateLineChart(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        var detailContext = CreateDetailContext(dashboardRole, widget, metric);
        // GetChartPoints already reduces the series to at most 12 points, so the label row below
        // has at most 12 columns.
        var points = GetChartPoints(metric);
        var graphicsView = new GraphicsView
        {
            Drawable = new LineChartDrawable(points),
            HeightRequest = 170,
            HorizontalOptions = LayoutOptions.Fill
        };
        AttachDetailTap(graphicsView, detailContext, openDetailAsync);

        // One equal star column per point holds that point's label, truncated at the tail when it
        // does not fit.
        var labelGrid = new Grid { ColumnSpacing = 6 };
        for (var index = 0; index < points.Count; index++)
        {
            labelGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var point = points[index];
            var label = new Label
            {
                Text = point.Label,
                FontSize = 10,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromArgb("#5C6F73")
            };
            // Each x-axis label opens the detail view for its own point. seriesIndex is the
            // point's SourceIndex, which for a bucketed series is the index of the first raw point
            // in that bucket.
            AttachDetailTap(label, CreateDetailContext(dashboardRole, widget, metric, seriesIndex: metric is null ? null : point.SourceIndex), openDetailAsync);
            labelGrid.Add(label, index, 0);
        }

        var chartGroup = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                graphicsView,
                labelGrid
            }
        };

        if (metric is not null)
        {
            var valueLabel = new Label
            {
                Text = (DashboardMetricDisplayFormatter.FormatMetricValue(metric) + " " + metric.Unit).Trim(),
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = DashboardMetricDisplayFormatter.ResolveStatusColor(metric.Status),
                TextDecorations = TextDecorations.Underline
            };
            // A fresh context with no series index, so this tap opens the metric as a whole rather
            // than a single point.
            AttachDetailTap(valueLabel, CreateDetailContext(dashboardRole, widget, metric), openDetailAsync);
            chartGroup.Children.Add(valueLabel);
        }

        return Wrap(widget, chartGroup, detailContext, openQueryAsync);
    }

    private static Border CreateSummaryGrid(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        var detailContext = CreateDetailContext(dashboardRole, widget, metric);
        // PieBarChartView shares this entry point but renders a pie and legend instead of a table,
        // and its content still gets the same Wrap chrome.
        if (widget.Type == "PieBarChartView")
        {
            return Wrap(widget, CreatePieBarContent(widget, metric, dashboardRole, openDetailAsync), detailContext, openQueryAsync);
        }

        // The header row is row 0, so data rows are placed one row lower than their index.
        var columns = GetSummaryColumns(widget, metric);
        var grid = new Grid
        {
            RowSpacing = 0,
            ColumnSpacing = 0,
            BackgroundColor = Color.FromArgb("#FBFFFD")
        };

        // Headers go through FormatColumnHeader and are then upper-cased, so sales_ytd shows as
        // SALES YTD.
        for (var i = 0; i < columns.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var header = new Label
            {
                Text = FormatColumnHeader(columns[i]).ToUpperInvariant(),
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                Padding = new Thickness(8, 6),
                TextColor = Color.FromArgb("#102A2E"),
                BackgroundColor = Color.FromArgb("#E7F5F0"),
                LineBreakMode = LineBreakMode.TailTruncation
            };
            grid.Add(header, i, 0);
        }

        // A missing metric yields no rows, which leads to the empty message below.
        var rows = metric?.SummaryRows ?? Array.Empty<SummaryRow>();
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            // Row backgrounds alternate, with even indexes, starting at 0, taking the first color.
            var color = rowIndex % 2 == 0 ? Color.FromArgb("#FFFFFF") : Color.FromArgb("#F5F7F6");
            for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
            {
                var column = columns[columnIndex];
                // Status cells are colored by their own text through ResolveStatusColor. Columns
                // whose names look numeric to IsNumericColumn are right-aligned.
                var cell = new Label
                {
                    Text = GetSummaryCellValue(row, column),
                    FontSize = 12,
                    Padding = new Thickness(8, 8),
                    TextColor = IsStatusColumn(column)
                        ? DashboardMetricDisplayFormatter.ResolveStatusColor(GetSummaryCellValue(row, column))
                        : Color.FromArgb("#102A2E"),
                    BackgroundColor = color,
                    HorizontalTextAlignment = IsNumericColumn(column) ? TextAlignment.End : TextAlignment.Start,
                    LineBreakMode = LineBreakMode.TailTruncation
                };
                // Only the first column and any Status column are tap targets. Each carries the
                // row index so the detail view can open that row, and only the first-column cell
                // gets an underline.
                if (columnIndex == 0 || IsStatusColumn(column))
                {
                    AttachDetailTap(
                        cell,
                        CreateDetailContext(dashboardRole, widget, metric, rowIndex),
                        openDetailAsync,
                        columnIndex == 0);
                }
                grid.Add(cell, columnIndex, rowIndex + 1);
            }
        }

        // The header grid is built even when there are no rows, but a plain message replaces it,
        // so an empty table never shows.
        if (rows.Count == 0)
        {
            return Wrap(widget, new Label { Text = "No summary rows available.", FontSize = 13, TextColor = Color.FromArgb("#5C6F73") }, detailContext, openQueryAsync);
        }

        // The table scrolls in both directions inside a fixed height of 260, so wide or long
        // summaries do not stretch the card.
        return Wrap(widget, new ScrollView
        {
            HeightRequest = 260,
            Orientation = ScrollOrientation.Both,
            Content = grid
        }, detailContext, openQueryAsync);
    }

    private static View CreatePieBarContent(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        string dashboardRole,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync)
    {
        // Yields at most 8 points sorted largest first, or a single placeholder point when there
        // are no summary rows.
        var points = GetPieBarChartPoints(widget, metric);
        // Bars are scaled against the largest value, not the sum, so the top entry fills its bar,
        // and the floor of 1 keeps the division defined. Values 40 and 10 give progress 1.0 and
        // 0.25. A largest value of 0.5 gives 0.5, because the divisor is raised to 1.
        var total = Math.Max(1m, points.Max(point => point.Value));
        var legend = new VerticalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Fill };

        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            // Each legend entry is a grid of three columns and two rows. The swatch, label and
            // formatted value sit on top, and the progress bar spans the label and value columns
            // underneath.
            var row = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            row.Add(new BoxView
            {
                Color = GetChartColor(index),
                WidthRequest = 10,
                HeightRequest = 10,
                CornerRadius = 5,
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);
            row.Add(new Label
            {
                Text = point.Label,
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#102A2E"),
                LineBreakMode = LineBreakMode.TailTruncation
            }, 1, 0);
            row.Add(new Label
            {
                Text = DashboardMetricDisplayFormatter.FormatValue(point.Value, metric?.Unit),
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#102A2E"),
                HorizontalTextAlignment = TextAlignment.End
            }, 2, 0);
            // Negative values clamp to an empty bar, and nothing exceeds a full one.
            var progressBar = new ProgressBar
            {
                Progress = total <= 0m ? 0d : Math.Clamp((double)(point.Value / total), 0d, 1d),
                ProgressColor = GetChartColor(index),
                BackgroundColor = Color.FromArgb("#D9EBE6"),
                HeightRequest = 5,
                HorizontalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(progressBar, 1);
            Grid.SetColumnSpan(progressBar, 2);
            Grid.SetRow(progressBar, 1);
            row.Add(progressBar);
            // The whole legend row is one tap target. Its row index is the point's SourceIndex,
            // the position of the summary row before filtering and sorting.
            AttachDetailTap(row, CreateDetailContext(dashboardRole, widget, metric, point.SourceIndex), openDetailAsync);
            legend.Children.Add(row);
        }

        // The swatches and the slices both take their colors from GetChartColor with the same
        // index, so legend entry n matches slice n.
        var pieView = new GraphicsView
        {
            Drawable = new PieChartDrawable(points),
            WidthRequest = IsPhone() ? 180 : 150,
            HeightRequest = IsPhone() ? 180 : 150,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        // Phones stack the pie above the legend. Wider idioms put the pie in an Auto column beside
        // a star column holding the legend.
        if (IsPhone())
        {
            return new VerticalStackLayout
            {
                Spacing = 14,
                Children = { pieView, legend }
            };
        }

        var content = new Grid
        {
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };
        content.Add(pieView, 0, 0);
        content.Add(legend, 1, 0);
        return content;
    }

    private static bool IsPhone()
    {
        return DeviceInfo.Idiom == DeviceIdiom.Phone;
    }

    /// <summary>
    /// queryContext is null whenever the widget has no metric. In that case neither the status
    /// badge nor the footer is added, and the card holds only the header and the content.
    /// </summary>
    private static Border Wrap(
        WidgetDefinition widget,
        View content,
        DashboardMetricDetailContext? queryContext = null,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync = null)
    {
        var titleStack = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label
                {
                    // The title comes from the widget, and the subtitle under it is the raw widget
                    // type string.
                    Text = widget.Title,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#102A2E")
                },
                new Label
                {
                    Text = widget.Type,
                    FontSize = 12,
                    TextColor = Color.FromArgb("#5C6F73")
                }
            }
        };

        // The header's Auto second column stays empty unless a status badge is added to it.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            Children =
            {
                titleStack
            }
        };

        // The badge's background, border, text and text color all come from the same metric status
        // through DashboardMetricDisplayFormatter.
        if (queryContext?.Metric is { } metric)
        {
            var statusBadge = new Border
            {
                Padding = new Thickness(10, 4),
                BackgroundColor = DashboardMetricDisplayFormatter.ResolveStatusBackground(metric.Status),
                Stroke = DashboardMetricDisplayFormatter.ResolveStatusBorder(metric.Status),
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                VerticalOptions = LayoutOptions.Start,
                Content = new Label
                {
                    Text = DashboardMetricDisplayFormatter.GetStatusDisplay(metric.Status),
                    FontSize = 11,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = DashboardMetricDisplayFormatter.ResolveStatusColor(metric.Status)
                }
            };
            header.Add(statusBadge, 1, 0);
        }

        var questioningFooter = CreateQuestioningFooter(queryContext, openQueryAsync);
        // Children are collected in a list so the optional footer is appended last, after the
        // header and the content.
        var contentChildren = new List<View> { header, content };
        if (questioningFooter is not null)
        {
            contentChildren.Add(questioningFooter);
        }

        // Every widget type gets the same card chrome: padding of 16, a corner radius of 18, and a
        // soft shadow offset 8 units downward.
        return new Border
        {
            Padding = 16,
            BackgroundColor = Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = 18 },
            Shadow = new Shadow
            {
                Offset = new Point(0, 8),
                Radius = 16,
                Opacity = 0.12f,
                Brush = Brush.Black
            },
            Content = CreateCardContent(contentChildren)
        };
    }

    /// <summary>
    /// Copies the given views, in order, into a vertical stack with spacing of 12.
    /// </summary>
    private static VerticalStackLayout CreateCardContent(IReadOnlyList<View> children)
    {
        var content = new VerticalStackLayout { Spacing = 12 };
        foreach (var child in children)
        {
            content.Children.Add(child);
        }

        return content;
    }

    /// <summary>
    /// Returns null, so Wrap adds nothing, when there is no metric context, no query callback, or
    /// no usable example question.
    /// </summary>
    private static View? CreateQuestioningFooter(
        DashboardMetricDetailContext? queryContext,
        Func<DashboardMetricDetailContext, Task>? openQueryAsync)
    {
        if (queryContext is null || openQueryAsync is null)
        {
            return null;
        }

        // Keeps the first two non-blank questions and drops later ones that repeat an earlier
        // question ignoring case. A widget without Questioning settings yields an empty array.
        var exampleQuestions = queryContext.Widget.Questioning?.ExampleQuestions
            .Where(question => !string.IsNullOrWhiteSpace(question))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .ToArray()
            ?? Array.Empty<string>();
        if (exampleQuestions.Length == 0)
        {
            return null;
        }

        var askButton = new Button
        {
            Text = "Ask by voice or text",
            BackgroundColor = Color.FromArgb("#DFF3F1"),
            TextColor = Color.FromArgb("#0F766E"),
            CornerRadius = 14,
            Padding = new Thickness(14, 8)
        };
        // The general button opens the query flow with the widget context as it is, with no preset
        // question.
        askButton.Clicked += async (_, _) => await openQueryAsync(queryContext);

        var actions = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                askButton,
                new Label
                {
                    Text = "Sample questions",
                    FontSize = 12,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#5C6F73")
                }
            }
        };

        foreach (var exampleQuestion in exampleQuestions)
        {
            var questionButton = new Button
            {
                Text = exampleQuestion,
                BackgroundColor = Color.FromArgb("#F0FDFA"),
                TextColor = Color.FromArgb("#0F766E"),
                CornerRadius = 12,
                Padding = new Thickness(12, 8),
                HorizontalOptions = LayoutOptions.Fill
            };
            // Each sample button passes a record copy with InitialQuestion set. The shared
            // queryContext is left unchanged, so the other buttons keep the original.
            questionButton.Clicked += async (_, _) => await openQueryAsync(queryContext with { InitialQuestion = exampleQuestion });
            actions.Children.Add(questionButton);
        }

        return actions;
    }

    /// <summary>
    /// Returns null when metric is null, and that null turns off taps, status badges and question
    /// footers for widgets whose metric was not found. Table and legend taps set rowIndex, and
    /// line-chart label taps set seriesIndex.
    /// </summary>
    private static DashboardMetricDetailContext? CreateDetailContext(
        string dashboardRole,
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        int? rowIndex = null,
        int? seriesIndex = null)
    {
        return metric is null
            ? null
            : new DashboardMetricDetailContext(dashboardRole, widget, metric, rowIndex, seriesIndex);
    }

    /// <summary>
    /// Does nothing unless both a context and a callback exist. Each call adds a new
    /// TapGestureRecognizer, so calling it twice on the same view attaches two.
    /// </summary>
    private static void AttachDetailTap(
        View view,
        DashboardMetricDetailContext? context,
        Func<DashboardMetricDetailContext, Task>? openDetailAsync,
        bool underlineLabel = false)
    {
        if (context is null || openDetailAsync is null)
        {
            return;
        }

        if (underlineLabel && view is Label label)
        {
            label.TextDecorations = TextDecorations.Underline;
        }

        view.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await openDetailAsync(context))
        });
    }

    /// <summary>
    /// Series of up to 12 points pass through one to one, and longer series are averaged into 12
    /// buckets. With no metric or an empty series, a single placeholder point labelled with a dash
    /// and valued 0 keeps the drawables and the label grid from being empty.
    /// </summary>
    private static IReadOnlyList<ChartDisplayPoint> GetChartPoints(KpiMetricSnapshot? metric)
    {
        // The negated nullable comparison is true when the metric is null, because comparing a
        // null count gives false, and also when the series is empty.
        if (!(metric?.Series.Count > 0))
        {
            return new[] { new ChartDisplayPoint("-", 0m, 0) };
        }

        if (metric.Series.Count <= 12)
        {
            return metric.Series
                .Select((point, index) => new ChartDisplayPoint(point.Label, point.Value, index))
                .ToArray();
        }

        const int targetBuckets = 12;
        // Bucket bounds use a fractional size so that sizes stay balanced. Thirty points give a
        // size of 2.5: bucket 0 covers indexes 0 to 1 and bucket 1 covers 2 to 4, and sizes
        // alternate between 2 and 3 for a total of 30.
        var bucketSize = metric.Series.Count / (double)targetBuckets;
        var buckets = new List<ChartDisplayPoint>(targetBuckets);

        for (var bucketIndex = 0; bucketIndex < targetBuckets; bucketIndex++)
        {
            var start = (int)Math.Floor(bucketIndex * bucketSize);
            var end = Math.Min(metric.Series.Count, (int)Math.Floor((bucketIndex + 1) * bucketSize));
            // When the floored bounds collapse to the same index, the bucket is widened to one
            // point. The empty-slice check below then skips anything that starts past the end.
            if (end <= start)
            {
                end = Math.Min(metric.Series.Count, start + 1);
            }

            var slice = metric.Series.Skip(start).Take(end - start).ToArray();
            if (slice.Length == 0)
            {
                continue;
            }

            // A bucket of several points is labelled with its first and last label, such as Jan -
            // Mar, and valued at its average. Its SourceIndex is the bucket's first raw index.
            var label = slice.Length == 1
                ? slice[0].Label
                : $"{slice[0].Label} - {slice[^1].Label}";
            var avg = slice.Average(point => point.Value);
            buckets.Add(new ChartDisplayPoint(label, avg, start));
        }

        return buckets;
    }

    private static IReadOnlyList<ChartDisplayPoint> GetPieBarChartPoints(WidgetDefinition widget, KpiMetricSnapshot? metric)
    {
        if (!(metric?.SummaryRows.Count > 0))
        {
            return new[] { new ChartDisplayPoint("-", 0m, 0) };
        }

        // Column names are gathered across all rows, blanks removed and case-insensitive repeats
        // dropped. A label column and a value column are then chosen from them through widget
        // properties or name heuristics.
        var columns = metric.SummaryRows
            .SelectMany(row => row.Cells.Keys)
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var labelColumn = ResolveChartColumn(widget, columns, ["label", "labelField", "labelColumn", "categoryField"], InferLabelColumn);
        var valueColumn = ResolveChartColumn(widget, columns, ["value", "valueField", "valueColumn", "measureField"], InferValueColumn);

        // SourceIndex is taken before filtering and sorting, so it keeps the row's original
        // position. Rows with a blank label are dropped, unparsable values count as 0, and the
        // largest 8 are kept.
        return metric.SummaryRows
            .Select((row, index) => new ChartDisplayPoint(ReadSummaryCell(row, labelColumn), ReadSummaryDecimal(row, valueColumn), index))
            .Where(point => !string.IsNullOrWhiteSpace(point.Label))
            .OrderByDescending(point => point.Value)
            .Take(8)
            .ToArray();
    }

    private static IReadOnlyList<string> GetSummaryColumns(WidgetDefinition widget, KpiMetricSnapshot? metric)
    {
        // Columns configured on the widget take precedence where the rows carry them in their
        // cells. Each uses its Field, or its Header when the Field is blank, with case-insensitive
        // duplicates dropped and at most 4 kept. Without any, up to 4 keys from the rows are used,
        // and then the fixed Label, Value and Status columns.
        var widgetColumns = widget.Columns?
            .Select(column => string.IsNullOrWhiteSpace(column.Field) ? column.Header : column.Field)
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Where(column => metric?.SummaryRows.Any(row => row.Cells.ContainsKey(column)) == true)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();
        // This is null when the widget has no Columns and empty when none of its columns appears
        // in any row. In both cases the row keys are used instead.
        if (widgetColumns is { Length: > 0 })
        {
            return widgetColumns;
        }

        var rowColumns = metric?.SummaryRows
            .SelectMany(row => row.Cells.Keys)
            .Where(column => !string.IsNullOrWhiteSpace(column))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToArray();

        // The fixed fallback names are resolved by ReadSummaryCell against each row's own Label,
        // Value and Status properties.
        return rowColumns is { Length: > 0 } ? rowColumns : new[] { "Label", "Value", "Status" };
    }

    private static GaugeModel BuildGaugeModel(WidgetDefinition widget, KpiMetricSnapshot? metric)
    {
        // Each value is looked up first in the first summary row, then in the widget properties,
        // then defaulted. The current value falls back to the metric's own Value, then to 0.
        var value = ReadGaugeDecimal(widget, metric, ["CurrentValue", "Value"], ["current", "value"]) ?? metric?.Value ?? 0m;
        // Target falls back to the widget's optimal threshold, then to at least 100. A value of 80
        // with nothing configured gives a target of 100.
        var target = ReadGaugeDecimal(widget, metric, ["TargetValue", "TargetSalesGoal", "Target", "Goal"], ["target", "goal"]) ?? widget.Thresholds?.Optimal ?? Math.Max(value, 100m);
        var minValue = ReadGaugeDecimal(widget, metric, ["MinValue", "MinimumValue", "Min", "Minimum"], ["min"]) ?? 0m;
        // The default max leaves 20% headroom over the larger of value and target, but spans at
        // least 100 above the minimum. Value 80, target 100 and min 0 give max 120.
        var maxValue = ReadGaugeDecimal(widget, metric, ["MaxValue", "MaximumValue", "Max", "Maximum"], ["max", "maximum"]) ?? Math.Max(Math.Max(value, target) * 1.2m, minValue + 100m);
        // Repairs an inverted or empty range. Min 200 and max 150, with value 80 and target 100,
        // give max 200 + max(-100, 100) = 300.
        if (maxValue <= minValue)
        {
            maxValue = minValue + Math.Max(Math.Max(value, target) - minValue, 100m);
        }

        // Gauge angles run from 180 to 360 degrees, measured as PointOnGauge measures them.
        const double startAngle = 180;
        const double endAngle = 360;
        const decimal warningRatio = 0.75m;
        // The first band ends three quarters of the way from min to target, and the second ends at
        // the target. With min 0, max 120 and target 100, the warning end is 75 at 292.5 degrees
        // and the target sits at 330. A value of 80 puts the needle at 300.
        var warningEndValue = target <= minValue ? minValue : minValue + (target - minValue) * warningRatio;
        var warningEndAngle = AngleForGaugeValue(warningEndValue, minValue, maxValue, startAngle, endAngle);
        var optimalEndAngle = AngleForGaugeValue(target, minValue, maxValue, startAngle, endAngle);
        var needleAngle = AngleForGaugeValue(value, minValue, maxValue, startAngle, endAngle);
        var ticks = BuildGaugeTicks(minValue, maxValue, startAngle, endAngle);

        return new GaugeModel(value, target, minValue, maxValue, startAngle, endAngle, warningEndAngle, optimalEndAngle, needleAngle, ticks);
    }

    /// <summary>
    /// Looks first for exact names in the first summary row's cells, then for any cell whose key
    /// contains every fallback token, then for exact names in the widget properties. All tokens
    /// must match, so target plus goal accepts TargetGoalAmount but not Target alone. Text that
    /// does not parse is skipped, and null means nothing matched.
    /// </summary>
    private static decimal? ReadGaugeDecimal(
        WidgetDefinition widget,
        KpiMetricSnapshot? metric,
        IReadOnlyList<string> exactNames,
        IReadOnlyList<string> fallbackTokens)
    {
        var cells = metric?.SummaryRows.FirstOrDefault()?.Cells;
        if (cells is not null)
        {
            foreach (var name in exactNames)
            {
                if (cells.TryGetValue(name, out var text) && TryParseDecimal(text, out var value))
                {
                    return value;
                }
            }

            foreach (var cell in cells)
            {
                if (fallbackTokens.All(token => cell.Key.Contains(token, StringComparison.OrdinalIgnoreCase))
                    && TryParseDecimal(cell.Value, out var value))
                {
                    return value;
                }
            }
        }

        foreach (var name in exactNames)
        {
            if (widget.Properties.TryGetValue(name, out var text) && TryParseDecimal(text, out var value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries the invariant culture first and then the device culture, both with NumberStyles.Any.
    /// So 1,234.5 reads as 1234.5 on any device, and a value in the device's own format still
    /// parses if the invariant attempt fails.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Produces 21 evenly spaced ticks, both ends included, with every fifth one major. For min 0
    /// and max 120 the ticks fall every 6 units, and the major ones carry 0, 30, 60, 90 and 120 at
    /// 180, 225, 270, 315 and 360 degrees.
    /// </summary>
    private static IReadOnlyList<GaugeTick> BuildGaugeTicks(decimal minValue, decimal maxValue, double startAngle, double endAngle)
    {
        const int majorTickCount = 20;
        var ticks = new List<GaugeTick>();
        for (var index = 0; index <= majorTickCount; index++)
        {
            var ratio = index / (double)majorTickCount;
            // Multiplying before dividing keeps decimal precision, so the last tick lands exactly
            // on maxValue.
            var value = minValue + (maxValue - minValue) * index / majorTickCount;
            ticks.Add(new GaugeTick(value, AngleAtRatio(ratio, startAngle, endAngle), index % 5 == 0));
        }

        return ticks;
    }

    /// <summary>
    /// Values outside the range clamp to the ends of the arc. An empty range maps every value to
    /// the start angle instead of dividing by zero.
    /// </summary>
    private static double AngleForGaugeValue(decimal value, decimal minValue, decimal maxValue, double startAngle, double endAngle)
    {
        var ratio = maxValue == minValue
            ? 0d
            : Math.Clamp((double)((value - minValue) / (maxValue - minValue)), 0d, 1d);
        return AngleAtRatio(ratio, startAngle, endAngle);
    }

    private static double AngleAtRatio(double ratio, double startAngle, double endAngle)
    {
        return startAngle + (endAngle - startAngle) * ratio;
    }

    /// <summary>
    /// A percent unit is appended without a space and other units with one: 75 gives 75% with % and
    /// 75 kg with kg. A blank unit leaves the bare number.
    /// </summary>
    private static string FormatGaugeValue(decimal value, string? unit)
    {
        var compact = FormatCompactValue(value);
        if (string.IsNullOrWhiteSpace(unit))
        {
            return compact;
        }

        return string.Equals(unit, "%", StringComparison.OrdinalIgnoreCase)
            ? compact + "%"
            : $"{compact} {unit}";
    }

    /// <summary>
    /// Divides by the largest matching power of a thousand, keeps at most one decimal and formats
    /// in the invariant culture, with the suffix letter as a literal in the format string.
    /// 1,240,000 gives 1.2M, 1,500 gives 1.5K and 999 gives 999. The sign is kept, because the
    /// absolute value is used only for the comparisons.
    /// </summary>
    private static string FormatCompactValue(decimal value)
    {
        var absolute = Math.Abs(value);
        if (absolute >= 1_000_000_000m)
        {
            return (value / 1_000_000_000m).ToString("0.#B", CultureInfo.InvariantCulture);
        }

        if (absolute >= 1_000_000m)
        {
            return (value / 1_000_000m).ToString("0.#M", CultureInfo.InvariantCulture);
        }

        if (absolute >= 1_000m)
        {
            return (value / 1_000m).ToString("0.#K", CultureInfo.InvariantCulture);
        }

        return value.ToString("0.#", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A column named in the widget properties wins only if it is among the row columns, compared
    /// ignoring case, and its configured spelling is returned. Otherwise the inference function
    /// picks one from the row columns.
    /// </summary>
    private static string ResolveChartColumn(
        WidgetDefinition widget,
        IReadOnlyList<string> columns,
        IReadOnlyList<string> propertyNames,
        Func<IReadOnlyList<string>, string> inferColumn)
    {
        foreach (var propertyName in propertyNames)
        {
            if (widget.Properties.TryGetValue(propertyName, out var configuredColumn)
                && columns.Any(column => column.Equals(configuredColumn, StringComparison.OrdinalIgnoreCase)))
            {
                return configuredColumn;
            }
        }

        return inferColumn(columns);
    }

    /// <summary>
    /// Picks the first column whose name contains a label-like keyword, else the first column, else
    /// the literal Label, which ReadSummaryCell maps to the row's Label property.
    /// </summary>
    private static string InferLabelColumn(IReadOnlyList<string> columns)
    {
        return columns.FirstOrDefault(column =>
                   column.Contains("label", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("name", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("salesperson", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("customer", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("territory", StringComparison.OrdinalIgnoreCase))
               ?? columns.FirstOrDefault()
               ?? "Label";
    }

    /// <summary>
    /// An exact Value column or a keyword match wins. Otherwise the second column is preferred,
    /// skipping the first column that InferLabelColumn falls back to, then the first column, then
    /// the literal Value.
    /// </summary>
    private static string InferValueColumn(IReadOnlyList<string> columns)
    {
        return columns.FirstOrDefault(column =>
                   column.Equals("Value", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("salesytd", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("amount", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("revenue", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("total", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("bonus", StringComparison.OrdinalIgnoreCase)
                   || column.Contains("count", StringComparison.OrdinalIgnoreCase))
               ?? columns.Skip(1).FirstOrDefault()
               ?? columns.FirstOrDefault()
               ?? "Value";
    }

    /// <summary>
    /// Cell values win over the row's own properties. The three reserved names reach the built-in
    /// Label, Value and Status only when no cell of that name exists, and any other missing column
    /// reads as an empty string.
    /// </summary>
    private static string ReadSummaryCell(SummaryRow row, string column)
    {
        if (row.Cells.TryGetValue(column, out var value))
        {
            return value;
        }

        return column switch
        {
            var _ when column.Equals("Label", StringComparison.OrdinalIgnoreCase) => row.Label,
            var _ when column.Equals("Value", StringComparison.OrdinalIgnoreCase) => row.Value,
            var _ when column.Equals("Status", StringComparison.OrdinalIgnoreCase) => row.Status,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Uses the same parsing order as TryParseDecimal, but an empty or unparsable cell becomes 0
    /// instead of failing.
    /// </summary>
    private static decimal ReadSummaryDecimal(SummaryRow row, string column)
    {
        var text = ReadSummaryCell(row, column);
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
               || decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value)
            ? value
            : 0m;
    }

    private static string GetSummaryCellValue(SummaryRow row, string column)
    {
        return ReadSummaryCell(row, column);
    }

    private static bool IsStatusColumn(string column)
    {
        return column.Equals("Status", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A substring match on the column name decides only right alignment, and has no effect on
    /// parsing. UnitPrice matches unit and FiscalYear matches year.
    /// </summary>
    private static bool IsNumericColumn(string column)
    {
        return column.Contains("amount", StringComparison.OrdinalIgnoreCase)
            || column.Contains("qty", StringComparison.OrdinalIgnoreCase)
            || column.Contains("quantity", StringComparison.OrdinalIgnoreCase)
            || column.Contains("target", StringComparison.OrdinalIgnoreCase)
            || column.Contains("value", StringComparison.OrdinalIgnoreCase)
            || column.Contains("current", StringComparison.OrdinalIgnoreCase)
            || column.Contains("variance", StringComparison.OrdinalIgnoreCase)
            || column.Contains("total", StringComparison.OrdinalIgnoreCase)
            || column.Contains("count", StringComparison.OrdinalIgnoreCase)
            || column.Contains("unit", StringComparison.OrdinalIgnoreCase)
            || column.Contains("rate", StringComparison.OrdinalIgnoreCase)
            || column.Contains("pct", StringComparison.OrdinalIgnoreCase)
            || column.Contains("hours", StringComparison.OrdinalIgnoreCase)
            || column.Contains("year", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Underscores become spaces and the ends are trimmed; a blank name yields an empty header.
    /// </summary>
    private static string FormatColumnHeader(string column)
    {
        return string.IsNullOrWhiteSpace(column)
            ? string.Empty
            : column.Replace('_', ' ').Trim();
    }

    /// <summary>
    /// Labels longer than 13 characters are cut to their first 13, with no ellipsis. Shorter or
    /// blank labels pass through unchanged.
    /// </summary>
    private static string TrimChartLabel(string label)
    {
        return string.IsNullOrWhiteSpace(label) || label.Length <= 13
            ? label
            : label[..13];
    }

    /// <summary>
    /// Cycles through 8 fixed colors, so index 9 reuses the color of index 1. Pie slices, legend
    /// swatches, progress bars and bars all index it the same way.
    /// </summary>
    private static Color GetChartColor(int index)
    {
        return (index % 8) switch
        {
            0 => Color.FromArgb("#0F766E"),
            1 => Color.FromArgb("#2563EB"),
            2 => Color.FromArgb("#B54708"),
            3 => Color.FromArgb("#7C3AED"),
            4 => Color.FromArgb("#BE123C"),
            5 => Color.FromArgb("#047857"),
            6 => Color.FromArgb("#9333EA"),
            _ => Color.FromArgb("#0891B2")
        };
    }

    /// <summary>
    /// Draws an arc as straight segments of at most 2 degrees each, with at least 2 segments: a
    /// 360-degree sweep uses 180 lines and a 45-degree sweep uses 23. A zero or negative sweep
    /// draws nothing. Butt caps end each segment at its endpoint, so adjacent arcs meet without
    /// rounded overlap.
    /// </summary>
    private static void DrawDonutStroke(ICanvas canvas, PointF center, float radius, double startDegrees, double sweepDegrees, Color color, float strokeSize)
    {
        if (sweepDegrees <= 0)
        {
            return;
        }

        canvas.StrokeColor = color;
        canvas.StrokeSize = strokeSize;
        canvas.StrokeLineCap = LineCap.Butt;

        var segmentCount = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweepDegrees) / 2d));
        var previous = PointOnCircle(center, radius, startDegrees);
        for (var step = 1; step <= segmentCount; step++)
        {
            var angle = startDegrees + (sweepDegrees * step / segmentCount);
            var point = PointOnCircle(center, radius, angle);
            canvas.DrawLine(previous, point);
            previous = point;
        }
    }

    /// <summary>
    /// Angles are measured clockwise from the top. Subtracting 90 turns 0 into straight up on a
    /// y-down canvas, 90 into right and 180 into down.
    /// </summary>
    private static PointF PointOnCircle(PointF center, float radius, double degreesFromTopClockwise)
    {
        var radians = (degreesFromTopClockwise - 90) * Math.PI / 180;
        return new PointF(
            center.X + (radius * (float)Math.Cos(radians)),
            center.Y + (radius * (float)Math.Sin(radians)));
    }

    /// <summary>
    /// Uses raw degrees from the positive x axis on a y-down canvas, so 180 points left, 270 up and
    /// 360 right.
    /// </summary>
    private static PointF PointOnGauge(PointF center, float radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new PointF(
            center.X + (radius * (float)Math.Cos(radians)),
            center.Y + (radius * (float)Math.Sin(radians)));
    }

    /// <summary>
    /// SourceIndex points back into the metric's Series or SummaryRows, and detail taps pass it on
    /// as the series or row index.
    /// </summary>
    private sealed record ChartDisplayPoint(string Label, decimal Value, int SourceIndex);
    /// <summary>
    /// Holds raw values for the labels and precomputed angles in degrees for drawing, so
    /// GaugeDrawable does no scaling of its own.
    /// </summary>
    private sealed record GaugeModel(
        decimal Value,
        decimal TargetValue,
        decimal MinValue,
        decimal MaxValue,
        double StartAngle,
        double EndAngle,
        double WarningEndAngle,
        double OptimalEndAngle,
        double NeedleAngle,
        IReadOnlyList<GaugeTick> Ticks);
    /// <summary>
    /// IsMajor marks every fifth tick, which gets a longer stroke and a value label.
    /// </summary>
    private sealed record GaugeTick(decimal Value, double Angle, bool IsMajor);

    private sealed class GaugeDrawable : IDrawable
    {
        private readonly GaugeModel _model;

        public GaugeDrawable(GaugeModel model)
        {
            _model = model;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // The pivot sits 32 units above the bottom edge. The radius is the smaller of 42% of
            // the width and 66% of the height, so the 240 by 145 phone canvas gives min(100.8,
            // 95.7) = 95.7.
            var center = new PointF(dirtyRect.Center.X, dirtyRect.Height - 32);
            var radius = Math.Min(dirtyRect.Width * 0.42f, dirtyRect.Height * 0.66f);

            // The full track is drawn first, then three bands over it: start to warning end,
            // warning end to target, and target to end. DrawDonutStroke skips any band with no
            // sweep.
            DrawDonutStroke(canvas, center, radius, _model.StartAngle, _model.EndAngle - _model.StartAngle, Color.FromArgb("#D9DEE2"), 18);
            DrawDonutStroke(canvas, center, radius, _model.StartAngle, _model.WarningEndAngle - _model.StartAngle, Color.FromArgb("#EF1717"), 18);
            DrawDonutStroke(canvas, center, radius, _model.WarningEndAngle, _model.OptimalEndAngle - _model.WarningEndAngle, Color.FromArgb("#F59E0B"), 18);
            DrawDonutStroke(canvas, center, radius, _model.OptimalEndAngle, _model.EndAngle - _model.OptimalEndAngle, Color.FromArgb("#07883E"), 18);

            foreach (var tick in _model.Ticks)
            {
                // Ticks sit outside the band. Major ticks run from 6 to 20 units beyond the radius
                // and minor ones from 9 to 15, so major ones extend further on both ends.
                var outer = PointOnGauge(center, radius + (tick.IsMajor ? 20 : 15), tick.Angle);
                var inner = PointOnGauge(center, radius + (tick.IsMajor ? 6 : 9), tick.Angle);
                canvas.StrokeColor = tick.IsMajor ? Color.FromArgb("#667085") : Color.FromArgb("#98A2B3");
                canvas.StrokeSize = tick.IsMajor ? 1.4f : 1f;
                canvas.DrawLine(outer, inner);

                if (tick.IsMajor)
                {
                    // Major labels are centered in a 48 by 14 box placed 36 units beyond the
                    // radius and use the same compact format as the value labels.
                    var labelPoint = PointOnGauge(center, radius + 36, tick.Angle);
                    canvas.FontColor = Color.FromArgb("#102A2E");
                    canvas.FontSize = 10;
                    canvas.DrawString(FormatCompactValue(tick.Value), labelPoint.X - 24, labelPoint.Y - 7, 48, 14, HorizontalAlignment.Center, VerticalAlignment.Center);
                }
            }

            // The needle stops 18 units inside the radius. It is drawn after the bands and ticks
            // so it paints over them, and the hub circle is drawn last to cover its base.
            var needleTip = PointOnGauge(center, radius - 18, _model.NeedleAngle);
            canvas.StrokeColor = Color.FromArgb("#101828");
            canvas.StrokeSize = 8;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.DrawLine(center, needleTip);

            canvas.FillColor = Color.FromArgb("#85888C");
            canvas.FillCircle(center, 11);
            canvas.StrokeColor = Colors.White;
            canvas.StrokeSize = 2;
            canvas.DrawCircle(center, 11);
        }
    }

    private sealed class LineChartDrawable : IDrawable
    {
        private readonly IReadOnlyList<ChartDisplayPoint> _points;

        public LineChartDrawable(IReadOnlyList<ChartDisplayPoint> points)
        {
            _points = points;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var left = 24f;
            var top = 18f;
            var right = dirtyRect.Width - 14f;
            var bottom = dirtyRect.Height - 28f;

            canvas.StrokeColor = Color.FromArgb("#D9EBE6");
            canvas.StrokeSize = 1;
            canvas.DrawLine(left, bottom, right, bottom);
            canvas.DrawLine(left, top, left, bottom);

            // The axes are drawn before this check, so an empty list still shows a frame.
            if (_points.Count == 0)
            {
                return;
            }

            var coords = GetCoordinates(left, top, right, bottom).ToArray();
            // A single path through all coordinates strokes the line in one call. The dots are
            // filled afterward so they sit on top of it.
            var path = new PathF();
            path.MoveTo(coords[0].X, coords[0].Y);
            for (var index = 1; index < coords.Length; index++)
            {
                path.LineTo(coords[index].X, coords[index].Y);
            }

            canvas.StrokeColor = Color.FromArgb("#0F766E");
            canvas.StrokeSize = 3;
            canvas.StrokeLineCap = LineCap.Round;
            canvas.DrawPath(path);

            canvas.FillColor = Color.FromArgb("#0F766E");
            foreach (var coord in coords)
            {
                canvas.FillCircle(coord.X, coord.Y, 4.5f);
            }
        }

        private IEnumerable<PointF> GetCoordinates(float left, float top, float right, float bottom)
        {
            // Y is normalized between the series minimum and maximum, not between zero and the
            // maximum, so values 10, 20 and 30 map to bottom, middle and top. A flat series gets a
            // range of 1, which places every point on the bottom axis.
            var minValue = _points.Min(point => point.Value);
            var maxValue = _points.Max(point => point.Value);
            var range = maxValue == minValue ? 1m : maxValue - minValue;

            for (var index = 0; index < _points.Count; index++)
            {
                // A single point is centered horizontally. Otherwise the points are spread edge to
                // edge, so 3 points on a plot from 24 to 324 sit at 24, 174 and 324.
                var x = _points.Count <= 1
                    ? (left + right) / 2f
                    : left + ((right - left) * index / (_points.Count - 1));
                var y = bottom - (float)((_points[index].Value - minValue) / range) * (bottom - top);
                yield return new PointF(x, y);
            }
        }
    }

    private sealed class BarChartDrawable : IDrawable
    {
        private readonly IReadOnlyList<ChartDisplayPoint> _points;
        private readonly decimal _maxValue;
        private readonly string? _unit;

        public BarChartDrawable(IReadOnlyList<ChartDisplayPoint> points, decimal maxValue, string? unit)
        {
            _points = points;
            _maxValue = maxValue;
            _unit = unit;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            // The margins reserve 38 units on the left for axis labels and 38 at the bottom for
            // category labels.
            var axisLeft = 38f;
            var top = 18f;
            var right = dirtyRect.Width - 10f;
            var bottom = dirtyRect.Height - 38f;
            var plotHeight = bottom - top;

            canvas.FillColor = Color.FromArgb("#FBFFFD");
            canvas.FillRoundedRectangle(dirtyRect, 12);
            canvas.StrokeColor = Color.FromArgb("#D9EBE6");
            canvas.StrokeSize = 1;
            canvas.DrawRoundedRectangle(dirtyRect.X + 0.5f, dirtyRect.Y + 0.5f, dirtyRect.Width - 1, dirtyRect.Height - 1, 12);

            canvas.FontColor = Color.FromArgb("#344054");
            canvas.FontSize = 10;
            canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
            // The axis labels show the scale at the top, half of it at the middle and 0 at the
            // baseline, right-aligned in the left margin.
            DrawAxisLabel(canvas, FormatCompactValue(_maxValue), 0, top - 7, axisLeft - 6);
            DrawAxisLabel(canvas, FormatCompactValue(_maxValue / 2m), 0, top + plotHeight / 2 - 7, axisLeft - 6);
            DrawAxisLabel(canvas, "0", 0, bottom - 7, axisLeft - 6);

            canvas.StrokeColor = Color.FromArgb("#102A2E");
            canvas.StrokeSize = 2;
            canvas.DrawLine(axisLeft, top, axisLeft, bottom);
            canvas.DrawLine(axisLeft, bottom, right, bottom);

            if (_points.Count == 0)
            {
                return;
            }

            // The plot width is split into equal slots, and each bar takes 58% of its slot, up to
            // 28 units, centered in it.
            var slotWidth = (right - axisLeft) / _points.Count;
            var barWidth = Math.Min(28f, slotWidth * 0.58f);

            for (var index = 0; index < _points.Count; index++)
            {
                var point = _points[index];
                // Heights use absolute values to match the absolute scale computed in
                // CreateBarChart, and are clamped to the plot. They leave 24 units of headroom for
                // the value text and never drop below 5, so a zero still shows a stub. With a
                // scale of 8, a value of 4 fills half of the reduced plot height.
                var ratio = _maxValue <= 0 ? 0m : Math.Abs(point.Value) / _maxValue;
                var barHeight = Math.Max(5, (float)Math.Clamp(ratio, 0m, 1m) * (plotHeight - 24));
                var slotCenter = axisLeft + (slotWidth * index) + (slotWidth / 2);
                var x = slotCenter - (barWidth / 2);
                var barTop = bottom - barHeight;

                canvas.FillColor = GetChartColor(index);
                canvas.FillRoundedRectangle(x, barTop, barWidth, barHeight, 4);

                canvas.FontColor = Color.FromArgb("#102A2E");
                canvas.FontSize = 9;
                canvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
                // The value text sits 16 units above each bar and the category text below the
                // axis, both centered in the bar's slot.
                canvas.DrawString(
                    DashboardMetricDisplayFormatter.FormatValue(point.Value, _unit),
                    slotCenter - slotWidth / 2,
                    barTop - 16,
                    slotWidth,
                    12,
                    HorizontalAlignment.Center,
                    VerticalAlignment.Center);

                canvas.FontColor = Color.FromArgb("#344054");
                canvas.FontSize = 9;
                canvas.DrawString(
                    TrimChartLabel(point.Label),
                    slotCenter - slotWidth / 2,
                    bottom + 8,
                    slotWidth,
                    24,
                    HorizontalAlignment.Center,
                    VerticalAlignment.Top);
            }
        }

        private static void DrawAxisLabel(ICanvas canvas, string text, float x, float y, float width)
        {
            canvas.DrawString(
                text,
                x,
                y,
                width,
                14,
                HorizontalAlignment.Right,
                VerticalAlignment.Center);
        }
    }

    private sealed class PieChartDrawable : IDrawable
    {
        private readonly IReadOnlyList<ChartDisplayPoint> _points;

        public PieChartDrawable(IReadOnlyList<ChartDisplayPoint> points)
        {
            _points = points;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            var diameter = Math.Min(dirtyRect.Width, dirtyRect.Height) - 18;
            var center = new PointF(dirtyRect.Center.X, dirtyRect.Center.Y);
            var radius = diameter / 2;
            // Negative values count as 0 in both the total and the slices, so they take no share
            // of the ring.
            var total = _points.Sum(point => Math.Max(0m, point.Value));

            // When there is nothing positive to show, a plain full ring is drawn instead of
            // slices.
            if (total <= 0)
            {
                DrawDonutStroke(canvas, center, radius, 0, 360, Color.FromArgb("#D9EBE6"), 26);
                return;
            }

            // Slices start at the top and run clockwise in list order, which GetPieBarChartPoints
            // sorts by descending value. Values 30 and 10 give sweeps of 270 and 90 degrees.
            var start = 0d;
            for (var index = 0; index < _points.Count; index++)
            {
                var sweep = (double)(Math.Max(0m, _points[index].Value) / total * 360m);
                if (sweep > 0)
                {
                    DrawDonutStroke(canvas, center, radius, start, sweep, GetChartColor(index), 26);
                }

                start += sweep;
            }
        }
    }
}
