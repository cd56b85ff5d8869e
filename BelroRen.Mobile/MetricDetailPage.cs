/*
 * Builds a read-only detail screen for one dashboard metric, entirely in code, from a
 * DashboardMetricDetailContext passed to the constructor. The constructor stacks a hero card, a
 * focus card and a stat grid, then adds series, summary and threshold panels only when their data
 * is present, all inside a scroll view. Each visual block goes through CreateCard, so every card
 * shares one rounded, shadowed border style; CreatePanel, CreateListItem and CreateStatCard are
 * layered on top of it. Status strings are turned into colors and display text by
 * DashboardMetricDisplayFormatter. Phone idiom switches the stat and threshold grids to a single
 * column.
 */
using BelroRen.Mobile.Rendering;
using BelroRen.Shared.Metadata;
using BelroRen.Shared.Metrics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace BelroRen.Mobile;

public sealed class MetricDetailPage : ContentPage
{
    /// <summary>
    /// A null context throws ArgumentNullException before any view is built. The order of the
    /// Children.Add calls fixes the vertical order on screen: hero, focus card, stats, then the
    /// optional panels.
    /// </summary>
    public MetricDetailPage(DashboardMetricDetailContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Title = context.Widget.Title;
        BackgroundColor = Color.FromArgb("#F4FBFA");

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(20, 16, 20, 28),
            Spacing = 16
        };

        content.Children.Add(CreateHero(context));
        content.Children.Add(CreateSelectedContext(context));
        content.Children.Add(CreateStatGrid(context));

        // An empty series skips the panel entirely, so the page never shows a "0 points" list.
        if (context.Metric.Series.Count > 0)
        {
            content.Children.Add(CreateSeriesPanel(context));
        }

        if (context.Metric.SummaryRows.Count > 0)
        {
            content.Children.Add(CreateSummaryPanel(context));
        }

        // The threshold panel is added only when Thresholds is set; CreateThresholdPanel depends
        // on this check because it dereferences Thresholds with the null-forgiving operator.
        if (context.Widget.Thresholds is not null)
        {
            content.Children.Add(CreateThresholdPanel(context));
        }

