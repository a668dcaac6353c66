/*
 * Tracks recent latency checks for each server profile and ranks servers by them. Choose records a
 * batch, scores each successful row against its profile's history and picks the lowest score,
 * while a stickiness rule favours the server already in use.
 */
using Dalneto.Core;
namespace Dalneto.Desktop.Services;
public sealed class ServerStability
{
    /// <summary>
    /// Keyed by profile id; each queue keeps only the eight newest measurements, oldest first.
    /// </summary>
    readonly Dictionary<string, Queue<ServerMeasurement>> history = [];

    public void Clear() => history.Clear();
    public void Record(IEnumerable<ServerMeasurement> measurements)
    {
        foreach (var measurement in measurements)
        {
            // Adding a new id when 1000 are already tracked clears every history first, which
            // bounds memory.
            if (!history.TryGetValue(measurement.Profile.Id, out var values)) { if (history.Count >= 1000) history.Clear(); history[measurement.Profile.Id] = values = new(); }
            values.Enqueue(measurement);
            while (values.Count > 8) values.Dequeue();
        }
    }
    public double Score(ServerMeasurement latest)
    {
        // A latest check without a latency ranks last.
        if (latest.Milliseconds is not int current) return double.PositiveInfinity;
        if (!history.TryGetValue(latest.Profile.Id, out var values)) return current;
        // The 30-minute window counts back from the latest check's own time, not from the clock.
        var recent = values.Where(r => r.CheckedAt >= latest.CheckedAt.AddMinutes(-30)).ToArray();
        var latencies = recent.Where(r => r.Success).Select(r => r.Milliseconds!.Value).ToArray();
        if (latencies.Length == 0) return double.PositiveInfinity;
        var average = latencies.Average(); var deviation = Math.Sqrt(latencies.Average(v => (v - average) * (v - average)));
        // Example: successes of 100 and 140 among 4 recent checks give 120 + 10 + 500 = 630.
        return average + deviation * 0.5 + (1 - (double)latencies.Length / recent.Length) * 1000;
    }
    public ServerProfile Choose(IReadOnlyList<ServerMeasurement> rows, string? currentId = null, DateTimeOffset? connectedAt = null, DateTimeOffset? now = null)
    {
        Record(rows);
        // Record runs first so each row's own check is part of the history that Score reads; equal
        // scores go to the ordinally smallest id.
        var best = rows.Where(r => r.Success).OrderBy(Score).ThenBy(r => r.Profile.Id, StringComparer.Ordinal).FirstOrDefault() ?? throw new ProfileException(L10n.Text("Серверы не ответили. Выберите другой маршрут или повторите позже."));
        var current = rows.FirstOrDefault(r => r.Profile.Id == currentId);
        // Keep the current server, while its latest check succeeded, for the first two minutes
        // after connecting, or when the best one scores less than max(50, 20% of current) lower;
        // at current 400 the margin is 80.
        if (current is { Success: true } && best.Profile.Id != current.Profile.Id && ((now ?? DateTimeOffset.UtcNow) - (connectedAt ?? DateTimeOffset.MinValue) < TimeSpan.FromMinutes(2) || Score(current) - Score(best) < Math.Max(50, Score(current) * .2))) return current.Profile;
        return best.Profile;
    }
}
