/*
 * Keeps a TextBox to whole numbers between Minimum and Maximum. NumericInputNormalizer does the
 * string work, and NumericTextBox connects it to input, focus and property changes. Each keystroke
 * goes through OnTextInput, which puts the digits into the current selection and caps the result
 * at Maximum. Other Text changes, such as pastes, are normalized again in HandleTextChanged. Text
 * below Minimum stays as typed until focus is lost, when CommitValue clamps it into range and
 * writes Value. Changes to Value or the bounds redraw the text through SyncTextWithValue, except
 * while the box is focused and enabled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TordaTix.UI.Controls;

public static class NumericInputNormalizer
{
    /// <summary>
    /// Returns the text that typing would produce. The typed characters, reduced to digits, replace
    /// the selected range, and the result is capped by NormalizeLiveText. Input with no digits
    /// leaves the current text, only normalized. Example: text "12", caret at 1 and input "5" give
    /// "152", which becomes "100" with maximum 100.
    /// </summary>
    public static string ApplyTextInput(
        string? currentText,
        string? inputText,
        int selectionStart,
        int selectionEnd,
        int maximum)
    {
        var data = SanitizeDigits(inputText);
        if (string.IsNullOrEmpty(data))
        {
            return NormalizeLiveText(currentText, maximum);
        }

        var text = currentText ?? string.Empty;
        // Selection ends may come in either order or past the end of the text, so both are clamped
        // to keep Remove and Insert in bounds.
        var start = Math.Clamp(Math.Min(selectionStart, selectionEnd), 0, text.Length);
        var end = Math.Clamp(Math.Max(selectionStart, selectionEnd), start, text.Length);
        var candidate = text.Remove(start, end - start).Insert(start, data);
        return NormalizeLiveText(candidate, maximum);
    }

    /// <summary>
    /// Gives the text to show while typing. It keeps only digits and allows leading zeros and
    /// values under any minimum. Anything above maximum becomes maximum, including digit runs too
    /// long to parse as a long. Empty input stays empty, so the box can be cleared while editing.
    /// </summary>
    public static string NormalizeLiveText(string? raw, int maximum)
    {
        var digits = SanitizeDigits(raw);
        if (string.IsNullOrEmpty(digits))
        {
            return string.Empty;
        }

        if (!long.TryParse(digits, out var parsed))
        {
            return maximum.ToString();
        }

        if (parsed > maximum)
        {
            return maximum.ToString();
        }

        return digits;
    }

    /// <summary>
    /// Gives the final value on commit. Empty text gives fallbackValue clamped into range, and too
    /// many digits or a value above maximum gives maximum. Otherwise parsed is at most maximum, so
    /// the int cast cannot overflow, and it is then raised to minimum. Example: "0" with range 1 to
    /// 10 gives 1.
    /// </summary>
    public static int NormalizeCommittedValue(string? raw, int fallbackValue, int minimum, int maximum)
    {
        var digits = SanitizeDigits(raw);
        if (string.IsNullOrEmpty(digits))
        {
            return Clamp(fallbackValue, minimum, maximum);
        }

        if (!long.TryParse(digits, out var parsed))
        {
            return maximum;
        }

        if (parsed > maximum)
        {
            return maximum;
        }

        return Clamp((int)parsed, minimum, maximum);
    }

    public static string SanitizeDigits(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        // Each input char yields at most one digit, so raw.Length bounds the count.
        var buffer = new char[raw.Length];
        var count = 0;
        foreach (var ch in raw)
        {
            // Digits of other scripts, such as full-width ones, are kept as their ASCII digit.
            if (char.IsDigit(ch))
            {
                buffer[count++] = (char)('0' + (int)char.GetNumericValue(ch));
            }
        }

        return count == 0 ? string.Empty : new string(buffer, 0, count);
    }

    /// <summary>
    /// Unlike Math.Clamp, this does not throw when minimum exceeds maximum.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        return value > maximum ? maximum : value;
    }
}

public sealed class NumericTextBox : TextBox
{
    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<NumericTextBox, double>(
            nameof(Minimum));

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<NumericTextBox, double>(
            nameof(Maximum),
            defaultValue: 100);

    /// <summary>
    /// Two-way by default, so OnTextInput and CommitValue write back to a bound source.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<NumericTextBox, double>(
            nameof(Value),
            defaultValue: 0,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>
    /// Set while UpdateText writes Text, so that Text change is not normalized again by
    /// HandleTextChanged.
    /// </summary>
    private bool _isSynchronizingText;

    public NumericTextBox()
    {
        AttachedToVisualTree += OnAttachedToVisualTree;
        GotFocus += OnGotFocus;
        PropertyChanged += OnControlPropertyChanged;
    }

    /// <summary>
    /// Style lookup uses TextBox instead of this type, so the standard TextBox theme applies.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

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

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        CommitValue();
        base.OnLostFocus(e);
    }

    /// <summary>
    /// Computes the new text with the normalizer, writes it directly and marks the event handled,
    /// so the base TextBox does not insert the text too. Value follows only when the text parses to
    /// at least MinimumInt. An empty or too-low entry leaves Value unchanged until CommitValue.
    /// Empty input goes to the base unchanged.
    /// </summary>
    protected override void OnTextInput(TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            base.OnTextInput(e);
            return;
        }

        var text = NumericInputNormalizer.ApplyTextInput(Text, e.Text, SelectionStart, SelectionEnd, MaximumInt);
        UpdateText(text);
        if (int.TryParse(text, out var parsed) && parsed >= MinimumInt)
        {
            Value = parsed;
        }

        e.Handled = true;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        SyncTextWithValue();
    }

    private void OnGotFocus(object? sender, RoutedEventArgs e)
    {
        // ApplyTextInput replaces the selection, so the first keystroke after focus replaces the
        // whole number.
        SelectAll();
    }

    private void OnControlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextProperty)
        {
            HandleTextChanged();
            return;
        }

        if (e.Property == ValueProperty || e.Property == MinimumProperty || e.Property == MaximumProperty)
        {
            SyncTextWithValue();
        }
    }

    /// <summary>
    /// Handles Text changes that did not come through OnTextInput, such as pastes or deletions. It
    /// rewrites Text only when normalization changes it, which also ends the rewrite there. Value
    /// is not touched here.
    /// </summary>
    private void HandleTextChanged()
    {
        if (_isSynchronizingText)
        {
            return;
        }

        var normalized = NumericInputNormalizer.NormalizeLiveText(Text, MaximumInt);
        if (normalized == Text)
        {
            return;
        }

        UpdateText(normalized);
    }

    private void CommitValue()
    {
        // Value is written before the text, so the text ends as the committed number even if the
        // Value change triggers a resync. Example: empty text, Value 7.6 and range 1 to 10 fall
        // back to CurrentValueInt 8.
        var committed = NumericInputNormalizer.NormalizeCommittedValue(Text, CurrentValueInt, MinimumInt, MaximumInt);
        Value = committed;
        UpdateText(committed.ToString());
    }

    private void SyncTextWithValue()
    {
        // While the user is editing, Value changes, including those echoed from OnTextInput, must
        // not rewrite the text and move the caret.
        if (IsFocused && IsEnabled)
        {
            return;
        }

        // Math.Round rounds halves to even, so 2.5 shows as 2. Example: Value 3.6 with range 0 to
        // 3 rounds to 4 and clamps to 3, so Value is rewritten to 3. Value 3.4 shows as 3 but
        // stays 3.4, because only a clamp rewrites it.
        var roundedValue = Clamp((int)Math.Round(Value), MinimumInt, MaximumInt);
        if (!roundedValue.Equals((int)Math.Round(Value)))
        {
            // This property change re-enters the method once with the in-range value before the
            // text below is written.
            Value = roundedValue;
        }

        UpdateText(roundedValue.ToString());
    }

    /// <summary>
    /// After each write the caret and the collapsed selection sit at the end of the text. The
    /// finally block restores the flag even if a write throws.
    /// </summary>
    private void UpdateText(string text)
    {
        _isSynchronizingText = true;
        try
        {
            Text = text;
            CaretIndex = text.Length;
            SelectionStart = text.Length;
            SelectionEnd = text.Length;
        }
        finally
        {
            _isSynchronizingText = false;
        }
    }

    /// <summary>
    /// The bounds and Value are doubles but the box works in whole numbers, each rounded half to
    /// even.
    /// </summary>
    private int MinimumInt => (int)Math.Round(Minimum);
    private int MaximumInt => (int)Math.Round(Maximum);
    private int CurrentValueInt => Clamp((int)Math.Round(Value), MinimumInt, MaximumInt);

    private static int Clamp(int value, int minimum, int maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        return value > maximum ? maximum : value;
    }
}
