/*
 * Turns filter decisions for mouse button and wheel events into per-day counters and interval
 * histograms, then derives error rates, severity, trend and setting recommendations from them.
 * RegisterEvent updates per-target daily aggregates and small per-button and wheel runtime states
 * that link a down to its later up, or a tick to the previous tick. Overview and detail snapshots
 * are rebuilt at most once a minute, unless a caller forces a rebuild or a clear or limit change
 * resets the build time. One lock guards all shared state. The state is copied under that lock and
 * written to the optional store in two ways: from a background task, at most once a minute, or
 * synchronously after explicit changes, rebuilds and Dispose.
 */
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Core.Diagnostics;

/// <summary>
/// Собирает диагностику по событиям нажатий, удержаний и колесика.
/// </summary>
public sealed class DiagnosticsService : IDiagnosticsService, IDisposable
{
    /// <summary>
    /// Severity bands compare against percentages as CalculateErrorPercent returns them, so 0.05
    /// means five hundredths of a percent. Thus 0.05 is Good, 0.06 is Moderate, 1.0 is still
    /// Moderate, 5.0 is Poor and anything above is Critical.
    /// </summary>
    private const double GoodSeverityMaxPercent = 0.05d;
    private const double ModerateSeverityMaxPercent = 1d;
    private const double PoorSeverityMaxPercent = 5d;
    /// <summary>
    /// An up at least this many milliseconds after the matching down counts as a hold session, but
    /// only while drag fix is on for that button. A 250 ms press counts and a 150 ms press does
    /// not.
    /// </summary>
    private const int HoldRecognitionMilliseconds = 200;
    /// <summary>
    /// An interval shared by the hold-drop and false-double histograms must be strictly above this
    /// floor to be treated as ambiguous. A shared 20 ms interval therefore stays in the safe hold
    /// histogram.
    /// </summary>
    private const int PotentialFalsePositiveIntervalFloorMilliseconds = 20;
    /// <summary>
    /// Caps both the ambiguous-interval list and each day's observation interval list at five
    /// entries.
    /// </summary>
    private const int PotentialFalsePositiveIntervalLimit = 5;
    /// <summary>
    /// The safe double-click recommendation considers only intervals up to 39 ms, and the
    /// aggressive one only intervals from 40 to 49 ms. Intervals of 50 ms or more never yield a
    /// double-click recommendation.
    /// </summary>
    private const int DoubleClickSafeRecommendationMaximumIntervalMilliseconds = 39;
    private const int DoubleClickAggressiveRecommendationMinimumIntervalMilliseconds = 40;
    private const int DoubleClickAggressiveRecommendationMaximumIntervalMilliseconds = 49;
    /// <summary>
    /// Every stored or requested per-issue limit is clamped into 1..500 ms, so a request of 0
    /// becomes 1 and a request of 800 becomes 500.
    /// </summary>
    private const int MinimumIssueCollectionLimitMilliseconds = 1;
    private const int MaximumIssueCollectionLimitMilliseconds = 500;

    /// <summary>
    /// Cached snapshots are reused for this long after a build. Forcing a refresh, or resetting the
    /// build time to MinValue, bypasses the wait.
    /// </summary>
    private static readonly TimeSpan ReportRefreshInterval = TimeSpan.FromMinutes(1d);
    /// <summary>
    /// This is the minimum gap between background saves triggered by incoming events. Explicit
    /// actions, rebuilds and Dispose save regardless of it.
    /// </summary>
    private static readonly TimeSpan PersistInterval = TimeSpan.FromMinutes(1d);
    private readonly IAppSettingsService _settingsService;
    /// <summary>
    /// This upper bound comes from the timing options. After clamping it supplies the default
    /// limits, and without clamping it is the fallback when a target or issue has no limit entry.
    /// </summary>
    private readonly int _issueUpperBoundMilliseconds;
    private readonly IDiagnosticsStore? _store;
    /// <summary>
    /// _sync guards every field here, while _saveSync only serialises calls to the store and the
    /// saved-version counter. When both locks are taken, _sync is taken first, and the background
    /// task never holds both at once.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _saveSync = new();
    /// <summary>
    /// Per target, daily aggregates are keyed and ordered by local calendar day, so the first and
    /// last keys give the reporting range. Aggregates are replaced through with-expressions rather
    /// than changed in place.
    /// </summary>
    private readonly Dictionary<DiagnosticsTarget, SortedDictionary<DateOnly, DiagnosticsDailyAggregate>> _aggregates = new();
    /// <summary>
    /// Per target, this holds the current interval limit for each issue kind the target supports.
    /// The limit filters both what gets recorded and what later counts as an error.
    /// </summary>
    private readonly Dictionary<DiagnosticsTarget, Dictionary<DiagnosticsIssueKind, int>> _issueCollectionLimits = new();

    /// <summary>
    /// Only the three buttons have runtime state. Wheel events use _wheelState, and lookups for the
    /// Wheel target find nothing here.
    /// </summary>
    private readonly Dictionary<DiagnosticsTarget, ButtonRuntimeState> _buttonStates = new()
    {
        [DiagnosticsTarget.Left] = new ButtonRuntimeState(),
        [DiagnosticsTarget.Right] = new ButtonRuntimeState(),
        [DiagnosticsTarget.Middle] = new ButtonRuntimeState()
    };

    /// <summary>
    /// Remembers the previous tick so the next tick can be compared for a direction reversal.
    /// </summary>
    private readonly WheelRuntimeState _wheelState = new();
    /// <summary>
    /// The cache starts with no tiles, which makes the first snapshot request build the report
    /// whatever the stored build time says.
    /// </summary>
    private DiagnosticsOverviewSnapshot _cachedOverview = new(DateTimeOffset.MinValue, Array.Empty<DiagnosticsTileSnapshot>());
    /// <summary>
    /// Holds the detail snapshots from the last build, one per tile target. An entry is removed
    /// when its target's data or limits change.
    /// </summary>
    private Dictionary<DiagnosticsTarget, DiagnosticsDetailSnapshot> _cachedDetails = new();
    /// <summary>
    /// Loaded from the store and saved with it. Setting it to MinValue makes the next read rebuild
    /// the report.
    /// </summary>
    private DateTimeOffset _lastReportBuiltAtUtc;
    /// <summary>
    /// The default MinValue lets the first registered event after start trigger a background save
    /// when a store exists.
    /// </summary>
    private DateTimeOffset _lastPersistedAtUtc;
    /// <summary>
    /// True while memory holds changes not yet written; PersistCurrentStateUnsafe does nothing
    /// while it is false.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// Set while a background save is queued or running, so events schedule only one save at a
    /// time.
    /// </summary>
    private bool _persistScheduled;
    /// <summary>
    /// _snapshotVersion numbers each snapshot handed to the store, and _savedVersion is the highest
    /// number stored so far. The comparison between them lets stale background snapshots be
    /// dropped.
    /// </summary>
    private long _snapshotVersion;
    private long _savedVersion;

    /// <summary>
    /// Создает сервис диагностики.
    /// </summary>
    /// <param name="settingsService">Сервис текущих настроек фильтра.</param>
    public DiagnosticsService(IAppSettingsService settingsService, InputTimingOptions? timingOptions = null, IDiagnosticsStore? store = null)
    {
        _settingsService = settingsService;
        // A null options object falls back to a new InputTimingOptions and its default upper
        // bound.
        _issueUpperBoundMilliseconds = (timingOptions ?? new InputTimingOptions()).DiagnosticsIssueUpperBoundMilliseconds;
        _store = store;

        // Every enum target gets an empty aggregate table and default limits before loading.
        // Targets absent from the stored state therefore still work, and lookups by target never
        // miss.
        foreach (DiagnosticsTarget target in Enum.GetValues<DiagnosticsTarget>())
        {
            _aggregates[target] = new SortedDictionary<DateOnly, DiagnosticsDailyAggregate>();
            _issueCollectionLimits[target] = GetDefaultIssueCollectionLimits(target);
        }

        // Without a store, null is passed and LoadState leaves the defaults in place. Loading
        // fills only aggregates, limits and the build time, so runtime button and wheel states
        // start empty.
        LoadState(_store?.Load());
    }

    /// <summary>
    /// Регистрирует событие для последующей диагностики.
    /// </summary>
    /// <param name="decision">Решение фильтра.</param>
    /// <param name="observedAtUtc">Момент, в который событие достигло слоя диагностики.</param>
    public void RegisterEvent(FilterDecision decision, DateTimeOffset observedAtUtc)
    {
        lock (_sync)
        {
            // The day bucket comes from when the event reached diagnostics, converted to local
            // time. All interval math uses the event's own millisecond timestamp instead.
            DateOnly day = GetLocalDay(observedAtUtc);

            // Wheel actions go to the wheel counters. Every other action goes to RegisterButton,
            // which ignores buttons it cannot map.
            if (decision.Event.Action == MouseAction.Wheel)
            {
                RegisterWheel(decision.Event, day, observedAtUtc);
            }
            else
            {
                RegisterButton(decision, day, observedAtUtc);
            }

            // Every event marks the state dirty, even if no counter changed, and may start a
            // throttled background save.
            _isDirty = true;
            TrySchedulePersist(observedAtUtc);
        }
    }

    /// <summary>
    /// Возвращает агрегированный снимок для главного окна.
    /// </summary>
    public DiagnosticsOverviewSnapshot GetOverviewSnapshot(bool forceRefresh = false)
    {
        lock (_sync)
        {
            // The same cached object is returned on repeated calls until a rebuild replaces it.
            RefreshReportCache(forceRefresh);
            return _cachedOverview;
        }
    }

