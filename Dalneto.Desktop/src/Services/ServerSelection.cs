/*
 * Picks the fastest server by probing profiles in parallel with throwaway engines from the
 * factory. MeasureAsync probes up to four at once under an overall time budget and returns results
 * sorted fastest first. ChooseAsync takes the first one that answered.
 */
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed class ServerSelection(Func<IVpnEngine> factory)
{
    public async Task<IReadOnlyList<ServerMeasurement>> MeasureAsync(IEnumerable<ServerProfile> profiles,
        CancellationToken ct, Action<int, int>? progress = null)
    {
        // Automatic profiles are expanded to their members, duplicates by Id are dropped, and at
        // most 1000 are probed.
        var list = profiles.SelectMany(p => p.IsAutomatic ? p.Members : [p]).DistinctBy(p => p.Id).Take(1000).ToArray();
        var results = new System.Collections.Concurrent.ConcurrentBag<ServerMeasurement>();
        var completed = 0;
        var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
        // Roughly 9 s per wave of four plus 3 s, kept within 12 to 120 s: 10 profiles give 3 waves
        // and 30 s; 1 profile gives 12 s.
        budget.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(Math.Ceiling(list.Length / 4d) * 9d + 3d, 12, 120)));
        try
        {
        await Parallel.ForEachAsync(list, new ParallelOptions
        {
            MaxDegreeOfParallelism = 4,
            CancellationToken = budget.Token
        }, async (p, token) =>
        {
            int? latency = null;
            await using var probe = factory();
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each probe gets 8 s, inside the overall budget.
                deadline.CancelAfter(TimeSpan.FromSeconds(8));
                await probe.ConnectAsync(p, false, false, deadline.Token, false);
                latency = probe.LatencyMs;
            }
            catch (Exception ex) when (ex is ProfileException or OperationCanceledException or HttpRequestException) { }
            // A failed or timed-out probe is still recorded, with null latency.
            results.Add(new ServerMeasurement(p, latency, DateTimeOffset.UtcNow));
            progress?.Invoke(Interlocked.Increment(ref completed), list.Length);
        });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        // An expired budget yields the results so far; only the caller's cancellation throws.
        ct.ThrowIfCancellationRequested();
        // Unanswered probes sort last; ties fall back to ordinal Id order.
        return results.OrderBy(r => r.Milliseconds ?? int.MaxValue).ThenBy(r => r.Profile.Id, StringComparer.Ordinal).ToArray();
        }
        finally { budget.Dispose(); }
    }

    public async Task<ServerProfile> ChooseAsync(IEnumerable<ServerProfile> profiles, CancellationToken ct,
        Action<int, int>? progress = null)
    {
        var best = (await MeasureAsync(profiles, ct, progress))
            .FirstOrDefault(r => r.Milliseconds is not null)?.Profile;
        // Reached when no probe answered or the list was empty.
        return best ?? throw new ProfileException(L10n.Text("Серверы не ответили на проверку. Выберите сервер вручную или повторите позже."));
    }
}
