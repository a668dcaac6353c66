using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalneto.Core;

public sealed partial class DiagnosticJournal
{
    /// <summary>How far back a report reaches.</summary>
    internal static readonly TimeSpan ReportPeriod = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    // Whether the last write to the folder (Record, Clear) failed.
    private bool writeFailed;

    /// <summary>
    /// Builds a report from the events of this and earlier runs and the launch outcomes of the
    /// last seven days. An event's free-form detail is left out, so nothing a caller put there (an
    /// address, a link) reaches a report.
    /// </summary>
    public DiagnosticReport Create(DiagnosticContext context)
    {
        var now = DateTimeOffset.UtcNow;
        var launches = directory is null ? [] : ReadBounded(Path.Combine(directory, LaunchFile), MaxLaunches);
        var recent = Events.Concat(launches)
            .Where(e => e.At > now - ReportPeriod && e.At <= now)
            .OrderBy(e => e.At)
            .Select(e => e with { Detail = null })
            .ToList();
        return new(now, typeof(DiagnosticJournal).Assembly.GetName().Version?.ToString(3) ?? "",
            $"{RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}", context, recent);
    }

    /// <summary>The report as the JSON that is saved and sent, so the user sees exactly what leaves the device.</summary>
    public static string Preview(DiagnosticReport report) => JsonSerializer.Serialize(report, ReportJson);

    /// <summary>The report as a ZIP archive holding report.json, for the user to attach to a support request.</summary>
    public static byte[] Export(DiagnosticReport report)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            var entry = archive.CreateEntry("report.json", CompressionLevel.Optimal);
            entry.LastWriteTime = report.CreatedAt;
            using var writer = new StreamWriter(entry.Open());
            writer.Write(Preview(report));
        }
        return buffer.ToArray();
    }

    /// <summary>Whether the journal reaches the disk: false before Initialize and after a failed write.</summary>
    public bool StorageAvailable { get { lock (gate) return directory is not null && !writeFailed; } }

    /// <summary>Forgets every event and launch outcome, in memory and on disk.</summary>
    public void Clear()
    {
        lock (gate)
        {
            events.Clear();
            if (directory is null) return;
            try
            {
                // A folder not made yet holds nothing to delete.
                if (!Directory.Exists(directory)) return;
                File.Delete(Path.Combine(directory, JournalFile));
                File.Delete(Path.Combine(directory, LaunchFile));
                writeFailed = false;
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { writeFailed = true; }
        }
    }
}