    /// <summary>
    /// Возвращает детальный снимок по одной цели диагностики.
    /// </summary>
    public DiagnosticsDetailSnapshot GetDetailSnapshot(DiagnosticsTarget target, bool forceRefresh = false)
    {
        lock (_sync)
        {
            RefreshReportCache(forceRefresh);
            // A rebuild creates details for every tile target, so the empty fallback is used only
            // when no cached entry exists. The fallback takes the last build time, or the current
            // time if no build time is set.
            return _cachedDetails.TryGetValue(target, out DiagnosticsDetailSnapshot? detail)
                ? detail
                : BuildEmptyDetail(target, _lastReportBuiltAtUtc == default ? DateTimeOffset.UtcNow : _lastReportBuiltAtUtc);
        }
    }

    /// <summary>
    /// Очищает все накопленные данные по указанной цели диагностики.
    /// </summary>
    public void ClearTarget(DiagnosticsTarget target)
    {
        lock (_sync)
        {
            // Day entries are removed entirely, so the next report for this target covers only
            // today and has no data.
            _aggregates[target].Clear();

            // Resetting the runtime state keeps a press or hidden release from before the clear
            // from pairing with events after it. Without this, intervals would be measured across
            // the clear.
            if (_buttonStates.TryGetValue(target, out ButtonRuntimeState? buttonState))
            {
                buttonState.IsDown = false;
                buttonState.DownTimestampMilliseconds = 0L;
                buttonState.PendingPhysicalReleaseTimestampMilliseconds = null;
                buttonState.PendingFalseDoubleDownTimestampMilliseconds = null;
                buttonState.PendingFalseDoubleIntervalMilliseconds = null;
            }

            // The wheel target has no button state, so its tick memory is reset here instead.
            if (target == DiagnosticsTarget.Wheel)
            {
                _wheelState.LastTickTimestampMilliseconds = null;
                _wheelState.LastDirection = WheelDirection.None;
            }

            _cachedDetails.Remove(target);
            _isDirty = true;
            // MinValue as the build time makes the next snapshot request rebuild all tiles, not
            // only this target's tile.
            _lastReportBuiltAtUtc = DateTimeOffset.MinValue;
            // The save runs synchronously under the lock, so a successful save reflects the clear
            // before the method returns.
            PersistCurrentStateUnsafe();
        }
    }

    /// <summary>
    /// Очищает накопленные данные только по одной проблеме указанной цели.
    /// </summary>
    public void ClearIssue(DiagnosticsTarget target, DiagnosticsIssueKind issueKind)
    {
        lock (_sync)
        {
            // Copying the entries first lets the loop replace values without enumerating the
            // dictionary it changes. Day entries stay, and only this issue's counters, histogram
            // and sample count are zeroed.
            foreach (KeyValuePair<DateOnly, DiagnosticsDailyAggregate> pair in _aggregates[target].ToArray())
            {
                _aggregates[target][pair.Key] = ClearAggregateIssue(pair.Value, issueKind);
            }

            // Only the runtime state that feeds the cleared issue is reset: a pending false-double
            // candidate, an open hold with its hidden release, or the last wheel tick. Other
            // pending state keeps running.
            if (issueKind == DiagnosticsIssueKind.FalseDoubleClick &&
                _buttonStates.TryGetValue(target, out ButtonRuntimeState? buttonState))
            {
                buttonState.PendingFalseDoubleDownTimestampMilliseconds = null;
                buttonState.PendingFalseDoubleIntervalMilliseconds = null;
            }

            if (issueKind == DiagnosticsIssueKind.HoldDrop &&
                _buttonStates.TryGetValue(target, out ButtonRuntimeState? holdState))
            {
                holdState.IsDown = false;
                holdState.DownTimestampMilliseconds = 0L;
                holdState.PendingPhysicalReleaseTimestampMilliseconds = null;
            }

            if (issueKind == DiagnosticsIssueKind.ReverseWheel && target == DiagnosticsTarget.Wheel)
            {
                _wheelState.LastTickTimestampMilliseconds = null;
                _wheelState.LastDirection = WheelDirection.None;
            }

            _cachedDetails.Remove(target);
            _isDirty = true;
            _lastReportBuiltAtUtc = DateTimeOffset.MinValue;
            PersistCurrentStateUnsafe();
        }
    }

    /// <summary>
    /// Обновляет локальный verdict-порог для одной проблемной метрики.
    /// </summary>
    public void SetIssueCollectionLimit(DiagnosticsTarget target, DiagnosticsIssueKind issueKind, int limitMilliseconds)
    {
        lock (_sync)
        {
            // Clamping happens before the comparison below, so asking for 800 when 500 is already
            // stored counts as no change.
            int normalizedLimitMilliseconds = NormalizeIssueCollectionLimit(limitMilliseconds);
            // A missing target entry is rebuilt from the defaults before the new value is applied.
            if (!_issueCollectionLimits.TryGetValue(target, out Dictionary<DiagnosticsIssueKind, int>? targetLimits))
            {
                targetLimits = GetDefaultIssueCollectionLimits(target);
                _issueCollectionLimits[target] = targetLimits;
            }

            // An unchanged limit returns early, without invalidating caches or writing to the
            // store.
            if (targetLimits.TryGetValue(issueKind, out int currentLimitMilliseconds) && currentLimitMilliseconds == normalizedLimitMilliseconds)
            {
                return;
            }

            // The limit filters intervals both when they are recorded and when errors are counted.
            // Lowering it hides stored intervals above it, while raising it cannot bring back
            // intervals that were never recorded.
            targetLimits[issueKind] = normalizedLimitMilliseconds;
            _cachedDetails.Remove(target);
            _isDirty = true;
            _lastReportBuiltAtUtc = DateTimeOffset.MinValue;
            PersistCurrentStateUnsafe();
        }
    }

