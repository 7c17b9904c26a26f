using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace TordaTix.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The 44-wide canvas holds the 40-wide labels with 4 to spare; its 144 height matches the grid
    /// and point canvases, so a given Y lines up across all three.
    /// </summary>
    internal static readonly ITemplate<Panel?> ValueAxisPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 44, Height = 144 });

    internal static readonly IDataTemplate ValueAxisLabelTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            var label = new TextBlock
            {
                Width = 40,
                HorizontalAlignment = HorizontalAlignment.Right,
                Opacity = 0.72,
                TextAlignment = TextAlignment.Right
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));

            var transform = new TranslateTransform { X = 0 };
            // The binding's third argument is the label, so Y resolves against the label's
            // DataContext; a transform has no DataContext of its own.
            transform.Bind(TranslateTransform.YProperty, new Binding("Y"), label);
            label.RenderTransform = transform;
            return label;
        });

    internal static readonly ITemplate<Panel?> GridLinesPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 520, Height = 144 });

    internal static readonly IDataTemplate GridLineTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            var line = new Border
            {
                Width = 492,
                Height = 1,
                Opacity = 0.72
            };
            // Bound as a resource observable rather than set once, so the line recolours when the
            // theme's StrokeBrush changes.
            line.Bind(Border.BackgroundProperty, line.GetResourceObservable("StrokeBrush"));

            // X of 14 with a width of 492 leaves 14 units free at each end of the 520-wide canvas.
            var transform = new TranslateTransform { X = 14 };
            transform.Bind(TranslateTransform.YProperty, new Binding("Y"), line);
            line.RenderTransform = transform;
            return line;
        });

    internal static readonly ITemplate<Panel?> PointsPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 520, Height = 144 });

    internal static readonly IDataTemplate PointTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            // Each marker is a 24x24 box offset by the bound X and Y, so X and Y place its
            // top-left corner; the 15x15 dot is centred inside it, 12 units in on each axis.
            var marker = new Border
            {
                Width = 24,
                Height = 24,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                CornerRadius = new CornerRadius(12)
            };
            marker.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

            var transform = new TranslateTransform();
            transform.Bind(TranslateTransform.XProperty, new Binding("X"), marker);
            transform.Bind(TranslateTransform.YProperty, new Binding("Y"), marker);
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
            dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable("AccentBrush"));
            dot.Bind(Border.BorderBrushProperty, dot.GetResourceObservable("LogPanelBrush"));
            return marker;
        });

    internal static readonly ITemplate<Panel?> CategoryAxisPanelTemplate =
        new FuncTemplate<Panel?>(() => new Canvas { Width = 520, Height = 28 });

    internal static readonly IDataTemplate CategoryLabelTemplate =
        new FuncDataTemplate<object?>((_, _) =>
        {
            var label = new TextBlock
            {
                Width = 24,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.72,
                TextAlignment = TextAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

            // The shift of 4 pushes labels down off the top edge of the 28-high axis strip.
            var transform = new TranslateTransform { Y = 4 };
            transform.Bind(TranslateTransform.XProperty, new Binding("X"), label);
            label.RenderTransform = transform;
            return label;
        });
}
