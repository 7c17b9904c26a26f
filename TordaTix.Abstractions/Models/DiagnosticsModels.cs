namespace TordaTix.Abstractions.Models;


/// <summary>
/// Описывает состав интервальной выборки микросервиса за один день.
/// </summary>
/// <param name="Day">Календарный день.</param>
/// <param name="Intervals">Все интервалы выборки.</param>
/// <param name="IntervalCounts">Частотный словарь по интервалам.</param>
public sealed record DiagnosticsIssueDailyObservation(
    DateOnly Day,
    IReadOnlyList<int> Intervals,
    IReadOnlyDictionary<int, int> IntervalCounts);

/// <summary>
/// Описывает фактический слой истории одной проблемы в интерфейсе диагностики.
/// </summary>
/// <param name="IssueKind">Тип проблемы.</param>
/// <param name="SampleCount">Общее количество замеров.</param>
/// <param name="ErrorCount">Количество ошибок.</param>
/// <param name="ErrorPercent">Рассчитанный процент ошибок.</param>
/// <param name="HasEnoughData">Признак достаточности данных.</param>
/// <param name="FirstObservedOn">Первый день основного состояния.</param>
/// <param name="LastObservedOn">Последний день основного состояния.</param>
/// <param name="ResolvedOn">Дата разрешения.</param>
/// <param name="RecommendedStartMilliseconds">Нижняя граница рекомендованного диапазона.</param>
/// <param name="RecommendedEndMilliseconds">Верхняя граница рекомендованного диапазона.</param>
/// <param name="RecommendedValueMilliseconds">Рекомендуемое значение.</param>
/// <param name="AggressiveRecommendedValueMilliseconds">Более агрессивный вариант рекомендации.</param>
/// <param name="CollectionLimitMilliseconds">Интервал отсечки из конфигурации.</param>
/// <param name="DominantIntervals">Основные интервалы выборки.</param>
/// <param name="IntervalCounts">Частотный словарь по интервалам.</param>
/// <param name="PotentialFalsePositiveIntervals">Интервалы подозрительных ошибок.</param>
/// <param name="DailyObservations">Ежедневные выборки после первого появления.</param>
/// <param name="DailyPoints">Ежедневные точки графика проблемы.</param>
public sealed record DiagnosticsIssueSnapshot(
    DiagnosticsIssueKind IssueKind,
    int SampleCount,
    int ErrorCount,
    double ErrorPercent,
    bool HasEnoughData,
    DateOnly? FirstObservedOn,
    DateOnly? LastObservedOn,
    DateOnly? ResolvedOn,
    int? RecommendedStartMilliseconds,
    int? RecommendedEndMilliseconds,
    int? RecommendedValueMilliseconds,
    int? AggressiveRecommendedValueMilliseconds,
    int CollectionLimitMilliseconds,
    IReadOnlyList<int> DominantIntervals,
    IReadOnlyDictionary<int, int> IntervalCounts,
    IReadOnlyList<int> PotentialFalsePositiveIntervals,
    IReadOnlyList<DiagnosticsIssueDailyObservation> DailyObservations,
    IReadOnlyList<DiagnosticsDailyPoint> DailyPoints);

/// <summary>
/// Описывает снимок обзорной страницы диагностики.
/// </summary>
/// <param name="GeneratedAtUtc">Штамп построения снимка.</param>
/// <param name="Tiles">Плитки микросервисов.</param>
public sealed record DiagnosticsOverviewSnapshot(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<DiagnosticsTileSnapshot> Tiles);

/// <summary>
/// Описывает сохраняемое состояние диагностики между прогонами.
/// </summary>
public sealed record DiagnosticsPersistentState
{
    /// <summary>
    /// Возвращает время последнего построения отчета.
    /// </summary>
    public DateTimeOffset LastReportBuiltAtUtc { get; init; }

    /// <summary>
    /// Возвращает состояние целей.
    /// </summary>
    public List<DiagnosticsTargetState> Targets { get; init; } = [];
}
