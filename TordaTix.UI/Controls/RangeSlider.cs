/*
 * Draws a horizontal track with two thumbs at StartValue and EndValue and lets a pointer drag
 * either one. Values map linearly to x positions on a track inset by the thumb radius, through
 * ValueToX for drawing and XToValue for input. A press picks a handle in ResolveHandle, moves it
 * at once and captures the pointer. Moves then drag that handle until a release or capture loss
 * resets _dragHandle to None. Dragging keeps Start at or below End. Values set from outside are
 * clamped only for drawing and dragging and are not rewritten.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TordaTix.UI.Controls;

public sealed class RangeSlider : Control
{
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<RangeSlider, double>(
            nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<RangeSlider, double>(
            nameof(Maximum),
            defaultValue: 100);

    /// <summary>
    /// Two-way by default, like EndValue, so drags write back to a bound source.
    /// </summary>
    public static readonly StyledProperty<double> StartValueProperty =
        AvaloniaProperty.Register<RangeSlider, double>(
            nameof(StartValue),
            defaultValue: 0,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> EndValueProperty =
        AvaloniaProperty.Register<RangeSlider, double>(
            nameof(EndValue),
            defaultValue: 100,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> TrackThicknessProperty =
        AvaloniaProperty.Register<RangeSlider, double>(
            nameof(TrackThickness),
            defaultValue: 4);

    public static readonly StyledProperty<double> ThumbDiameterProperty =
        AvaloniaProperty.Register<RangeSlider, double>(
            nameof(ThumbDiameter),
            defaultValue: 18);

    public static readonly StyledProperty<IBrush> InactiveTrackBrushProperty =
        AvaloniaProperty.Register<RangeSlider, IBrush>(
            nameof(InactiveTrackBrush),
            new SolidColorBrush(Color.Parse("#D7DEE4")));

    public static readonly StyledProperty<IBrush> ActiveTrackBrushProperty =
        AvaloniaProperty.Register<RangeSlider, IBrush>(
            nameof(ActiveTrackBrush),
            new SolidColorBrush(Color.Parse("#2F9E58")));

    public static readonly StyledProperty<IBrush> ThumbBrushProperty =
        AvaloniaProperty.Register<RangeSlider, IBrush>(
            nameof(ThumbBrush),
            new SolidColorBrush(Color.Parse("#2F9E58")));

    public static readonly StyledProperty<IBrush> ThumbBorderBrushProperty =
        AvaloniaProperty.Register<RangeSlider, IBrush>(
            nameof(ThumbBorderBrush),
            Brushes.Transparent);

    /// <summary>
    /// The thumb the current drag moves. OnPointerMoved checks it, and it is None when no drag is
    /// in progress.
    /// </summary>
    private DragHandle _dragHandle;

    static RangeSlider()
    {
        // A change to any of these properties invalidates the visual, so Render runs again.
        AffectsRender<RangeSlider>(
            MinimumProperty,
            MaximumProperty,
            StartValueProperty,
            EndValueProperty,
            TrackThicknessProperty,
            ThumbDiameterProperty,
            InactiveTrackBrushProperty,
            ActiveTrackBrushProperty,
            ThumbBrushProperty,
            ThumbBorderBrushProperty);
    }

    public RangeSlider()
    {
        // Height and MinHeight start at 48, and the track and thumbs are centered vertically in
        // that height.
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

    public double StartValue
    {
        get => GetValue(StartValueProperty);
        set => SetValue(StartValueProperty, value);
    }

    public double EndValue
    {
        get => GetValue(EndValueProperty);
        set => SetValue(EndValueProperty, value);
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
        // Painted back to front: the inactive track, the active span between the thumbs, then both
        // thumbs, so the thumbs cover the span ends. The pen uses ThumbBorderBrush at the Pen
        // default thickness of 1.
        base.Render(context);

        var track = GetTrackRect();
        var startX = ValueToX(NormalizedStartValue);
        var endX = ValueToX(NormalizedEndValue);
        var activeRect = new Rect(startX, track.Y, Math.Max(0, endX - startX), track.Height);
        var radius = ThumbDiameter / 2;
        var pen = new Pen(ThumbBorderBrush);
        context.FillRectangle(InactiveTrackBrush, track);
        context.FillRectangle(ActiveTrackBrush, activeRect);
        context.DrawEllipse(ThumbBrush, pen, new Point(startX, Bounds.Height / 2), radius, radius);
        context.DrawEllipse(ThumbBrush, pen, new Point(endX, Bounds.Height / 2), radius, radius);
    }

    /// <summary>
    /// A press anywhere moves the chosen thumb to the pointer, not only a press on a thumb. Capture
    /// keeps move and release events coming here after the pointer leaves the control.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        if (!IsEnabled)
        {
            return;
        }

        var point = e.GetPosition(this);
        _dragHandle = ResolveHandle(point.X);
        MoveHandle(point.X, _dragHandle);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // Moves count only during a drag that began with a press here, and only while this control
        // still holds the capture.
        if (!IsEnabled || _dragHandle == DragHandle.None || !ReferenceEquals(e.Pointer.Captured, this))
        {
            return;
        }

        var point = e.GetPosition(this);
        MoveHandle(point.X, _dragHandle);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // A release always ends the drag, even if the control was disabled during it.
        base.OnPointerReleased(e);
        ReleasePointer(e.Pointer);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        // Capture can be taken away without a release, so the handle is cleared to stop later
        // moves from dragging.
        base.OnPointerCaptureLost(e);
        _dragHandle = DragHandle.None;
    }

    private void ReleasePointer(IPointer pointer)
    {
        if (ReferenceEquals(pointer.Captured, this))
        {
            pointer.Capture(null);
        }

        _dragHandle = DragHandle.None;
    }

    /// <summary>
    /// Start is tested first, so it wins when both thumbs are within reach, as when they overlap.
    /// Otherwise a press left of Start takes Start and anything else takes End. Example: diameter
    /// 18 gives threshold max(21.6, 24) = 24. With Start at x 50 and End at x 200, x 60 picks
    /// Start, x 120 picks End and x 10 picks Start.
    /// </summary>
    private DragHandle ResolveHandle(double pointerX)
    {
        var startX = ValueToX(NormalizedStartValue);
        var endX = ValueToX(NormalizedEndValue);
        var threshold = Math.Max(ThumbDiameter * 1.2, 24);

        if (Math.Abs(pointerX - startX) <= threshold)
        {
            return DragHandle.Start;
        }

        if (Math.Abs(pointerX - endX) <= threshold)
        {
            return DragHandle.End;
        }

        return pointerX < startX ? DragHandle.Start : DragHandle.End;
    }

    /// <summary>
    /// Each new value is capped at the other thumb, so Start cannot pass End and End cannot fall
    /// below Start. DragHandle.None changes nothing.
    /// </summary>
    private void MoveHandle(double pointerX, DragHandle dragHandle)
    {
        var nextValue = XToValue(pointerX);

        if (dragHandle == DragHandle.Start)
        {
            StartValue = Math.Min(nextValue, NormalizedEndValue);
            return;
        }

        if (dragHandle == DragHandle.End)
        {
            EndValue = Math.Max(nextValue, NormalizedStartValue);
        }
    }

    /// <summary>
    /// The track is inset by the thumb radius on each side, so a thumb at either end stays inside
    /// the bounds, and it is centered vertically. Example: 200 by 48 bounds, diameter 18 and
    /// thickness 4 give x 9, y 22 and width 182.
    /// </summary>
    private Rect GetTrackRect()
    {
        var thumbRadius = ThumbDiameter / 2;
        var trackY = (Bounds.Height - TrackThickness) / 2;
        return new Rect(thumbRadius, trackY, Math.Max(0, Bounds.Width - ThumbDiameter), TrackThickness);
    }

    /// <summary>
    /// Maps a value linearly to x. An empty or reversed range, or a zero-width track, puts every
    /// value at the left edge and avoids dividing by zero. Example: range 0 to 100 on the track
    /// above maps 25 to 9 + 182 × 0.25 = 54.5.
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
    /// Inverse of ValueToX. x is clamped to the track, so a drag past either end stops at Minimum
    /// or Maximum, and the result is not rounded to any step. Example: x 100 on the track above
    /// gives 100 × 91 / 182 = 50.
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
    /// Used by NormalizedEndValue, MoveHandle and ResolveHandle, so an out-of-range StartValue is
    /// drawn and dragged from the nearest end.
    /// </summary>
    private double NormalizedStartValue => Math.Clamp(StartValue, Minimum, Math.Max(Minimum, Maximum));
    /// <summary>
    /// End is clamped to at least the start, so a bound pair in the wrong order draws End at Start.
    /// The properties themselves stay unchanged. A Maximum below Minimum is taken as Minimum, so
    /// neither clamp throws.
    /// </summary>
    private double NormalizedEndValue => Math.Clamp(EndValue, NormalizedStartValue, Math.Max(NormalizedStartValue, Maximum));

    private enum DragHandle
    {
        None,
        Start,
        End
    }
}