        // The scroll view lets the page grow past the screen height when the series or summary
        // lists are long.
        Content = new ScrollView
        {
            Content = content
        };
    }

    /// <summary>
    /// The large value label, the status line and the card's background and border all take their
    /// colors from the metric's status, so the whole hero card reflects one status. The tenant,
    /// role, widget and id grid is appended last.
    /// </summary>
    private static View CreateHero(DashboardMetricDetailContext context)
    {
        var metric = context.Metric;
        var statusColor = DashboardMetricDisplayFormatter.ResolveStatusColor(metric.Status);

        var headerStack = new VerticalStackLayout
        {
            Spacing = 8
        };

        headerStack.Children.Add(new Label
        {
            Text = "Metric detail",
            FontSize = 12,
            TextColor = Color.FromArgb("#5C6F73"),
            TextTransform = TextTransform.Uppercase
        });

        headerStack.Children.Add(new Label
        {
            Text = context.Widget.Title,
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#102A2E")
        });

        headerStack.Children.Add(new Label
        {
            Text = metric.DisplayName,
            FontSize = 15,
            TextColor = Color.FromArgb("#5C6F73")
        });

        headerStack.Children.Add(new Label
        {
            Text = DashboardMetricDisplayFormatter.FormatMetricValue(metric),
            FontSize = 38,
            FontAttributes = FontAttributes.Bold,
            TextColor = statusColor
        });

        // When Unit is empty or whitespace only the status is shown; otherwise both are joined,
        // e.g. Unit "ms" and Status "Warning" give "ms | Warning".
        headerStack.Children.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(metric.Unit)
                ? metric.Status
                : $"{metric.Unit} | {metric.Status}",
            FontSize = 14,
            TextColor = statusColor
        });

        headerStack.Children.Add(new Label
        {
            Text = $"Updated {DashboardMetricDisplayFormatter.FormatTimestamp(metric.LastUpdatedUtc)}",
            FontSize = 13,
            TextColor = Color.FromArgb("#5C6F73")
        });

        headerStack.Children.Add(CreateMetaRow(context));

        return CreateCard(
            headerStack,
            DashboardMetricDisplayFormatter.ResolveStatusBackground(metric.Status),
            DashboardMetricDisplayFormatter.ResolveStatusBorder(metric.Status));
    }

    /// <summary>
    /// Two equal-width columns and two auto-height rows make a 2x2 grid. AddMetaCell takes column
    /// before row, so Tenant sits top-left, Role top-right, Widget bottom-left and Metric id
    /// bottom-right.
    /// </summary>
    private static View CreateMetaRow(DashboardMetricDetailContext context)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            ],
            RowDefinitions =
            [
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            ],
            ColumnSpacing = 12,
            RowSpacing = 8
        };

        AddMetaCell(grid, 0, 0, "Tenant", context.Metric.TenantId);
        AddMetaCell(grid, 1, 0, "Role", context.DashboardRole);
        AddMetaCell(grid, 0, 1, "Widget", context.Widget.Type);
        AddMetaCell(grid, 1, 1, "Metric id", context.Metric.MetricId);

        return grid;
    }

    /// <summary>
    /// Exactly one of three cards is returned. A selected summary row takes precedence over a
    /// selected series point, so when both are set only the row is shown. With neither set, a
    /// neutral card shows the trend text and the widget's data endpoint.
    /// </summary>
    private static View CreateSelectedContext(DashboardMetricDetailContext context)
    {
        if (context.SelectedRow is { } selectedRow)
        {
            var rowContent = new VerticalStackLayout
            {
                Spacing = 6
            };

            rowContent.Children.Add(new Label
            {
                Text = "Selected summary row",
                FontSize = 12,
                TextColor = Color.FromArgb("#5C6F73"),
                TextTransform = TextTransform.Uppercase
            });

            rowContent.Children.Add(new Label
            {
                Text = selectedRow.Label,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#102A2E")
            });

            rowContent.Children.Add(new Label
            {
                Text = selectedRow.Value,
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = DashboardMetricDisplayFormatter.ResolveStatusColor(selectedRow.Status)
            });

            rowContent.Children.Add(new Label
            {
                Text = DashboardMetricDisplayFormatter.GetStatusDisplay(selectedRow.Status),
                FontSize = 13,
                TextColor = Color.FromArgb("#5C6F73")
            });

            return CreateCard(
                rowContent,
                DashboardMetricDisplayFormatter.ResolveStatusBackground(selectedRow.Status),
                DashboardMetricDisplayFormatter.ResolveStatusBorder(selectedRow.Status));
        }

        // The point's value is formatted with the metric's unit, and its colors come from the
        // metric's overall status rather than anything on the point itself.
        if (context.SelectedSeriesPoint is { } selectedPoint)
        {
            var pointContent = new VerticalStackLayout
            {
                Spacing = 6
            };

            pointContent.Children.Add(new Label
            {
                Text = "Selected trend point",
                FontSize = 12,
                TextColor = Color.FromArgb("#5C6F73"),
                TextTransform = TextTransform.Uppercase
            });

            pointContent.Children.Add(new Label
            {
                Text = selectedPoint.Label,
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.FromArgb("#102A2E")
            });

            pointContent.Children.Add(new Label
            {
                Text = DashboardMetricDisplayFormatter.FormatValue(selectedPoint.Value, context.Metric.Unit),
                FontSize = 24,
                FontAttributes = FontAttributes.Bold,
                TextColor = DashboardMetricDisplayFormatter.ResolveStatusColor(context.Metric.Status)
            });

            pointContent.Children.Add(new Label
            {
                Text = DashboardMetricDisplayFormatter.FormatPointTimestamp(selectedPoint),
                FontSize = 13,
                TextColor = Color.FromArgb("#5C6F73")
            });

            return CreateCard(
                pointContent,
                DashboardMetricDisplayFormatter.ResolveStatusBackground(context.Metric.Status),
                DashboardMetricDisplayFormatter.ResolveStatusBorder(context.Metric.Status));
        }

        // This fallback card passes no colors, so CreateCard gives it the default white background
        // and light border.
        var defaultContent = new VerticalStackLayout
        {
            Spacing = 6
        };

        defaultContent.Children.Add(new Label
        {
            Text = "Current focus",
            FontSize = 12,
            TextColor = Color.FromArgb("#5C6F73"),
            TextTransform = TextTransform.Uppercase
        });

        defaultContent.Children.Add(new Label
        {
            Text = DashboardMetricDisplayFormatter.GetTrendText(context.Metric),
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Color.FromArgb("#102A2E")
        });

        defaultContent.Children.Add(new Label
        {
            Text = context.Widget.DataEndpoint,
            FontSize = 13,
            TextColor = Color.FromArgb("#5C6F73")
        });

        return CreateCard(defaultContent);
    }

    /// <summary>
    /// Phones get one column and other idioms two, so the four stat cards form a 4x1 or 2x2 grid.
    /// </summary>
    private static View CreateStatGrid(DashboardMetricDetailContext context)
    {
        var isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;
        var columns = isPhone ? 1 : 2;

        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12
        };

        for (var index = 0; index < columns; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        var cards = new[]
        {
            CreateStatCard("Trend", DashboardMetricDisplayFormatter.GetTrendText(context.Metric)),
            CreateStatCard("Status", context.Metric.Status),
            CreateStatCard("Series points", context.Metric.Series.Count.ToString()),
            CreateStatCard("Summary rows", context.Metric.SummaryRows.Count.ToString())
        };

        // Each card's row is index / columns and its column is index % columns; with 2 columns,
        // index 3 lands in row 1, column 1, and with 1 column it lands in row 3.
        for (var index = 0; index < cards.Length; index++)
        {
            // Row indexes grow by at most one per iteration, so adding a row whenever the computed
            // row reaches the current row count keeps exactly as many rows as needed.
            if (index / columns >= grid.RowDefinitions.Count)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            grid.Add(cards[index], index % columns, index / columns);
        }

        return grid;
    }

    private static View CreateSeriesPanel(DashboardMetricDetailContext context)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 10
        };

        // An index loop is used because each position is compared with context.SeriesIndex to
        // highlight the selected point; when SeriesIndex matches no position, no item is
        // highlighted.
        for (var index = 0; index < context.Metric.Series.Count; index++)
        {
            var point = context.Metric.Series[index];
            stack.Children.Add(
                CreateListItem(
                    kicker: "Trend point",
                    title: point.Label,
                    value: DashboardMetricDisplayFormatter.FormatValue(point.Value, context.Metric.Unit),
                    meta: DashboardMetricDisplayFormatter.FormatPointTimestamp(point),
                    isSelected: context.SeriesIndex == index));
        }

        return CreatePanel(
            title: "Trend history",
            meta: $"{context.Metric.Series.Count} points",
            content: stack);
    }

    private static View CreateSummaryPanel(DashboardMetricDetailContext context)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 10
        };

        // Same pattern as the series panel, matched against context.RowIndex; here each value
        // label is also colored by that row's own status.
        for (var index = 0; index < context.Metric.SummaryRows.Count; index++)
        {
            var row = context.Metric.SummaryRows[index];
            stack.Children.Add(
                CreateListItem(
                    kicker: "Summary row",
                    title: row.Label,
                    value: row.Value,
                    meta: DashboardMetricDisplayFormatter.GetStatusDisplay(row.Status),
                    isSelected: context.RowIndex == index,
                    valueColor: DashboardMetricDisplayFormatter.ResolveStatusColor(row.Status)));
        }

        return CreatePanel(
            title: "Summary breakdown",
            meta: $"{context.Metric.SummaryRows.Count} rows",
            content: stack);
    }

    private static View CreateThresholdPanel(DashboardMetricDetailContext context)
    {
        // Only the constructor calls this, and only after confirming Thresholds is non-null.
        var thresholds = context.Widget.Thresholds!;
        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 12
        };

        // Three columns off phones let all three threshold cards share one row; on a phone they
        // stack into three rows.
        var visibleColumns = DeviceInfo.Idiom == DeviceIdiom.Phone ? 1 : 3;
        for (var index = 0; index < visibleColumns; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        var thresholdCards = new[]
        {
            CreateStatCard("Critical", thresholds.Critical.ToString("0.##")),
            CreateStatCard("Warning", thresholds.Warning.ToString("0.##")),
            CreateStatCard("Target", thresholds.Optimal.ToString("0.##"))
        };

        for (var index = 0; index < thresholdCards.Length; index++)
        {
            if (index / visibleColumns >= grid.RowDefinitions.Count)
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            grid.Add(thresholdCards[index], index % visibleColumns, index / visibleColumns);
        }

        return CreatePanel("Threshold guide", null, grid);
    }

    /// <summary>
    /// The header puts the title in a star-width column and the optional meta text in an auto-width
    /// second column. A null or whitespace meta adds no label, which is how the threshold panel
    /// shows a title only.
    /// </summary>
    private static View CreatePanel(string title, string? meta, View content)
    {
        var header = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            ],
            ColumnSpacing = 12
        };

        var headerStack = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label
                {
                    Text = title,
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.FromArgb("#102A2E")
                }
            }
        };

        // Added without a column setting, so the title stack sits in column 0.
        header.Add(headerStack);

        if (!string.IsNullOrWhiteSpace(meta))
        {
            var metaLabel = new Label
            {
                Text = meta,
                FontSize = 13,
                TextColor = Color.FromArgb("#5C6F73"),
                VerticalTextAlignment = TextAlignment.Center
            };

            // The column is set before the label joins the grid so the meta text lands in the
            // auto-width column beside the title.
            Grid.SetColumn(metaLabel, 1);
            header.Children.Add(metaLabel);
        }

        var panelContent = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                header,
                content
            }
        };

        return CreateCard(panelContent);
    }

    /// <summary>
    /// Builds one row of a series or summary list: a stack of kicker, title and meta text plus a
    /// bold value label aligned to the end. The value uses valueColor when given, otherwise the
    /// default dark text color. A selected item gets a tinted background and a teal border instead
    /// of the standard white card.
    /// </summary>
    private static View CreateListItem(
        string kicker,
        string title,
        string value,
        string meta,
        bool isSelected,
        Color? valueColor = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            [
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            ],
            ColumnSpacing = 12,
            Children =
            {
                new VerticalStackLayout
                {
                    Spacing = 2,
                    Children =
                    {
                        new Label
                        {
                            Text = kicker,
                            FontSize = 11,
                            TextColor = Color.FromArgb("#5C6F73"),
                            TextTransform = TextTransform.Uppercase
                        },
                        new Label
                        {
                            Text = title,
                            FontSize = 16,
                            FontAttributes = FontAttributes.Bold,
                            TextColor = Color.FromArgb("#102A2E")
                        },
                        new Label
                        {
                            Text = meta,
                            FontSize = 12,
                            TextColor = Color.FromArgb("#5C6F73")
                        }
                    }
                },
                new Label
                {
                    Text = value,
                    FontSize = 17,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = valueColor ?? Color.FromArgb("#102A2E"),
                    HorizontalTextAlignment = TextAlignment.End,
                    VerticalTextAlignment = TextAlignment.Center
                }
            }
        };

        // Only the colors change with selection; padding, corner radius and shadow stay the same
        // as every other card.
        return CreateCard(
            grid,
            backgroundColor: isSelected ? Color.FromArgb("#F7FFFD") : Colors.White,
            strokeColor: isSelected ? Color.FromArgb("#0F766E") : Color.FromArgb("#E4ECE9"));
    }

    /// <summary>
    /// A small label-over-value tile used by both the stat grid and the threshold grid, drawn with
    /// the default card colors.
    /// </summary>
    private static View CreateStatCard(string label, string value)
    {
        return CreateCard(
            new VerticalStackLayout
            {
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        Text = label,
                        FontSize = 12,
                        TextColor = Color.FromArgb("#5C6F73"),
                        TextTransform = TextTransform.Uppercase
                    },
                    new Label
                    {
                        Text = value,
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = Color.FromArgb("#102A2E")
                    }
                }
            });
    }

    /// <summary>
    /// Shared wrapper for every card on the page: 18 padding, an 18 corner radius and a soft shadow
    /// offset 8 downward. A null background falls back to white and a null stroke to the light
    /// border color, so callers pass colors only for status or selection tinting.
    /// </summary>
    private static Border CreateCard(View content, Color? backgroundColor = null, Color? strokeColor = null)
    {
        return new Border
        {
            Padding = 18,
            BackgroundColor = backgroundColor ?? Colors.White,
            Stroke = new SolidColorBrush(strokeColor ?? Color.FromArgb("#E4ECE9")),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle
            {
                CornerRadius = 18
            },
            Shadow = new Shadow
            {
                Offset = new Point(0, 8),
                Radius = 16,
                Opacity = 0.12f,
                Brush = Brush.Black
            },
            Content = content
        };
    }

    /// <summary>
    /// Column comes before row in the parameter list; the attached Grid properties are set before
    /// the cell is added so it is placed in its intended slot.
    /// </summary>
    private static void AddMetaCell(Grid grid, int column, int row, string label, string value)
    {
        var cell = new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                new Label
                {
                    Text = label,
                    FontSize = 11,
                    TextColor = Color.FromArgb("#5C6F73"),
                    TextTransform = TextTransform.Uppercase
                },
                new Label
                {
                    Text = value,
                    FontSize = 14,
                    TextColor = Color.FromArgb("#102A2E")
                }
            }
        };

        Grid.SetColumn(cell, column);
        Grid.SetRow(cell, row);
        grid.Children.Add(cell);
    }
}
