/*
 * Plots three metrics from a bound sample collection as glowing line-and-area series on a canvas.
 * Collection changes, canvas resizes and checkbox toggles all go through ScheduleRedraw, which
 * keeps at most one Redraw queued on the dispatcher. Redraw rebuilds the grid lines, shows the
 * empty text when there is too little data or no canvas size, and otherwise recomputes the points
 * of each checked series. Each series' shapes are created once and placed on the canvas in the
 * constructor; after that only their points and visibility change.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using GuiTestStudio.Models;

namespace GuiTestStudio.Views;

public partial class MetricsChartControl : UserControl
{
    private static readonly Color CpuColor = Color.FromRgb(0x39, 0xE5, 0xFF);
    private static readonly Color RamColor = Color.FromRgb(0xFF, 0x3D, 0x9E);
    private static readonly Color SubProcessColor = Color.FromRgb(0x5C, 0xFF, 0x9E);
    private static readonly Brush GridLineBrush = CreateFrozen(
        new SolidColorBrush(Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF)));

    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(ObservableCollection<ProcessMetricSample>),
            typeof(MetricsChartControl), new PropertyMetadata(null, OnSamplesChanged));

    /// <summary>
    /// The samples to plot. The chart only subscribes to <c>CollectionChanged</c>. It never
    /// mutates the collection, and it unsubscribes when the reference changes.
    /// </summary>
    public ObservableCollection<ProcessMetricSample>? Samples
    {
        get => (ObservableCollection<ProcessMetricSample>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    private readonly Series _cpuSeries = CreateSeries(CpuColor);
    private readonly Series _ramSeries = CreateSeries(RamColor);
    private readonly Series _subProcessSeries = CreateSeries(SubProcessColor);
    /// <summary>
    /// Set from the moment a redraw is queued until it starts running, so repeated ScheduleRedraw
    /// calls in between queue nothing more.
    /// </summary>
    private bool _redrawPending;

    public MetricsChartControl()
    {
        InitializeComponent();
        // Fill is added before Line so each line paints over its own area. Later series paint over
        // earlier ones, so the sub-process series ends up on top.
        foreach (var series in new[] { _cpuSeries, _ramSeries, _subProcessSeries })
        {
            ChartCanvas.Children.Add(series.Fill);
            ChartCanvas.Children.Add(series.Line);
        }
    }

    private sealed class Series
    {
        public required Polygon Fill { get; init; }
        public required Polyline Line { get; init; }
    }

    private static Series CreateSeries(Color color)
    {
        // At angle 90 the gradient runs top to bottom. It starts at alpha 85 under the line and
        // fades to transparent at the bottom edge.
        var fill = new LinearGradientBrush(
            Color.FromArgb(85, color.R, color.G, color.B), Color.FromArgb(0, color.R, color.G, color.B), 90);
        fill.Freeze();
        return new Series
        {
            Fill = new Polygon { Fill = fill },
            Line = new Polyline
            {
                Stroke = CreateFrozen(new SolidColorBrush(color)),
                StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Effect = new DropShadowEffect
                {
                    Color = color, BlurRadius = 14, ShadowDepth = 0, Opacity = 0.9
                }
            }
        };
    }

    private static Brush CreateFrozen(Brush brush)
    {
        brush.Freeze();
        return brush;
    }

    private static void OnSamplesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (MetricsChartControl)d;
        // Moving the handler keeps a replaced collection from triggering redraws of this chart.
        if (e.OldValue is INotifyCollectionChanged old)
            old.CollectionChanged -= chart.OnHistoryChanged;
        if (e.NewValue is INotifyCollectionChanged next)
            next.CollectionChanged += chart.OnHistoryChanged;
        // Also redraws when the new value is null, so the series are hidden and the empty text
        // appears.
        chart.ScheduleRedraw();
    }

    private void OnHistoryChanged(object? sender, NotifyCollectionChangedEventArgs e) => ScheduleRedraw();

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => ScheduleRedraw();

    private void SeriesToggle_Changed(object sender, RoutedEventArgs e) => ScheduleRedraw();

    /// <summary>
    /// Coalesces bursts of updates into one repaint at render priority on the dispatcher.
    /// </summary>
    private void ScheduleRedraw()
    {
        if (_redrawPending) return;
        _redrawPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            // Cleared before Redraw, so any change raised from here on queues a fresh repaint
            // instead of being dropped.
            _redrawPending = false;
            Redraw();
        });
    }

    private void Redraw()
    {
        // Grid lines are recreated on every pass, while series shapes are reused.
        GridLinesCanvas.Children.Clear();
        double width = ChartCanvas.ActualWidth;
        double height = ChartCanvas.ActualHeight;
        var samples = Samples;
        // Needs at least two samples because UpdateSeries spaces x by Count - 1 and a single point
        // draws no line.
        bool hasData = samples is { Count: >= 2 } && width > 0 && height > 0;

        EmptyText.Visibility = hasData ? Visibility.Collapsed : Visibility.Visible;
        // Unchecked series are only hidden. Their stale points stay until they are checked and
        // redrawn.
        SetSeriesVisible(_cpuSeries, hasData && CpuCheck.IsChecked == true);
        SetSeriesVisible(_ramSeries, hasData && RamCheck.IsChecked == true);
        SetSeriesVisible(_subProcessSeries, hasData && SubProcessCheck.IsChecked == true);
        if (!hasData) return;

        DrawGridLines(width, height);
        if (CpuCheck.IsChecked == true)
            UpdateSeries(_cpuSeries, samples!, s => Math.Clamp(s.CpuPercent, 0, 100), 0, 100, width, height);
        if (RamCheck.IsChecked == true)
            UpdateSeries(_ramSeries, samples!, s => s.WorkingSetBytes / 1024.0 / 1024.0, 0, null, width, height);
        if (SubProcessCheck.IsChecked == true)
            UpdateSeries(_subProcessSeries, samples!, s => s.SubProcessCount, 0, null, width, height);
    }

    private static void SetSeriesVisible(Series series, bool visible)
    {
        var state = visible ? Visibility.Visible : Visibility.Collapsed;
        series.Fill.Visibility = state;
        series.Line.Visibility = state;
    }

    private void DrawGridLines(double width, double height)
    {
        const int divisions = 4;
        for (int i = 0; i <= divisions; i++)
        {
            // With height 200 this gives y = 0, 50, 100, 150 and 200, which is five lines
            // including the top and bottom edges.
            double y = height * i / divisions;
            GridLinesCanvas.Children.Add(new Line
            {
                X1 = 0, Y1 = y, X2 = width, Y2 = y,
                Stroke = GridLineBrush, StrokeThickness = 1
            });
        }
    }

    /// <param name="fixedMax">Null auto-scales the Y axis to the samples' peak
    /// (RAM and sub-process count); a value pins the axis (CPU at 100). Every series shares
    /// the same left edge (oldest sample) and right edge (newest sample).</param>
    private static void UpdateSeries(Series series, ObservableCollection<ProcessMetricSample> samples,
        Func<ProcessMetricSample, double> select, double fixedMin, double? fixedMax, double width, double height)
    {
        var values = samples.Select(select).ToArray();
        // Auto-scaling adds 15% headroom above the peak. Example: a peak of 200 gives max 230. If
        // every value is 0, the floor of 1 keeps the division finite and the line sits on the
        // bottom edge.
        double max = fixedMax ?? Math.Max(values.Max() * 1.15, 1);

        var linePoints = new PointCollection(values.Length);
        for (int i = 0; i < values.Length; i++)
        {
            // Spreads the samples evenly from the left edge to the right edge. Example: 5 values
            // at width 400 land at x = 0, 100, 200, 300, 400.
            double x = values.Length == 1 ? 0 : width * i / (values.Length - 1);
            double fraction = max > fixedMin ? (values[i] - fixedMin) / (max - fixedMin) : 0;
            // Canvas y grows downward, so the fraction is inverted. Example: 115 of max 230 at
            // height 200 gives y = 100.
            double y = height - (Math.Clamp(fraction, 0, 1) * height);
            linePoints.Add(new Point(x, y));
        }
        series.Line.Points = linePoints;

        // Appends the bottom-right and bottom-left corners so the polygon closes along the bottom
        // and fills the area under the line.
        series.Fill.Points = new PointCollection(linePoints) { new Point(width, height), new Point(0, height) };
    }
}