    /// <summary>
    /// Закрывает сервис диагностики и принудительно сохраняет текущее состояние.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            // Writes only if there are unsaved changes. A background save that is still running
            // holds the save lock and finishes first.
            PersistCurrentStateUnsafe();
        }
    }

    private void RegisterButton(FilterDecision decision, DateOnly localDay, DateTimeOffset observedAtUtc)
    {
        // Buttons other than left, right and middle produce no diagnostics at all.
        if (!TryGetDiagnosticsTarget(decision.Event.Button, out DiagnosticsTarget target))
        {
            return;
        }

        if (!_buttonStates.TryGetValue(target, out ButtonRuntimeState? state))
        {
            return;
        }

        // Settings are read for each event, so toggling drag fix or the filter changes how later
        // events are classified but not what is already counted.
        ButtonFilterSettings buttonSettings = _settingsService.GetCurrent().GetButtonSettings(decision.Event.Button);

        // The day entry is created and stored here. Because aggregates are records updated through
        // with-expressions, every exit below writes the final value back under its Day.
        DiagnosticsDailyAggregate aggregate = GetOrCreateAggregate(target, localDay);

        // A down swallowed by drag protection is counted as a hold drop only while drag fix
        // is on and the gap since the last up is within the hold-time limit. The down branch below
        // skips blocked downs, so the same gap is never counted twice.
        if (decision.Kind == FilterDecisionKind.SuppressedDuringDragProtection &&
            decision.IntervalSinceLastUpMilliseconds is long suppressedHoldDropInterval &&
            suppressedHoldDropInterval >= 0L &&
            suppressedHoldDropInterval <= GetIssueCollectionLimit(target, DiagnosticsIssueKind.HoldDrop) &&
            buttonSettings.IsDragFixEnabled)
        {
            aggregate = aggregate with
            {
                HoldDropCount = aggregate.HoldDropCount + 1,
                HoldDropIntervals = IncrementIntervalHistogram(aggregate.HoldDropIntervals, (int)suppressedHoldDropInterval)
            };
        }

        switch (decision.Event.Action)
        {
            case MouseAction.Down:
            {
                if (buttonSettings.IsDragFixEnabled &&
                    state.PendingPhysicalReleaseTimestampMilliseconds is long pendingPhysicalUpTimestamp)
                {
                    // This is the gap between the hidden release and the next physical down. For
                    // example, a release hidden at 1000 and a down at 1030 record a 30 ms hold
                    // drop, but only if 30 does not exceed the HoldDrop limit.
                    long holdDropInterval = decision.Event.TimestampMilliseconds - pendingPhysicalUpTimestamp;
                    if (decision.Kind != FilterDecisionKind.SuppressedDuringDragProtection &&
                        holdDropInterval >= 0L &&
                        holdDropInterval <= GetIssueCollectionLimit(target, DiagnosticsIssueKind.HoldDrop))
                    {
                        aggregate = aggregate with
                        {
                            HoldDropCount = aggregate.HoldDropCount + 1,
                            HoldDropIntervals = IncrementIntervalHistogram(aggregate.HoldDropIntervals, (int)holdDropInterval)
                        };
                    }

                    // The hidden release is consumed by the first down after it, whether or not
                    // the gap was counted.
                    state.PendingPhysicalReleaseTimestampMilliseconds = null;
                }

                // Downs that the filter suppressed during drag protection, returned after a false
                // double click, or allowed after a completed hold are not counted as presses. This
                // keeps them out of the false-double denominator.
                if (ShouldCountButtonDownSample(decision))
                {
                    aggregate = aggregate with
                    {
                        ButtonDownCount = aggregate.ButtonDownCount + 1
                    };
                }

                // A down that comes soon enough after the last up becomes a candidate, and the
                // next up confirms or drops it. Its interval is kept so that the histogram bucket
                // is the gap before the down, not the length of the press.
                if (ShouldTrackFalseDoubleCandidate(decision) &&
                    decision.IntervalSinceLastUpMilliseconds is long falseDoubleInterval &&
                    falseDoubleInterval >= 0L &&
                    falseDoubleInterval <= GetIssueCollectionLimit(target, DiagnosticsIssueKind.FalseDoubleClick))
                {
                    state.PendingFalseDoubleDownTimestampMilliseconds = decision.Event.TimestampMilliseconds;
                    state.PendingFalseDoubleIntervalMilliseconds = (int)falseDoubleInterval;
                }

                // Blocked downs and downs classified as false doubles do not open a hold. A
                // following up therefore finds IsDown false and only finishes the false-double
                // check.
                if (ShouldStartHoldSession(decision))
                {
                    state.IsDown = true;
                    state.DownTimestampMilliseconds = decision.Event.TimestampMilliseconds;
                }

                break;
            }

            case MouseAction.Up:
            {
                // With the filter off, the duration limit is 150. Up at 1000 and down at 1015
                // store interval 15, and an up at 1060 gives a 45 ms press, so one false double is
                // counted in bucket 15. The candidate is cleared either way, so each down is
                // judged once.
                if (state.PendingFalseDoubleDownTimestampMilliseconds is long pendingDownTimestamp &&
                    state.PendingFalseDoubleIntervalMilliseconds is int falseDoubleIntervalMilliseconds)
                {
                    long falseDoublePressDuration = decision.Event.TimestampMilliseconds - pendingDownTimestamp;
                    if (falseDoublePressDuration >= 0L &&
                        falseDoublePressDuration <= GetFalseDoubleDiagnosticDurationLimit(buttonSettings))
                    {
                        aggregate = aggregate with
                        {
                            FalseDoubleClickCount = aggregate.FalseDoubleClickCount + 1,
                            FalseDoubleClickIntervals = IncrementIntervalHistogram(aggregate.FalseDoubleClickIntervals, falseDoubleIntervalMilliseconds)
                        };
                    }

                    state.PendingFalseDoubleDownTimestampMilliseconds = null;
                    state.PendingFalseDoubleIntervalMilliseconds = null;
                }

                // With no open hold there is no session to close, so the aggregate is saved and no
                // hold state changes.
                if (!state.IsDown)
                {
                    _aggregates[target][aggregate.Day] = aggregate;
                    return;
                }

                // A release hidden by drag protection keeps the hold open and records when the
                // physical release happened. The next physical down can then measure the hold-drop
                // gap, and a later hidden up overwrites the time.
                if (decision.Kind == FilterDecisionKind.SuppressedDuringDragProtection)
                {
                    state.PendingPhysicalReleaseTimestampMilliseconds = decision.Event.TimestampMilliseconds;
                    _aggregates[target][aggregate.Day] = aggregate;
                    return;
                }

                // Hold duration runs from the down that opened the session. For example, a down at
                // 1000 and an up at 1250 give 250, which counts as a session only while drag fix
                // is on.
                long holdDuration = decision.Event.TimestampMilliseconds - state.DownTimestampMilliseconds;
                state.IsDown = false;
                state.DownTimestampMilliseconds = 0L;

                if (buttonSettings.IsDragFixEnabled && holdDuration >= HoldRecognitionMilliseconds)
                {
                    aggregate = aggregate with
                    {
                        HoldSessionCount = aggregate.HoldSessionCount + 1
                    };
                }

                // An up released by drag protection keeps any hidden-release time, so a following
                // down can still measure its gap. Every other up clears that time.
                if (decision.Kind != FilterDecisionKind.ReleasedDragProtection)
                {
                    state.PendingPhysicalReleaseTimestampMilliseconds = null;
                }

                break;
            }
        }

        _aggregates[target][aggregate.Day] = aggregate;
    }

    private void RegisterWheel(MouseInputEvent mouseEvent, DateOnly localDay, DateTimeOffset observedAtUtc)
    {
        // Every tick is a sample, including ticks with a zero delta.
        DiagnosticsDailyAggregate aggregate = GetOrCreateAggregate(DiagnosticsTarget.Wheel, localDay);
        aggregate = aggregate with
        {
            WheelTickCount = aggregate.WheelTickCount + 1
        };

        WheelDirection currentDirection = GetWheelDirection(mouseEvent.WheelDelta);
        // A tick is compared only when it and the previous tick both had a direction. A zero-delta
        // tick sets LastDirection to None, so the tick after it is not compared either.
        if (currentDirection != WheelDirection.None &&
            _wheelState.LastTickTimestampMilliseconds is long previousTickTimestamp &&
            _wheelState.LastDirection != WheelDirection.None)
        {
            long reverseInterval = mouseEvent.TimestampMilliseconds - previousTickTimestamp;
            // For example, an up tick at 5000 followed by a down tick at 5030 records a reversal
            // in bucket 30 if the ReverseWheel limit is at least 30. Ticks in the same direction
            // never count.
            if (reverseInterval >= 0L &&
                reverseInterval <= GetIssueCollectionLimit(DiagnosticsTarget.Wheel, DiagnosticsIssueKind.ReverseWheel) &&
                currentDirection != _wheelState.LastDirection)
            {
                aggregate = aggregate with
                {
                    ReverseWheelCount = aggregate.ReverseWheelCount + 1,
                    ReverseWheelIntervals = IncrementIntervalHistogram(aggregate.ReverseWheelIntervals, (int)reverseInterval)
                };
            }
        }

        // The tick is stored after the comparison, so the next tick compares against this one
        // whether or not it was counted.
        _wheelState.LastTickTimestampMilliseconds = mouseEvent.TimestampMilliseconds;
        _wheelState.LastDirection = currentDirection;
        _aggregates[DiagnosticsTarget.Wheel][aggregate.Day] = aggregate;
    }

    private void RefreshReportCache(bool forceRefresh)
    {
        DateTimeOffset generatedAtUtc = DateTimeOffset.UtcNow;
        // The cache is reused only when tiles exist, no refresh was forced and the last build is
        // less than a minute old. Clears and limit changes reset the build time, which sends every
        // later call past this check.
        if (!forceRefresh &&
            _cachedOverview.Tiles.Count > 0 &&
            generatedAtUtc - _lastReportBuiltAtUtc < ReportRefreshInterval)
        {
            return;
        }

        // Each target's issue snapshots are computed twice per rebuild, once for its tile and once
        // for its detail, and both use the same generatedAtUtc.
        DiagnosticsOverviewSnapshot overview = BuildOverviewSnapshot(generatedAtUtc);
        Dictionary<DiagnosticsTarget, DiagnosticsDetailSnapshot> details = new();

        foreach (DiagnosticsTileSnapshot tile in overview.Tiles)
        {
            details[tile.Target] = BuildDetailSnapshot(tile.Target, generatedAtUtc);
        }

        _cachedOverview = overview;
        _cachedDetails = details;
        _lastReportBuiltAtUtc = generatedAtUtc;
        // The build time is part of the stored state, so each rebuild marks the state dirty and
        // saves it synchronously.
        _isDirty = true;
        PersistCurrentStateUnsafe();
    }

    private DiagnosticsOverviewSnapshot BuildOverviewSnapshot(DateTimeOffset generatedAtUtc)
    {
        // One tile is built per enum target, in enum order.
        DiagnosticsTileSnapshot[] tiles = Enum.GetValues<DiagnosticsTarget>()
            .Select(target => BuildTileSnapshot(target, generatedAtUtc))
            .ToArray();

        return new DiagnosticsOverviewSnapshot(generatedAtUtc, tiles);
    }

    private DiagnosticsTileSnapshot BuildTileSnapshot(DiagnosticsTarget target, DateTimeOffset generatedAtUtc)
    {
        IReadOnlyList<DiagnosticsIssueSnapshot> issues = BuildIssueSnapshots(target);
        DiagnosticsIssueSnapshot? primaryIssue = GetPrimaryIssue(target, issues);
        (bool hasData, double errorPercent, DiagnosticsSeverity severity, DiagnosticsTrend trend) = BuildSummaryMetrics(target, issues);
        // The sample count and error limit are filled in even without data. The primary issue can
        // also be set then, because GetPrimaryIssue may pick false double click when it has no
        // samples.
        int analyzedCount = BuildAnalysisSampleCount(target, issues);
        int collectionLimitMilliseconds = GetTileErrorLimitMilliseconds(target, issues);

        if (!hasData)
        {
            return new DiagnosticsTileSnapshot(
                target,
                DiagnosticsSeverity.NoData,
                DiagnosticsTrend.NoData,
                primaryIssue?.IssueKind,
                0d,
                analyzedCount,
                collectionLimitMilliseconds,
                false,
                generatedAtUtc);
        }

        return new DiagnosticsTileSnapshot(
            target,
            severity,
            trend,
            primaryIssue?.IssueKind,
            errorPercent,
            analyzedCount,
            collectionLimitMilliseconds,
            true,
            generatedAtUtc);
    }

    private DiagnosticsDetailSnapshot BuildDetailSnapshot(DiagnosticsTarget target, DateTimeOffset generatedAtUtc)
    {
        IReadOnlyList<DiagnosticsIssueSnapshot> issues = BuildIssueSnapshots(target);
        DiagnosticsIssueSnapshot? primaryIssue = GetPrimaryIssue(target, issues);
        (bool hasData, double errorPercent, DiagnosticsSeverity severity, DiagnosticsTrend trend) = BuildSummaryMetrics(target, issues);

        if (!hasData)
        {
            return new DiagnosticsDetailSnapshot(
                target,
                DiagnosticsSeverity.NoData,
                DiagnosticsTrend.NoData,
                null,
                0d,
                false,
                generatedAtUtc,
                null,
                null,
                null,
                new DiagnosticsRecommendation(false, false, false, false, null, null, null, null, null, null, null),
                issues);
        }

        // Recommendations are built only when there is data; otherwise the detail carries an
        // all-empty recommendation.
        DiagnosticsRecommendation recommendation = BuildRecommendation(target, issues);
        // The first and last observed days span all issues of the target. The resolved day comes
        // only from the false double click issue.
        return new DiagnosticsDetailSnapshot(
            target,
            severity,
            trend,
            primaryIssue?.IssueKind,
            errorPercent,
            true,
            generatedAtUtc,
            issues
                .Where(issue => issue.FirstObservedOn is not null)
                .Select(issue => issue.FirstObservedOn)
                .Min(),
            issues
                .Where(issue => issue.LastObservedOn is not null)
                .Select(issue => issue.LastObservedOn)
                .Max(),
            issues
                .Where(issue => issue.IssueKind == DiagnosticsIssueKind.FalseDoubleClick && issue.ResolvedOn is not null)
                .Select(issue => issue.ResolvedOn)
                .Max(),
            recommendation,
            issues);
    }

    private DiagnosticsDetailSnapshot BuildEmptyDetail(DiagnosticsTarget target, DateTimeOffset generatedAtUtc)
    {
        // Same shape as the no-data branch of BuildDetailSnapshot, but with an empty issue list.
        return new DiagnosticsDetailSnapshot(
            target,
            DiagnosticsSeverity.NoData,
            DiagnosticsTrend.NoData,
            null,
            0d,
            false,
            generatedAtUtc,
            null,
            null,
            null,
            new DiagnosticsRecommendation(false, false, false, false, null, null, null, null, null, null, null),
            Array.Empty<DiagnosticsIssueSnapshot>());
    }

    private DiagnosticsIssueSnapshot? GetPrimaryIssue(
        DiagnosticsTarget target,
        IReadOnlyList<DiagnosticsIssueSnapshot> issues)
    {
        // With drag fix off, hold drops do not count for a button. False double click is then the
        // primary issue, even when it has no samples.
        if (target != DiagnosticsTarget.Wheel && !_settingsService.GetCurrent().GetButtonSettings(GetMouseButton(target)).IsDragFixEnabled)
        {
            return issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.FalseDoubleClick);
        }

        // Otherwise the issue with the most errors wins, then the higher error percent; for
        // example, 4 false doubles and 7 hold drops pick HoldDrop. Issues with no samples and no
        // errors are skipped, so the result can be null.
        return issues
            .Where(issue => issue.SampleCount > 0 || issue.ErrorCount > 0)
            .OrderByDescending(issue => issue.ErrorCount)
            .ThenByDescending(issue => issue.ErrorPercent)
            .FirstOrDefault();
    }

    private (bool hasData, double errorPercent, DiagnosticsSeverity severity, DiagnosticsTrend trend) BuildSummaryMetrics(
        DiagnosticsTarget target,
        IReadOnlyList<DiagnosticsIssueSnapshot> issues)
    {
        // The wheel score is the ReverseWheel rate alone, and a wheel with no ticks reports no
        // data.
        if (target == DiagnosticsTarget.Wheel)
        {
            DiagnosticsIssueSnapshot? reverseWheelIssue = issues.FirstOrDefault(
                issue => issue.IssueKind == DiagnosticsIssueKind.ReverseWheel);

            if (reverseWheelIssue is null || reverseWheelIssue.SampleCount <= 0)
            {
                return (false, 0d, DiagnosticsSeverity.NoData, DiagnosticsTrend.NoData);
            }

            return (
                true,
                reverseWheelIssue.ErrorPercent,
                GetSeverity(reverseWheelIssue.ErrorPercent),
                GetTrend(reverseWheelIssue.DailyPoints));
        }

        DiagnosticsIssueSnapshot? falseDoubleClickIssue = issues.FirstOrDefault(
            issue => issue.IssueKind == DiagnosticsIssueKind.FalseDoubleClick);
        DiagnosticsIssueSnapshot? holdDropIssue = issues.FirstOrDefault(
            issue => issue.IssueKind == DiagnosticsIssueKind.HoldDrop);

        // Hold-drop counts join the button score only while drag fix is on, the same rule
        // BuildAnalysisSampleCount applies.
        bool isDragFixEnabled = _settingsService.GetCurrent().GetButtonSettings(GetMouseButton(target)).IsDragFixEnabled;
        int totalSampleCount =
            (falseDoubleClickIssue?.SampleCount ?? 0) +
            (isDragFixEnabled ? holdDropIssue?.SampleCount ?? 0 : 0);

        if (totalSampleCount <= 0)
        {
            return (false, 0d, DiagnosticsSeverity.NoData, DiagnosticsTrend.NoData);
        }

        int totalErrorCount =
            (falseDoubleClickIssue?.ErrorCount ?? 0) +
            (isDragFixEnabled ? holdDropIssue?.ErrorCount ?? 0 : 0);
        // Errors and samples are pooled rather than percentages averaged. For example, 3 false
        // doubles in 1000 downs plus 2 hold drops in 200 sessions give 5 of 1200, rounded to 0.42
        // percent, which is Moderate.
        double combinedErrorPercent = CalculateErrorPercent(totalErrorCount, totalSampleCount);
        IReadOnlyList<DiagnosticsDailyPoint> combinedDailyPoints = BuildCombinedButtonDailyPoints(
            falseDoubleClickIssue,
            isDragFixEnabled ? holdDropIssue : null);

        return (
            true,
            combinedErrorPercent,
            GetSeverity(combinedErrorPercent),
            GetTrend(combinedDailyPoints));
    }

    private static IReadOnlyList<DiagnosticsDailyPoint> BuildCombinedButtonDailyPoints(
        DiagnosticsIssueSnapshot? bounceIssue,
        DiagnosticsIssueSnapshot? holdIssue)
    {
        // A missing issue contributes no points, so with drag fix off only the false-double days
        // are used.
        IReadOnlyList<DiagnosticsDailyPoint> bouncePoints = bounceIssue?.DailyPoints ?? Array.Empty<DiagnosticsDailyPoint>();
        IReadOnlyList<DiagnosticsDailyPoint> holdPoints = holdIssue?.DailyPoints ?? Array.Empty<DiagnosticsDailyPoint>();
        SortedDictionary<DateOnly, (int SampleCount, int ErrorCount)> merged = new();

        // Counts are summed per date across both issues, so the trend sees one pooled rate per
        // day.
        foreach (DiagnosticsDailyPoint point in bouncePoints)
        {
            merged[point.Day] = (point.SampleCount, point.ErrorCount);
        }

        foreach (DiagnosticsDailyPoint point in holdPoints)
        {
            (int SampleCount, int ErrorCount) current = merged.TryGetValue(point.Day, out (int SampleCount, int ErrorCount) existing)
                ? existing
                : (0, 0);
            merged[point.Day] = (current.SampleCount + point.SampleCount, current.ErrorCount + point.ErrorCount);
        }

        // The merged points carry the FalseDoubleClick kind because a kind is required. They feed
        // only the trend calculation.
        return merged
            .Select(pair => new DiagnosticsDailyPoint(
                pair.Key,
                DiagnosticsIssueKind.FalseDoubleClick,
                pair.Value.SampleCount,
                pair.Value.ErrorCount,
                CalculateErrorPercent(pair.Value.ErrorCount, pair.Value.SampleCount)))
            .ToArray();
    }

    private IReadOnlyList<DiagnosticsIssueSnapshot> BuildIssueSnapshots(DiagnosticsTarget target)
    {
        // The range runs from the earliest to the latest stored day for the target. With no days
        // it is today alone, so an empty target still gets one zero point per issue.
        DateOnly[] days = _aggregates[target].Keys.ToArray();
        DateOnly startDay = days.Length == 0 ? GetLocalDay(DateTimeOffset.Now) : days[0];
        DateOnly endDay = days.Length == 0 ? startDay : days[^1];
        // Wheel targets report ReverseWheel only, and buttons report FalseDoubleClick then
        // HoldDrop. The result keeps this order.
        DiagnosticsIssueKind[] issueKinds = target == DiagnosticsTarget.Wheel
            ? [DiagnosticsIssueKind.ReverseWheel]
            : [DiagnosticsIssueKind.FalseDoubleClick, DiagnosticsIssueKind.HoldDrop];

        Dictionary<DiagnosticsIssueKind, DiagnosticsIssueSnapshot> snapshots = issueKinds
            .Select(issue => BuildIssueSnapshot(target, issue, startDay, endDay))
            .ToDictionary(snapshot => snapshot.IssueKind);

        // Hold-drop recommendations are recomputed here because they also depend on the
        // false-double histogram. Intervals shared by both count as ambiguous, so the safe value
        // ignores them while the aggressive value uses every hold interval.
        if (target != DiagnosticsTarget.Wheel && snapshots.TryGetValue(DiagnosticsIssueKind.HoldDrop, out DiagnosticsIssueSnapshot? holdIssue))
        {
            Dictionary<int, int> bounceIntervals = BuildMergedIntervals(target, DiagnosticsIssueKind.FalseDoubleClick);
            Dictionary<int, int> holdIntervals = BuildMergedIntervals(target, DiagnosticsIssueKind.HoldDrop);
            IReadOnlyList<int> potentialFalsePositiveIntervals = GetPotentialFalsePositiveIntervals(bounceIntervals, holdIntervals);
            Dictionary<int, int> safeHoldIntervals = BuildSafeHoldIntervals(holdIntervals, potentialFalsePositiveIntervals);
            int collectionLimitMilliseconds = GetIssueCollectionLimit(target, DiagnosticsIssueKind.HoldDrop);
            // For example, hold intervals {18:1, 25:3} and false-double intervals {25:2} make 25
            // ambiguous. The safe value is then 19, from {18:1}, and the aggressive value is 26,
            // both capped by the limit. If every hold interval is ambiguous, the safe value is
            // null.
            int? aggressiveRecommendedValue = BuildIssueRecommendation(
                DiagnosticsIssueKind.HoldDrop,
                holdIntervals,
                collectionLimitMilliseconds)
                .RecommendedValueMilliseconds;
            int? safeRecommendedValue = BuildIssueRecommendation(
                DiagnosticsIssueKind.HoldDrop,
                safeHoldIntervals,
                collectionLimitMilliseconds)
                .RecommendedValueMilliseconds;

            snapshots[DiagnosticsIssueKind.HoldDrop] = holdIssue with
            {
                RecommendedValueMilliseconds = safeRecommendedValue,
                AggressiveRecommendedValueMilliseconds = aggressiveRecommendedValue,
                PotentialFalsePositiveIntervals = potentialFalsePositiveIntervals
            };
        }

        return issueKinds.Select(issue => snapshots[issue]).ToArray();
    }

    private DiagnosticsIssueSnapshot BuildIssueSnapshot(
        DiagnosticsTarget target,
        DiagnosticsIssueKind issueKind,
        DateOnly startDay,
        DateOnly endDay)
    {
        List<DiagnosticsDailyPoint> points = [];
        List<DiagnosticsIssueDailyObservation> observationHistory = [];
        int sampleCount = 0;
        int errorCount = 0;
        Dictionary<int, int> mergedIntervals = new();
        DateOnly? firstObservedDay = null;
        DateOnly? lastObservedDay = null;
        int collectionLimitMilliseconds = GetIssueCollectionLimit(target, issueKind);

        // Every calendar day in the range is visited, including days with no stored entry. The
        // daily points are therefore contiguous, and gaps show up as zero-sample points.
        for (DateOnly day = startDay; day <= endDay; day = day.AddDays(1))
        {
            DiagnosticsDailyAggregate aggregate = _aggregates[target].TryGetValue(day, out DiagnosticsDailyAggregate? value)
                ? value
                : new DiagnosticsDailyAggregate { Day = day };

            int daySampleCount = GetSampleCount(aggregate, issueKind);
            // Errors come from histogram buckets at or below the current limit. The raw counter is
            // used only when the day has no buckets.
            int dayErrorCount = GetErrorCount(aggregate, issueKind, collectionLimitMilliseconds);
            double dayErrorPercent = CalculateErrorPercent(dayErrorCount, daySampleCount);
            points.Add(new DiagnosticsDailyPoint(day, issueKind, daySampleCount, dayErrorCount, dayErrorPercent));
            sampleCount += daySampleCount;
            errorCount += dayErrorCount;

            // Only days with errors enter the history, each with its top five intervals and all of
            // its interval counts.
            if (dayErrorCount > 0)
            {
                firstObservedDay ??= day;
                lastObservedDay = day;
                observationHistory.Add(new DiagnosticsIssueDailyObservation(
                    day,
                    GetObservationIntervals(aggregate, issueKind, collectionLimitMilliseconds),
                    GetObservationIntervalCounts(aggregate, issueKind, collectionLimitMilliseconds)));
            }

            // The merged histogram covers every day in the range and holds only intervals within
            // the current limit.
            MergeIntervals(mergedIntervals, GetIntervals(aggregate, issueKind, collectionLimitMilliseconds));
        }

        // An issue counts as resolved only when it has samples and no errors anywhere in the
        // range; the resolved day is then the last day with samples. A single error leaves it
        // null.
        DiagnosticsDailyPoint? latestObservedPoint = points.LastOrDefault(point => point.SampleCount > 0);
        bool hasEnoughData = sampleCount > 0;
        DateOnly? resolvedOn = hasEnoughData && errorCount == 0 && latestObservedPoint is not null
            ? latestObservedPoint.Day
            : null;

        // These are the top three intervals by count, with ties going to the smaller interval. For
        // example, {12:5, 30:5, 8:2, 40:1} gives 12, 30 and 8.
        int[] problemIntervals = mergedIntervals
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .Take(3)
            .Select(pair => pair.Key)
            .ToArray();

        Dictionary<int, int> intervalCounts = mergedIntervals
            .OrderBy(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

        // False double click uses its fixed-band recommendation. The other kinds use the span of
        // observed intervals, and BuildIssueSnapshots later replaces the HoldDrop values.
        var (recommendedStart, recommendedEnd, recommendedValue, aggressiveRecommendedValue) =
            issueKind == DiagnosticsIssueKind.FalseDoubleClick
                ? BuildDoubleClickRecommendation(mergedIntervals)
                : BuildIssueRecommendation(issueKind, mergedIntervals, collectionLimitMilliseconds);

        // The ambiguous-interval list is left empty here; BuildIssueSnapshots fills it, for
        // HoldDrop only.
        return new DiagnosticsIssueSnapshot(
            issueKind,
            sampleCount,
            errorCount,
            CalculateErrorPercent(errorCount, sampleCount),
            hasEnoughData,
            firstObservedDay,
            lastObservedDay,
            resolvedOn,
            recommendedStart,
            recommendedEnd,
            recommendedValue,
            aggressiveRecommendedValue,
            collectionLimitMilliseconds,
            problemIntervals,
            intervalCounts,
            Array.Empty<int>(),
            observationHistory,
            points);
    }

    private DiagnosticsRecommendation BuildRecommendation(
        DiagnosticsTarget target,
        IReadOnlyList<DiagnosticsIssueSnapshot> issues)
    {
        AppSettings settings = _settingsService.GetCurrent();

        if (target == DiagnosticsTarget.Wheel)
        {
            DiagnosticsIssueSnapshot? wheelIssue = issues.FirstOrDefault(
                issue => issue.IssueKind == DiagnosticsIssueKind.ReverseWheel);

            WheelFilterSettings wheelSettings = settings.Wheel;
            // A wheel range is offered only when there are errors. It counts as new when the
            // reverse filter is off or either bound differs from the current settings.
            int? recommendedStart = wheelIssue is { HasEnoughData: true, ErrorCount: > 0 }
                ? wheelIssue.RecommendedStartMilliseconds
                : null;
            int? recommendedEnd = wheelIssue is { HasEnoughData: true, ErrorCount: > 0 }
                ? wheelIssue.RecommendedEndMilliseconds
                : null;
            return new DiagnosticsRecommendation(
                recommendedStart is not null && recommendedEnd is not null &&
                (!wheelSettings.IsReverseScrollFilterEnabled ||
                 wheelSettings.ReverseScrollRangeStartMilliseconds != recommendedStart.Value ||
                 wheelSettings.ReverseScrollRangeEndMilliseconds != recommendedEnd.Value),
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                recommendedStart,
                recommendedEnd,
                null);
        }

        ButtonFilterSettings buttonSettings = settings.GetButtonSettings(GetMouseButton(target));
        DiagnosticsIssueSnapshot? bounceIssue = issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.FalseDoubleClick);
        DiagnosticsIssueSnapshot? holdIssue = issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.HoldDrop);
        // Each button recommendation is taken only from an issue with samples and at least one
        // error, so a clean issue never proposes a change.
        int? recommendedRangeStart = bounceIssue is { HasEnoughData: true, ErrorCount: > 0 }
            ? bounceIssue.RecommendedStartMilliseconds
            : null;
        int? recommendedRangeEnd = bounceIssue is { HasEnoughData: true, ErrorCount: > 0 }
            ? bounceIssue.RecommendedEndMilliseconds
            : null;
        int? recommendedAggressiveRangeEnd = bounceIssue is { HasEnoughData: true, ErrorCount: > 0 }
            ? bounceIssue.AggressiveRecommendedValueMilliseconds
            : null;
        int? recommendedReleaseTimeout = holdIssue is { HasEnoughData: true, ErrorCount: > 0 }
            ? holdIssue.RecommendedValueMilliseconds
            : null;
        int? recommendedAggressiveReleaseTimeout = holdIssue is { HasEnoughData: true, ErrorCount: > 0 }
            ? holdIssue.AggressiveRecommendedValueMilliseconds
            : null;
        // When every hold interval is ambiguous, only the aggressive timeout exists. With drag fix
        // on, that case is reported as needing a physical-release fix, both in its own flag and in
        // the leading flag.
        bool holdDropFixRequiresPhysicalRelease =
            holdIssue is { HasEnoughData: true, ErrorCount: > 0 } &&
            recommendedReleaseTimeout is null &&
            recommendedAggressiveReleaseTimeout is not null &&
            buttonSettings.IsDragFixEnabled;
        bool isRangeRecommendationNew = recommendedRangeStart is not null &&
            recommendedRangeEnd is not null &&
            (!buttonSettings.IsEnabled ||
             buttonSettings.RangeStartMilliseconds != recommendedRangeStart.Value ||
             buttonSettings.RangeEndMilliseconds != recommendedRangeEnd.Value);
        // The aggressive range is compared as a range starting at zero, the same start
        // BuildDoubleClickRecommendation uses for its range.
        bool isAggressiveRangeRecommendationNew = recommendedAggressiveRangeEnd is not null &&
            (!buttonSettings.IsEnabled ||
             buttonSettings.RangeStartMilliseconds != 0 ||
             buttonSettings.RangeEndMilliseconds != recommendedAggressiveRangeEnd.Value);
        // A timeout counts as new when drag fix is off or the configured release timeout differs.
        bool isReleaseTimeoutRecommendationNew = recommendedReleaseTimeout is not null &&
            (!buttonSettings.IsDragFixEnabled ||
             buttonSettings.DragReleaseTimeoutMilliseconds != recommendedReleaseTimeout.Value);
        bool isAggressiveReleaseTimeoutRecommendationNew = recommendedAggressiveReleaseTimeout is not null &&
            (!buttonSettings.IsDragFixEnabled ||
             buttonSettings.DragReleaseTimeoutMilliseconds != recommendedAggressiveReleaseTimeout.Value);

        // The leading flag is true when any recommendation differs from the current settings or a
        // physical-release fix is needed.
        return new DiagnosticsRecommendation(
            isRangeRecommendationNew ||
            isReleaseTimeoutRecommendationNew ||
            isAggressiveRangeRecommendationNew ||
            isAggressiveReleaseTimeoutRecommendationNew ||
            holdDropFixRequiresPhysicalRelease,
            false,
            holdDropFixRequiresPhysicalRelease,
            false,
            recommendedRangeStart,
            recommendedRangeEnd,
            recommendedReleaseTimeout,
            recommendedAggressiveReleaseTimeout,
            null,
            null,
            recommendedAggressiveRangeEnd);
    }

    private void LoadState(DiagnosticsPersistentState? state)
    {
        if (state is null)
        {
            return;
        }

        // Only the build time, daily aggregates and limits are restored. The cached snapshots stay
        // empty, so the first read rebuilds the report anyway.
        _lastReportBuiltAtUtc = state.LastReportBuiltAtUtc;
        foreach (DiagnosticsTargetState targetState in state.Targets)
        {
            // Stored targets this service does not know are skipped. Known targets replace their
            // defaults, with limits clamped and unsupported issue kinds dropped by
            // NormalizeIssueCollectionLimits.
            if (_aggregates.ContainsKey(targetState.Target))
            {
                _aggregates[targetState.Target] = targetState.DailyAggregates
                    .OrderBy(entry => entry.Day)
                    .ToDictionary(entry => entry.Day, entry => entry)
                    .ToSortedDictionary();
                _issueCollectionLimits[targetState.Target] = NormalizeIssueCollectionLimits(
                    targetState.Target,
                    targetState.IssueCollectionLimits);
            }
        }
    }

    /// <summary>
    /// Counts only downs that represent a fresh press. The same exclusions decide which downs can
    /// become false-double candidates.
    /// </summary>
    private static bool ShouldCountButtonDownSample(FilterDecision decision) =>
        decision.Event.Action == MouseAction.Down &&
        decision.Kind != FilterDecisionKind.SuppressedDuringDragProtection &&
        decision.Kind != FilterDecisionKind.ReturnedAfterFalseDoubleClick &&
        decision.Kind != FilterDecisionKind.AllowedAfterCompletedHold;

    /// <summary>
    /// Any blocked down is excluded through the block flag. The two false-double kinds are excluded
    /// even when the down was not blocked.
    /// </summary>
    private static bool ShouldStartHoldSession(FilterDecision decision) =>
        decision.Event.Action == MouseAction.Down &&
        !decision.ShouldBlock &&
        decision.Kind != FilterDecisionKind.SuppressedAsFalseDoubleClick &&
        decision.Kind != FilterDecisionKind.ReturnedAfterFalseDoubleClick;

    private static bool ShouldTrackFalseDoubleCandidate(FilterDecision decision) =>
        decision.Event.Action == MouseAction.Down &&
        decision.Kind != FilterDecisionKind.SuppressedDuringDragProtection &&
        decision.Kind != FilterDecisionKind.ReturnedAfterFalseDoubleClick &&
        decision.Kind != FilterDecisionKind.AllowedAfterCompletedHold;

    /// <summary>
    /// With the filter enabled, a candidate press counts only if it is no longer than the
    /// configured press restore threshold. With the filter disabled, a fixed 150 ms is used.
    /// </summary>
    private static int GetFalseDoubleDiagnosticDurationLimit(ButtonFilterSettings buttonSettings) =>
        buttonSettings.IsEnabled
            ? buttonSettings.PressRestoreThresholdMilliseconds
            : 150;

    private void TrySchedulePersist(DateTimeOffset observedAtUtc)
    {
        // Nothing is scheduled without a store, while a save is pending, or within a minute of the
        // last successful save, measured in event time.
        if (_store is null || _persistScheduled || observedAtUtc - _lastPersistedAtUtc < PersistInterval)
        {
            return;
        }

        _persistScheduled = true;
        DiagnosticsPersistentState snapshot = CreatePersistentStateUnsafe();
        // Suppose this background snapshot gets version 3 and ClearTarget saves version 4 before
        // the task takes the save lock. The task then sees 3 < 4, skips the store and treats the
        // save as done.
        long version = ++_snapshotVersion;
        _isDirty = false;
        // The save runs outside the lock on a snapshot that was copied under the lock. The flag
        // prevents background saves from overlapping, and the save lock with the version keeps an
        // older snapshot from overwriting a newer one saved by an explicit action or Dispose.
        // Events that arrive meanwhile mark the state dirty again. After a failed save the state
        // is dirty and the persist time is unchanged, so the next event tries again.
        _ = Task.Run(() =>
        {
            bool isSaved;
            lock (_saveSync)
            {
                isSaved = version < _savedVersion || _store.Save(snapshot);
                if (isSaved)
                {
                    _savedVersion = Math.Max(_savedVersion, version);
                }
            }

            lock (_sync)
            {
                _persistScheduled = false;
                if (isSaved)
                {
                    // The persist time uses the observation time of the event that scheduled the
                    // save.
                    _lastPersistedAtUtc = observedAtUtc;
                }
                else
                {
                    _isDirty = true;
                }
            }
        });
    }

    private void PersistCurrentStateUnsafe()
    {
        // Callers hold _sync, so the state is copied under that lock before it is written.
        if (_store is null || !_isDirty)
        {
            return;
        }

        // Explicit actions and Dispose save synchronously while the lock is held, so the stored
        // state matches what the caller just changed. A background save still writing finishes
        // first.
        long version = ++_snapshotVersion;
        lock (_saveSync)
        {
            // On failure the state stays dirty and the save time is unchanged, so a later action
            // or event tries again.
            if (_store.Save(CreatePersistentStateUnsafe()))
            {
                _savedVersion = version;
                _lastPersistedAtUtc = DateTimeOffset.UtcNow;
                _isDirty = false;
            }
        }
    }

    private DiagnosticsPersistentState CreatePersistentStateUnsafe()
    {
        // Aggregates are cloned with new copies of their three histogram dictionaries, and the
        // limits are copied. The store therefore receives dictionaries separate from the ones in
        // memory.
        return new DiagnosticsPersistentState
        {
            LastReportBuiltAtUtc = _lastReportBuiltAtUtc,
            Targets = _aggregates
                .Select(pair => new DiagnosticsTargetState
                {
                    Target = pair.Key,
                    DailyAggregates = pair.Value.Values
                        .Select(CloneAggregate)
                        .ToList(),
                    IssueCollectionLimits = new Dictionary<DiagnosticsIssueKind, int>(_issueCollectionLimits[pair.Key])
                })
                .ToList()
        };
    }

    private DiagnosticsDailyAggregate CloneAggregate(DiagnosticsDailyAggregate aggregate) =>
        aggregate with
        {
            FalseDoubleClickIntervals = new Dictionary<int, int>(aggregate.FalseDoubleClickIntervals),
            HoldDropIntervals = new Dictionary<int, int>(aggregate.HoldDropIntervals),
            ReverseWheelIntervals = new Dictionary<int, int>(aggregate.ReverseWheelIntervals)
        };

    /// <summary>
    /// An empty aggregate for a new day is inserted at once, so a day whose events change no
    /// counter still appears in the report range.
    /// </summary>
    private DiagnosticsDailyAggregate GetOrCreateAggregate(DiagnosticsTarget target, DateOnly day)
    {
        if (_aggregates[target].TryGetValue(day, out DiagnosticsDailyAggregate? aggregate))
        {
            return aggregate;
        }

        aggregate = new DiagnosticsDailyAggregate { Day = day };
        _aggregates[target][day] = aggregate;
        return aggregate;
    }

    /// <summary>
    /// Days follow the machine's local time zone. In a zone two hours ahead of UTC, an event at
    /// 23:30 UTC is filed under the next calendar day.
    /// </summary>
    private static DateOnly GetLocalDay(DateTimeOffset timestamp) =>
        DateOnly.FromDateTime(timestamp.ToLocalTime().DateTime);

    /// <summary>
    /// Denominators differ by issue: presses for false double clicks, completed hold sessions for
    /// hold drops and ticks for the wheel.
    /// </summary>
    private static int GetSampleCount(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind)
    {
        return issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => aggregate.ButtonDownCount,
            DiagnosticsIssueKind.HoldDrop => aggregate.HoldSessionCount,
            DiagnosticsIssueKind.ReverseWheel => aggregate.WheelTickCount,
            _ => 0
        };
    }

    private static int GetErrorCount(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind, int collectionLimitMilliseconds)
    {
        // The histogram is the source when it has entries because it can be filtered by the
        // current limit, which the raw counter cannot.
        Dictionary<int, int> intervals = GetIntervals(aggregate, issueKind);
        if (intervals.Count > 0)
        {
            return intervals
                .Where(pair => pair.Key <= collectionLimitMilliseconds)
                .Sum(pair => pair.Value);
        }

        return issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => aggregate.FalseDoubleClickCount,
            DiagnosticsIssueKind.HoldDrop => aggregate.HoldDropCount,
            DiagnosticsIssueKind.ReverseWheel => aggregate.ReverseWheelCount,
            _ => 0
        };
    }

    /// <summary>
    /// Returns the aggregate's own dictionary, not a copy; the callers here only read it.
    /// </summary>
    private static Dictionary<int, int> GetIntervals(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind)
    {
        return issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => aggregate.FalseDoubleClickIntervals,
            DiagnosticsIssueKind.HoldDrop => aggregate.HoldDropIntervals,
            DiagnosticsIssueKind.ReverseWheel => aggregate.ReverseWheelIntervals,
            _ => new Dictionary<int, int>()
        };
    }

    /// <summary>
    /// Copies the intervals at or below the limit into a new dictionary.
    /// </summary>
    private static Dictionary<int, int> GetIntervals(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind, int collectionLimitMilliseconds)
    {
        return GetIntervals(aggregate, issueKind)
            .Where(pair => pair.Key <= collectionLimitMilliseconds)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    /// <summary>
    /// Returns the top five intervals by count, with ties going to the smaller interval.
    /// </summary>
    private static IReadOnlyList<int> GetObservationIntervals(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind, int collectionLimitMilliseconds)
    {
        return GetIntervals(aggregate, issueKind, collectionLimitMilliseconds)
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .Take(PotentialFalsePositiveIntervalLimit)
            .Select(pair => pair.Key)
            .ToArray();
    }

    /// <summary>
    /// Returns the intervals within the limit with their counts, built in count-then-interval
    /// order.
    /// </summary>
    private static IReadOnlyDictionary<int, int> GetObservationIntervalCounts(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind, int collectionLimitMilliseconds)
    {
        return GetIntervals(aggregate, issueKind, collectionLimitMilliseconds)
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    private (
        int? RecommendedStartMilliseconds,
        int? RecommendedEndMilliseconds,
        int? RecommendedValueMilliseconds,
        int? AggressiveRecommendedValueMilliseconds) BuildIssueRecommendation(
        DiagnosticsIssueKind issueKind,
        Dictionary<int, int> intervals,
        int collectionLimitMilliseconds)
    {
        // No intervals means no recommendation of any kind.
        if (intervals.Count == 0)
        {
            return (null, null, null, null);
        }

        KeyValuePair<int, int>[] orderedPairs = [.. intervals.OrderBy(pair => pair.Key)];

        int minimumProblemInterval = orderedPairs[0].Key;
        int maximumProblemInterval = orderedPairs[^1].Key;

        // Hold drops get one timeout just above the longest interval, capped by the limit. For
        // example, {12:3, 35:1} with limit 50 gives 36.
        if (issueKind == DiagnosticsIssueKind.HoldDrop)
        {
            return (
                null,
                null,
                Math.Min(collectionLimitMilliseconds, maximumProblemInterval + 1),
                null);
        }

        // Other kinds get a range from one below the shortest interval to one above the longest,
        // with the start kept at zero or above and the end capped by the limit. For example,
        // {12:3, 35:1} with limit 50 gives 11 to 36.
        return (
            Math.Max(0, minimumProblemInterval - 1),
            Math.Min(collectionLimitMilliseconds, maximumProblemInterval + 1),
            null,
            null);
    }

    private static (
        int? RecommendedStartMilliseconds,
        int? RecommendedEndMilliseconds,
        int? RecommendedValueMilliseconds,
        int? AggressiveRecommendedValueMilliseconds) BuildDoubleClickRecommendation(Dictionary<int, int> intervals)
    {
        // The safe value is one above the largest interval up to 39 ms, whatever that interval's
        // count.
        int safeMaximumInterval = intervals.Keys
            .Where(interval => interval <= DoubleClickSafeRecommendationMaximumIntervalMilliseconds)
            .OrderByDescending(interval => interval)
            .FirstOrDefault(-1);
        int? safeRecommendedValue = safeMaximumInterval < 0
            ? null
            : safeMaximumInterval + 1;

        // The aggressive value is one above the most frequent interval from 40 to 49 ms, with ties
        // going to the larger interval.
        int? aggressiveRecommendedValue = intervals
            .Where(pair => pair.Key is >= DoubleClickAggressiveRecommendationMinimumIntervalMilliseconds and <= DoubleClickAggressiveRecommendationMaximumIntervalMilliseconds)
            .OrderByDescending(pair => pair.Value)
            .ThenByDescending(pair => pair.Key)
            .Select(pair => (int?)(pair.Key + 1))
            .FirstOrDefault();

        // For {12:4, 33:1, 44:2, 47:2} this returns 0 to 34, with safe 34 and aggressive 48. For
        // {44:2} alone it returns 0 to 45 with no safe value. With nothing at or below 49 ms, all
        // four values are null.
        int? recommendedValue = safeRecommendedValue ?? aggressiveRecommendedValue;
        if (recommendedValue is null)
        {
            return (null, null, null, aggressiveRecommendedValue);
        }

        return (0, recommendedValue, safeRecommendedValue, aggressiveRecommendedValue);
    }

    private int BuildAnalysisSampleCount(DiagnosticsTarget target, IReadOnlyList<DiagnosticsIssueSnapshot> issues)
    {
        if (target == DiagnosticsTarget.Wheel)
        {
            return issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.ReverseWheel)?.SampleCount ?? 0;
        }

        // Hold sessions count toward the tile's sample total only while drag fix is on.
        int falseDoubleSampleCount = issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.FalseDoubleClick)?.SampleCount ?? 0;
        int holdDurationSampleCount = 0;

        if (_settingsService.GetCurrent().GetButtonSettings(GetMouseButton(target)).IsDragFixEnabled)
        {
            holdDurationSampleCount = issues.FirstOrDefault(issue => issue.IssueKind == DiagnosticsIssueKind.HoldDrop)?.SampleCount ?? 0;
        }

        return falseDoubleSampleCount + holdDurationSampleCount;
    }

    /// <summary>
    /// Sums one issue's histogram across all stored days of the target, keeping only intervals
    /// within the current limit.
    /// </summary>
    private Dictionary<int, int> BuildMergedIntervals(DiagnosticsTarget target, DiagnosticsIssueKind issueKind)
    {
        Dictionary<int, int> merged = new();
        int collectionLimitMilliseconds = GetIssueCollectionLimit(target, issueKind);
        foreach (DiagnosticsDailyAggregate aggregate in _aggregates[target].Values)
        {
            MergeIntervals(merged, GetIntervals(aggregate, issueKind, collectionLimitMilliseconds));
        }

        return merged;
    }

    private static IReadOnlyList<int> GetPotentialFalsePositiveIntervals(
        Dictionary<int, int> bounceIntervals,
        Dictionary<int, int> holdIntervals)
    {
        // Returns intervals seen both as hold drops and as false doubles, strictly above 20 ms,
        // largest first and at most five. Counts are ignored; presence in both histograms is
        // enough.
        return holdIntervals.Keys
            .Intersect(bounceIntervals.Keys)
            .Where(interval => interval > PotentialFalsePositiveIntervalFloorMilliseconds)
            .OrderByDescending(interval => interval)
            .Take(PotentialFalsePositiveIntervalLimit)
            .ToArray();
    }

    private static Dictionary<int, int> BuildSafeHoldIntervals(
        Dictionary<int, int> holdIntervals,
        IReadOnlyList<int> potentialFalsePositiveIntervals)
    {
        // With nothing to remove, the input is returned as is. Otherwise a copy is changed, so the
        // aggressive recommendation still sees the full histogram.
        if (potentialFalsePositiveIntervals.Count == 0)
        {
            return holdIntervals;
        }

        Dictionary<int, int> safeIntervals = new(holdIntervals);
        foreach (int interval in potentialFalsePositiveIntervals)
        {
            safeIntervals.Remove(interval);
        }

        return safeIntervals;
    }

    private int GetIssueCollectionLimit(DiagnosticsTarget target, DiagnosticsIssueKind issueKind)
    {
        if (_issueCollectionLimits.TryGetValue(target, out Dictionary<DiagnosticsIssueKind, int>? issueLimits) &&
            issueLimits.TryGetValue(issueKind, out int limitMilliseconds))
        {
            return limitMilliseconds;
        }

        // This is reached only when a target or kind has no entry, and the configured upper bound
        // is returned without clamping.
        return _issueUpperBoundMilliseconds;
    }

    private int GetTileErrorLimitMilliseconds(DiagnosticsTarget target, IReadOnlyList<DiagnosticsIssueSnapshot> issues)
    {
        // A button tile shows the false-double limit, even though hold drops may also feed its
        // score.
        DiagnosticsIssueKind issueKind = target == DiagnosticsTarget.Wheel
            ? DiagnosticsIssueKind.ReverseWheel
            : DiagnosticsIssueKind.FalseDoubleClick;

        return issues.FirstOrDefault(issue => issue.IssueKind == issueKind)?.CollectionLimitMilliseconds
            ?? GetIssueCollectionLimit(target, issueKind);
    }

    private Dictionary<DiagnosticsIssueKind, int> GetDefaultIssueCollectionLimits(DiagnosticsTarget target)
    {
        // Each supported kind starts at the clamped upper bound.
        return (target == DiagnosticsTarget.Wheel
            ? [DiagnosticsIssueKind.ReverseWheel]
            : new[]
            {
                DiagnosticsIssueKind.FalseDoubleClick,
                DiagnosticsIssueKind.HoldDrop
            })
            .ToDictionary(issueKind => issueKind, _ => NormalizeIssueCollectionLimit(_issueUpperBoundMilliseconds));
    }

    private Dictionary<DiagnosticsIssueKind, int> NormalizeIssueCollectionLimits(
        DiagnosticsTarget target,
        IReadOnlyDictionary<DiagnosticsIssueKind, int> storedLimits)
    {
        // Starting from the defaults gives stored-but-missing kinds their default, while stored
        // kinds the target does not support are ignored.
        Dictionary<DiagnosticsIssueKind, int> limits = GetDefaultIssueCollectionLimits(target);

        foreach ((DiagnosticsIssueKind issueKind, int limitMilliseconds) in storedLimits)
        {
            if (limits.ContainsKey(issueKind))
            {
                limits[issueKind] = NormalizeIssueCollectionLimit(limitMilliseconds);
            }
        }

        return limits;
    }

    private static int NormalizeIssueCollectionLimit(int value) =>
        Math.Clamp(value, MinimumIssueCollectionLimitMilliseconds, MaximumIssueCollectionLimitMilliseconds);

    private static DiagnosticsDailyAggregate ClearAggregateIssue(DiagnosticsDailyAggregate aggregate, DiagnosticsIssueKind issueKind)
    {
        // The sample counter is zeroed along with the errors and histogram, so the rate restarts
        // from nothing instead of being diluted by old samples. Unknown kinds leave the aggregate
        // unchanged.
        return issueKind switch
        {
            DiagnosticsIssueKind.FalseDoubleClick => aggregate with
            {
                ButtonDownCount = 0,
                FalseDoubleClickCount = 0,
                FalseDoubleClickIntervals = new Dictionary<int, int>()
            },
            DiagnosticsIssueKind.HoldDrop => aggregate with
            {
                HoldSessionCount = 0,
                HoldDropCount = 0,
                HoldDropIntervals = new Dictionary<int, int>()
            },
            DiagnosticsIssueKind.ReverseWheel => aggregate with
            {
                WheelTickCount = 0,
                ReverseWheelCount = 0,
                ReverseWheelIntervals = new Dictionary<int, int>()
            },
            _ => aggregate
        };
    }

    private static DiagnosticsSeverity GetSeverity(double errorPercent)
    {
        // Exactly zero is Excellent, and each band includes its upper edge.
        if (errorPercent <= 0d)
        {
            return DiagnosticsSeverity.Excellent;
        }

        if (errorPercent <= GoodSeverityMaxPercent)
        {
            return DiagnosticsSeverity.Good;
        }

        if (errorPercent <= ModerateSeverityMaxPercent)
        {
            return DiagnosticsSeverity.Moderate;
        }

        if (errorPercent <= PoorSeverityMaxPercent)
        {
            return DiagnosticsSeverity.Poor;
        }

        return DiagnosticsSeverity.Critical;
    }

    private static DiagnosticsTrend GetTrend(IReadOnlyList<DiagnosticsDailyPoint> dailyPoints)
    {
        // Days without samples are ignored, so gaps do not pull the averages toward zero.
        DiagnosticsDailyPoint[] populatedPoints = dailyPoints
            .Where(point => point.SampleCount > 0)
            .ToArray();

        if (populatedPoints.Length == 0)
        {
            return DiagnosticsTrend.NoData;
        }

        // If every populated day is error-free the trend is Perfect, however many days there are.
        if (populatedPoints.All(point => point.ErrorCount == 0))
        {
            return DiagnosticsTrend.Perfect;
        }

        // With errors present but fewer than four populated days, the trend is reported as Stable
        // without comparing halves.
        if (populatedPoints.Length < 4)
        {
            return DiagnosticsTrend.Stable;
        }

        // With an odd count the older half is the smaller one, so five days split two and three.
        // For example, daily percents 0, 0.1, 0.5 and 0.6 average 0.05 and 0.55, a rise of 0.5
        // points, which is Worsening.
        int middle = populatedPoints.Length / 2;
        double firstHalfAverage = populatedPoints.Take(middle).Average(point => point.ErrorPercent);
        double secondHalfAverage = populatedPoints.Skip(middle).Average(point => point.ErrorPercent);
        double difference = secondHalfAverage - firstHalfAverage;

        // The thresholds are in percentage points of the daily error percent, and both edges are
        // inclusive.
        if (difference >= 0.25d)
        {
            return DiagnosticsTrend.Worsening;
        }

        if (difference <= -0.25d)
        {
            return DiagnosticsTrend.Improving;
        }

        return DiagnosticsTrend.Stable;
    }

    /// <summary>
    /// Returns a percentage rounded to two decimals, or 0 for zero samples. For example, 1 error in
    /// 3 samples gives 33.33, and 3 in 7200 gives 0.04.
    /// </summary>
    private static double CalculateErrorPercent(int errorCount, int sampleCount) =>
        sampleCount <= 0 ? 0d : Math.Round(errorCount * 100d / sampleCount, 2, MidpointRounding.AwayFromZero);

    private static Dictionary<int, int> IncrementIntervalHistogram(
        Dictionary<int, int> histogram,
        int interval)
    {
        // Copies before incrementing, so the dictionary held by the previous aggregate value stays
        // unchanged, in line with the with-expression updates.
        Dictionary<int, int> next = new(histogram);
        next[interval] = next.TryGetValue(interval, out int existing) ? existing + 1 : 1;

        return next;
    }

    private static void MergeIntervals(Dictionary<int, int> target, Dictionary<int, int> source)
    {
        // Adds counts into target in place and only reads the source.
        foreach ((int interval, int count) in source)
        {
            target[interval] = target.TryGetValue(interval, out int existing) ? existing + count : count;
        }
    }

    /// <summary>
    /// Only the sign of the delta matters; its size is ignored.
    /// </summary>
    private static WheelDirection GetWheelDirection(int wheelDelta)
    {
        if (wheelDelta > 0)
        {
            return WheelDirection.Up;
        }

        if (wheelDelta < 0)
        {
            return WheelDirection.Down;
        }

        return WheelDirection.None;
    }

    private static bool TryGetDiagnosticsTarget(MouseButton button, out DiagnosticsTarget target)
    {
        switch (button)
        {
            case MouseButton.Left:
                target = DiagnosticsTarget.Left;
                return true;
            case MouseButton.Right:
                target = DiagnosticsTarget.Right;
                return true;
            case MouseButton.Middle:
                target = DiagnosticsTarget.Middle;
                return true;
            // Any other button yields false with a default target, and RegisterButton then ignores
            // the event.
            default:
                target = default;
                return false;
        }
    }

    private static MouseButton GetMouseButton(DiagnosticsTarget target)
    {
        // Wheel and any other target map to None; the callers here pass only button targets.
        return target switch
        {
            DiagnosticsTarget.Left => MouseButton.Left,
            DiagnosticsTarget.Right => MouseButton.Right,
            DiagnosticsTarget.Middle => MouseButton.Middle,
            _ => MouseButton.None
        };
    }

    /// <summary>
    /// Per-button memory linking one event to later ones: the open hold, a release hidden by drag
    /// protection and a false-double candidate waiting for its up.
    /// </summary>
    private sealed class ButtonRuntimeState
    {
        public bool IsDown { get; set; }

        /// <summary>
        /// Meaningful only while IsDown is true, and reset to 0 when the hold closes.
        /// </summary>
        public long DownTimestampMilliseconds { get; set; }

        /// <summary>
        /// Set by an up suppressed during drag protection, and consumed by the next down while drag
        /// fix is on.
        /// </summary>
        public long? PendingPhysicalReleaseTimestampMilliseconds { get; set; }

        /// <summary>
        /// Both pending false-double fields are set and cleared together, and the up handler
        /// requires both.
        /// </summary>
        public long? PendingFalseDoubleDownTimestampMilliseconds { get; set; }

        public int? PendingFalseDoubleIntervalMilliseconds { get; set; }
    }

    /// <summary>
    /// A null timestamp means there is no previous tick to compare, as after start or a clear.
    /// </summary>
    private sealed class WheelRuntimeState
    {
        public long? LastTickTimestampMilliseconds { get; set; }

        public WheelDirection LastDirection { get; set; } = WheelDirection.None;
    }
}
