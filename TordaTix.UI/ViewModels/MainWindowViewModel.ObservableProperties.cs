/*
 * Declares the bindable state of the main window view model. The CommunityToolkit source generator
 * turns each field marked ObservableProperty into a public property that raises change
 * notifications, which is why this class must be partial. Assign through the generated properties,
 * because writing a field directly skips those notifications.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TordaTix.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Generates SelectedDoubleClickRangeStartMilliseconds. Its setter compares the new value with
    /// the stored one and raises no notification when they are equal.
    /// </summary>
    [ObservableProperty]
    private double _selectedDoubleClickRangeStartMilliseconds;

    [ObservableProperty]
    private double _selectedDoubleClickRangeEndMilliseconds;

    [ObservableProperty]
    private bool _selectedDragFixEnabled;

    [ObservableProperty]
    private bool _isSelectedDragAutomatic;

    [ObservableProperty]
    private double _selectedDragActivationDelayMilliseconds;

    [ObservableProperty]
    private double _selectedDragReleaseTimeoutMilliseconds;

    [ObservableProperty]
    private bool _selectedWheelExtraTickFilterEnabled;

    [ObservableProperty]
    private bool _isSelectedWheelExtraTickAutomatic;

    [ObservableProperty]
    private double _selectedWheelExtraTickRangeStartMilliseconds;

    [ObservableProperty]
    private bool _selectedWheelReverseFilterEnabled;

    [ObservableProperty]
    private bool _isSelectedWheelReverseAutomatic;

    [ObservableProperty]
    private double _selectedWheelReverseRangeStartMilliseconds;

    /// <summary>
    /// Each change to this counter and the ones below notifies the view, so every increment
    /// refreshes any bound display.
    /// </summary>
    [ObservableProperty]
    private int _totalClicksCount;

    [ObservableProperty]
    private int _filteredClicksCount;

    [ObservableProperty]
    private int _realDoubleClicksCount;

    [ObservableProperty]
    private int _dragSuppressedCount;

    [ObservableProperty]
    private int _totalDragCount;

    [ObservableProperty]
    private int _suppressedExtraWheelTicksCount;

    [ObservableProperty]
    private int _suppressedReverseWheelTicksCount;

    [ObservableProperty]
    private bool _isDiagnosticsClearConfirmationVisible;
}
