/*
 * Draws a horizontal track with one thumb at Value, fills the part left of the thumb as active,
 * and lets a pointer press or drag set Value. Values map linearly to x positions on a track inset
 * by the thumb radius, through ValueToX for drawing and XToValue for input. A press jumps the
 * thumb to the pointer and captures it. Moves update Value only while this control holds the
 * capture, and a release gives the capture up. Values written by the pointer come from XToValue,
 * which clamps x to the track.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TordaTix.UI.Controls;

public sealed class ValueSlider : Control
{
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<ValueSlider, double>(
            nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<ValueSlider, double>(
            nameof(Maximum),
            defaultValue: 100);

    /// <summary>
    /// Two-way by default, so pointer changes write back to a bound source.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<ValueSlider, double>(
            nameof(Value),
            defaultValue: 0,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> TrackThicknessProperty =
        AvaloniaProperty.Register<ValueSlider, double>(
            nameof(TrackThickness),
            defaultValue: 4);

    public static readonly StyledProperty<double> ThumbDiameterProperty =
        AvaloniaProperty.Register<ValueSlider, double>(
            nameof(ThumbDiameter),
            defaultValue: 18);

    public static readonly StyledProperty<IBrush> InactiveTrackBrushProperty =
        AvaloniaProperty.Register<ValueSlider, IBrush>(
            nameof(InactiveTrackBrush),
            new SolidColorBrush(Color.Parse("#D7DEE4")));

    public static readonly StyledProperty<IBrush> ActiveTrackBrushProperty =
        AvaloniaProperty.Register<ValueSlider, IBrush>(
            nameof(ActiveTrackBrush),
            new SolidColorBrush(Color.Parse("#2F9E58")));

    public static readonly StyledProperty<IBrush> ThumbBrushProperty =
        AvaloniaProperty.Register<ValueSlider, IBrush>(
            nameof(ThumbBrush),
            new SolidColorBrush(Color.Parse("#2F9E58")));

    public static readonly StyledProperty<IBrush> ThumbBorderBrushProperty =
        AvaloniaProperty.Register<ValueSlider, IBrush>(
            nameof(ThumbBorderBrush),
            Brushes.Transparent);

    static ValueSlider()
    {
        // A change to any of these properties invalidates the visual, so Render runs again.
        AffectsRender<ValueSlider>(
            MinimumProperty,
            MaximumProperty,
            ValueProperty,
            TrackThicknessProperty,
            ThumbDiameterProperty,
            InactiveTrackBrushProperty,
            ActiveTrackBrushProperty,
            ThumbBrushProperty,
            ThumbBorderBrushProperty);
    }

    public ValueSlider()
    {
        Height = 48;
        MinHeight = 48;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    public double Minimum
    {
        get => GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double TrackThickness
    {
        get => GetValue(TrackThicknessProperty);
        set => SetValue(TrackThicknessProperty, value);
    }

    public double ThumbDiameter
    {
        get => GetValue(ThumbDiameterProperty);
        set => SetValue(ThumbDiameterProperty, value);
    }

    public IBrush InactiveTrackBrush
    {
        get => GetValue(InactiveTrackBrushProperty);
        set => SetValue(InactiveTrackBrushProperty, value);
    }

    public IBrush ActiveTrackBrush
    {
        get => GetValue(ActiveTrackBrushProperty);
        set => SetValue(ActiveTrackBrushProperty, value);
    }

    public IBrush ThumbBrush
    {
        get => GetValue(ThumbBrushProperty);
        set => SetValue(ThumbBrushProperty, value);
    }

    public IBrush ThumbBorderBrush
    {
        get => GetValue(ThumbBorderBrushProperty);
        set => SetValue(ThumbBorderBrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var track = GetTrackRect();
        var thumbX = ValueToX(NormalizedValue);
        // The active span runs from the left edge of the track to the thumb, and its width is
        // floored at zero.
        var activeRect = new Rect(track.X, track.Y, Math.Max(0, thumbX - track.X), track.Height);
        var radius = ThumbDiameter / 2;
        // The pen uses ThumbBorderBrush at the Pen default thickness of 1.
        var pen = new Pen(ThumbBorderBrush);
        context.FillRectangle(InactiveTrackBrush, track);
        context.FillRectangle(ActiveTrackBrush, activeRect);
        context.DrawEllipse(ThumbBrush, pen, new Point(thumbX, Bounds.Height / 2), radius, radius);
    }

    /// <summary>
    /// A press anywhere on the control sets Value from its x position. It then captures the
    /// pointer, so a drag continues outside the bounds.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (!IsEnabled)
        {
            return;
        }

        MoveThumb(e.GetPosition(this).X);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // No separate drag flag exists: holding the capture marks a drag in progress, so losing
        // the capture ends it.
        if (!IsEnabled || !ReferenceEquals(e.Pointer.Captured, this))
        {
            return;
        }

        MoveThumb(e.GetPosition(this).X);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The capture is released only if this control holds it, so a capture held elsewhere is
        // left alone.
        if (ReferenceEquals(e.Pointer.Captured, this))
        {
            e.Pointer.Capture(null);
        }

        e.Handled = true;
    }

    private void MoveThumb(double pointerX)
    {
        Value = XToValue(pointerX);
    }

    /// <summary>
    /// The track is inset by the thumb radius on each side and centered vertically. Example: 200 by
    /// 48 bounds with diameter 18 give x 9 and width 182.
    /// </summary>
    private Rect GetTrackRect()
    {
        var thumbRadius = ThumbDiameter / 2;
        var trackY = (Bounds.Height - TrackThickness) / 2;
        return new Rect(thumbRadius, trackY, Math.Max(0, Bounds.Width - ThumbDiameter), TrackThickness);
    }

    /// <summary>
    /// An empty or reversed range, or a zero-width track, puts every value at the left edge and
    /// avoids dividing by zero. Example: range 0 to 100 on a 182-wide track at x 9 maps 50 to 100.
    /// </summary>
    private double ValueToX(double value)
    {
        var track = GetTrackRect();
        if (Maximum <= Minimum || track.Width <= 0)
        {
            return track.X;
        }

        var ratio = (value - Minimum) / (Maximum - Minimum);
        return track.X + track.Width * ratio;
    }

    /// <summary>
    /// x is clamped to the track, so a drag past either end gives Minimum or Maximum. The value is
    /// continuous and not snapped to any step.
    /// </summary>
    private double XToValue(double x)
    {
        var track = GetTrackRect();
        if (Maximum <= Minimum || track.Width <= 0)
        {
            return Minimum;
        }

        var clampedX = Math.Clamp(x, track.X, track.Right);
        var ratio = (clampedX - track.X) / track.Width;
        return Minimum + (Maximum - Minimum) * ratio;
    }

    /// <summary>
    /// Clamped for drawing only. An out-of-range bound Value is shown at the nearest end but not
    /// rewritten. A Maximum below Minimum is taken as Minimum, so the clamp does not throw.
    /// </summary>
    private double NormalizedValue => Math.Clamp(Value, Minimum, Math.Max(Minimum, Maximum));
}
