/*
 * Builds the main window and the code-made templates behind its chart and issue list. The chart
 * has four layers: a value axis, grid lines, data points and a category axis. Each layer gets a
 * fixed-size Canvas as its panel and an item template. Every item sits at the canvas origin and is
 * moved by a TranslateTransform bound to coordinates on its DataContext, so the view models set
 * pixel positions and the view does no scaling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTix.UI.ViewModels;

namespace TordaTix.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// XAML cannot name an instance method as a template, so the issue list gets its card builder
    /// here, once the named controls exist.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // The factory ignores the item and the container arguments; each issue row gets a new
        // card, and the card's bindings get their values from the DataContext that the list sets
        // on it.
        DiagnosticsIssues.ItemTemplate = new FuncDataTemplate<DiagnosticsIssueItemViewModel>(
            (_, _) => BuildDiagnosticsGroupCard());
    }

    /// <summary>
    /// The 44-unit width leaves a 4-unit gap to the right of the 40-unit labels built below.
    /// </summary>
    public static readonly ITemplate<Panel?> ValueAxisPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 44, Height = 144 });

    public static readonly IDataTemplate ValueAxisLabelTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            // Right alignment inside a fixed 40-unit width lines the numbers up on their right
            // edges, whatever their length.
            var label = new TextBlock
            {
                Width = 40,
                HorizontalAlignment = HorizontalAlignment.Right,
                Opacity = 0.72,
                TextAlignment = TextAlignment.Right
            };
            label.Bind(TextBlock.TextProperty, new Binding("Text"));

            // Only Y is bound, so LabelTop moves a label up or down and every label keeps the same
            // left edge.
            var transform = new TranslateTransform { X = 0 };
            // The binding's source is the label, so LabelTop resolves against the label's
            // DataContext; a transform has no DataContext of its own.
            transform.Bind(TranslateTransform.YProperty, new Binding("DataContext.LabelTop") { Source = label });
            // A render transform shifts the drawn label without changing its layout slot, so the
            // Canvas still places every item at 0,0.
            label.RenderTransform = transform;
            return label;
        });

    public static readonly ITemplate<Panel?> GridLinesPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 520, Height = 144 });

    public static readonly IDataTemplate GridLineTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            // Starting at X = 14, a 492-unit line ends at 506 on the 520-wide canvas, which leaves
            // 14 units clear at each end.
            var line = new Border
            {
                Width = 492,
                Height = 1,
                Opacity = 0.72
            };
            // A resource observable rather than a one-time lookup, so the line repaints if
            // StrokeBrush changes after the line is built.
            line.Bind(Border.BackgroundProperty, line.GetResourceObservable("StrokeBrush"));

            var transform = new TranslateTransform { X = 14 };
            // The same pattern as the value labels: the line's own DataContext supplies Y.
            transform.Bind(TranslateTransform.YProperty, new Binding("DataContext.Y") { Source = line });
            line.RenderTransform = transform;
            return line;
        });

    public static readonly ITemplate<Panel?> PointsPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 520, Height = 144 });

    public static readonly IDataTemplate PointTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            // Each marker is a 24x24 box offset by the bound Left and Top, so they place its
            // top-left corner; the 15x15 dot is centred inside it, 12 units in on each axis.
            var marker = new Border
            {
                Width = 24,
                Height = 24,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(12)
            };
            marker.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            var transform = new TranslateTransform();
            // With Left = 100 and Top = 40, the dot's centre falls at 112, 52 on the canvas.
            transform.Bind(TranslateTransform.XProperty, new Binding("DataContext.Left") { Source = marker });
            transform.Bind(TranslateTransform.YProperty, new Binding("DataContext.Top") { Source = marker });
            marker.RenderTransform = transform;

            var dot = new Border
            {
                Width = 15,
                Height = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(7.5),
                BorderThickness = new Thickness(2)
            };
            marker.Child = dot;
            // Both dot colours come from live resource bindings, so the dot follows any change to
            // these brushes.
            dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable("AccentBrush"));
            dot.Bind(Border.BorderBrushProperty, dot.GetResourceObservable("LogPanelBrush"));
            return marker;
        });

    public static readonly ITemplate<Panel?> CategoryAxisPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 520, Height = 28 });

    public static readonly IDataTemplate CategoryLabelTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            // The 24-unit width matches the point markers, so a label given the same Left value
            // centres under its point.
            var label = new TextBlock
            {
                Width = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.72,
                TextAlignment = TextAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Text"));
            label.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

            // The fixed Y of 4 drops every label 4 units below the top of the 28-unit axis canvas;
            // only X follows the data.
            var transform = new TranslateTransform { Y = 4 };
            transform.Bind(TranslateTransform.XProperty, new Binding("DataContext.Left") { Source = label });
            label.RenderTransform = transform;
            return label;
        });
}
