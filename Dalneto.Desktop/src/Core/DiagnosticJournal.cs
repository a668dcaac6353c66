using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalneto.Core;

/// <summary>One journal entry. It holds codes and error types only, never messages, links or addresses.</summary>
public sealed record DiagnosticEvent(DateTimeOffset At, DiagnosticCode Code, DiagnosticComponent? Component = null,
    string? Error = null, int? HResult = null, string? Detail = null, int? ExitCode = null, DiagnosticLaunch? Launch = null);

/// <summary>
/// The diagnostics journal: a bounded list of events kept in journal.jsonl under the diagnostics
/// folder, so the events of earlier runs are there for a support report. Before Initialize (and
/// when the folder can't be written) it keeps events in memory only.
/// </summary>
public sealed partial class DiagnosticJournal
{
    internal const int MaxEvents = 400;
    internal const int MaxLaunches = 50;
    private const string JournalFile = "journal.jsonl", LaunchFile = "launches.jsonl";
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly object gate = new();
    private readonly List<DiagnosticEvent> events = [];
    private readonly string? directory;
    private readonly DiagnosticLaunch launch;

    private DiagnosticJournal(string? directory, DiagnosticLaunch launch)
    {
        this.directory = directory;
        this.launch = launch;
        if (directory is not null) events.AddRange(ReadBounded(Path.Combine(directory, JournalFile), MaxEvents));
    }

    public static DiagnosticJournal Current { get; private set; } = new(null, DiagnosticLaunch.Normal);

    public static void Initialize(string directory, DiagnosticLaunch launch) => Current = new(directory, launch);

    /// <summary>Appends a launch outcome to launches.jsonl; a journal that can't be written never stops a launch.</summary>
    public static void RecordLaunch(string directory, DiagnosticLaunch launch, DiagnosticCode code, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, LaunchFile);
            var entries = ReadBounded(path, MaxLaunches - 1);
            entries.Add(Event(code, error, null, DiagnosticComponent.Lifecycle, null) with { Launch = launch });
            Write(path, entries);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    public void Record(DiagnosticCode code, Exception? error = null, string? detail = null, DiagnosticComponent? component = null, int? exitCode = null)
    {
        lock (gate)
        {
            events.Add(Event(code, error, detail, component, exitCode) with { Launch = launch });
            if (events.Count > MaxEvents) events.RemoveRange(0, events.Count - MaxEvents);
            if (directory is null) return;
            try
            {
                Directory.CreateDirectory(directory);
                Write(Path.Combine(directory, JournalFile), events);
                writeFailed = false;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { writeFailed = true; }
        }
    }

    /// <summary>The events held now, oldest first.</summary>
    internal IReadOnlyList<DiagnosticEvent> Events { get { lock (gate) return events.ToArray(); } }

    private static DiagnosticEvent Event(DiagnosticCode code, Exception? error, string? detail, DiagnosticComponent? component, int? exitCode)
        => new(DateTimeOffset.UtcNow, code, component, error?.GetType().Name, error?.HResult, detail, exitCode);

    private static List<DiagnosticEvent> ReadBounded(string path, int limit)
    {
        var list = new List<DiagnosticEvent>();
        try
        {
            if (!File.Exists(path)) return list;
            foreach (var line in File.ReadLines(path))
            {
                // A damaged line (a crash mid-write) is skipped, not fatal.
                try { if (JsonSerializer.Deserialize<DiagnosticEvent>(line, Json) is { } entry) list.Add(entry); }
                catch (JsonException) { }
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
        return list.Count > limit ? list[^limit..] : list;
    }

    private static void Write(string path, IEnumerable<DiagnosticEvent> entries)
    {
        var temporary = path + ".tmp";
        File.WriteAllLines(temporary, entries.Select(e => JsonSerializer.Serialize(e, Json)));
        File.Move(temporary, path, true);
    }
}
