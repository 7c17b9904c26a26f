// Stand-in for the Windows low-level mouse hook and input injection, which this machine lacks.
// It plays a text file of recorded mouse events through the real filter and prints what the
// system would have seen.
using System.Globalization;
using TordaTix.Abstractions.Contracts;
using TordaTix.Abstractions.Models;

namespace TordaTix.Stubs;

/// <summary>
/// Reads recorded events, one a line: "&lt;ms&gt; down|up &lt;left|right|middle&gt; [&lt;x&gt; &lt;y&gt;]",
/// "&lt;ms&gt; move &lt;x&gt; &lt;y&gt;" or "&lt;ms&gt; wheel &lt;delta&gt;"; blank lines and lines starting
/// with # are skipped. The file is named by the constructor or by TORDATIX_MOUSE_EVENTS. Start
/// plays every event in time order through the filter, calling the deferred press and release at
/// their due times, and prints one line per event: "&lt;ms&gt; &lt;action&gt; &lt;button&gt;
/// passed|blocked|injected &lt;kind&gt;".
/// </summary>
public sealed class RecordedMouseHookService : IMouseHookService
{
    private const string EventsFileVariable = "TORDATIX_MOUSE_EVENTS";

    private readonly IMouseFilterService _filterService;
    private readonly string? _eventsFilePath;

    public RecordedMouseHookService(IMouseFilterService filterService, string? eventsFilePath = null)
    {
        _filterService = filterService;
        _eventsFilePath = eventsFilePath ?? Environment.GetEnvironmentVariable(EventsFileVariable);
    }

    public bool IsRunning { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>
    /// Plays the whole file at once on the calling thread, as a real hook calls back on the
    /// thread that installed it; the recorded times, not the clock, drive the filter.
    /// </summary>
    public bool Start()
    {
        if (IsRunning)
        {
            return true;
        }

        List<MouseInputEvent> events;
        try
        {
            events = string.IsNullOrWhiteSpace(_eventsFilePath)
                ? []
                : ReadEvents(File.ReadAllLines(_eventsFilePath));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            LastError = $"Cannot read recorded mouse events from '{_eventsFilePath}': {exception.Message}";
            return false;
        }

        LastError = null;
        IsRunning = true;
        Play(events);
        return true;
    }

    public void Stop()
    {
        IsRunning = false;
    }

    public void Dispose()
    {
        Stop();
    }

    private void Play(List<MouseInputEvent> events)
    {
        // Deferred calls wait here by due time. At equal times they run before the recorded event,
        // as a timer that has come due fires before the next input is handled.
        PriorityQueue<DeferredCall, (long DueMilliseconds, long Sequence)> deferredCalls = new();
        long sequence = 0;
        int index = 0;

        while (index < events.Count || deferredCalls.Count > 0)
        {
            FilterDecision? decision;
            long timestampMilliseconds;
            string outcome;
            if (deferredCalls.TryPeek(out DeferredCall? call, out var due) &&
                (index == events.Count || due.DueMilliseconds <= events[index].TimestampMilliseconds))
            {
                deferredCalls.Dequeue();
                timestampMilliseconds = due.DueMilliseconds;
                decision = call.IsPress
                    ? _filterService.ProcessDeferredPress(call.Button, timestampMilliseconds)
                    : _filterService.ProcessDeferredRelease(call.Button, timestampMilliseconds);
                outcome = "injected";
            }
            else
            {
                MouseInputEvent mouseEvent = events[index++];
                timestampMilliseconds = mouseEvent.TimestampMilliseconds;
                decision = _filterService.ProcessEvent(mouseEvent);
                outcome = decision.ShouldBlock ? "blocked" : "passed";
            }

            // A deferred call with nothing left to do returns null, and the system sees nothing.
            if (decision is null)
            {
                continue;
            }

            Console.WriteLine(string.Join(
                " ",
                timestampMilliseconds.ToString(CultureInfo.InvariantCulture),
                decision.Event.Action.ToString().ToLowerInvariant(),
                decision.Event.Button.ToString().ToLowerInvariant(),
                outcome,
                decision.Kind));

            if (decision.DeferredPress is { } press)
            {
                deferredCalls.Enqueue(new DeferredCall(press.Button, true), (timestampMilliseconds + press.DelayMilliseconds, sequence++));
            }

            if (decision.DeferredRelease is { } release)
            {
                deferredCalls.Enqueue(new DeferredCall(release.Button, false), (timestampMilliseconds + release.DelayMilliseconds, sequence++));
            }
        }
    }

    /// <summary>
    /// Parses the lines and orders them by time; lines with equal times keep their file order.
    /// A button event without a position takes the last position seen.
    /// </summary>
    private static List<MouseInputEvent> ReadEvents(string[] lines)
    {
        List<MouseInputEvent> events = [];
        int x = 0;
        int y = 0;
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            string line = lines[lineIndex].Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            string[] parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                long timestamp = long.Parse(parts[0], CultureInfo.InvariantCulture);
                string action = parts[1].ToLowerInvariant();
                if (action is "down" or "up")
                {
                    MouseButton button = parts[2].ToLowerInvariant() switch
                    {
                        "left" => MouseButton.Left,
                        "right" => MouseButton.Right,
                        "middle" => MouseButton.Middle,
                        _ => throw new FormatException($"unknown button '{parts[2]}'")
                    };
                    if (parts.Length >= 5)
                    {
                        x = int.Parse(parts[3], CultureInfo.InvariantCulture);
                        y = int.Parse(parts[4], CultureInfo.InvariantCulture);
                    }

                    events.Add(new MouseInputEvent(timestamp, action == "down" ? MouseAction.Down : MouseAction.Up, button, x, y));
                }
                else if (action == "move")
                {
                    x = int.Parse(parts[2], CultureInfo.InvariantCulture);
                    y = int.Parse(parts[3], CultureInfo.InvariantCulture);
                    events.Add(new MouseInputEvent(timestamp, MouseAction.Move, MouseButton.None, x, y));
                }
                else if (action == "wheel")
                {
                    int delta = int.Parse(parts[2], CultureInfo.InvariantCulture);
                    events.Add(new MouseInputEvent(timestamp, MouseAction.Wheel, MouseButton.None, x, y, delta));
                }
                else
                {
                    throw new FormatException($"unknown action '{parts[1]}'");
                }
            }
            catch (Exception exception) when (exception is FormatException or OverflowException or IndexOutOfRangeException)
            {
                throw new FormatException($"line {lineIndex + 1}: {exception.Message}", exception);
            }
        }

        return events.OrderBy(mouseEvent => mouseEvent.TimestampMilliseconds).ToList();
    }

    private sealed record DeferredCall(MouseButton Button, bool IsPress);
}
