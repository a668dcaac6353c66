/*
 * Decides when a subscription should refresh and records failures with growing retry delays. It
 * also applies a downloaded server list, carrying over the selection and favorites, keeps one
 * earlier generation for restore, and formats remaining traffic and time. Every function works on
 * SavedState and returns a new copy made with `with`. Apply snapshots the old state into
 * PreviousSubscription when membership or provider details change. Restore swaps that snapshot
 * back and snapshots the current state in its place, so repeated restores toggle between two
 * generations. Failed and Apply set the retry counter and time that Next and IsDue read.
 */
using Dalneto.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalneto.Desktop.Services;

/// <summary>State captured before atomically replacing the subscription.</summary>
public sealed record SubscriptionSnapshot
{
    /// <summary>
    /// Snapshot fills these from SavedState and Restore writes them back; Servers and FavoriteIds
    /// get new lists in Snapshot, so later list edits on the state leave the snapshot alone.
    /// </summary>
    public string? SubscriptionUrl { get; init; }
    public string? ProviderName { get; init; }
    public string? ProviderSupportUrl { get; init; }
    public string? ProviderChannelUrl { get; init; }
    public string? ProviderWebsiteUrl { get; init; }
    public string? ProviderMessage { get; init; }
    public string? ProviderLogoPng { get; init; }
    /// <summary>List snapshot.</summary>
    public List<ServerProfile> Servers { get; init; } = [];
    public string? SelectedId { get; init; }
    /// <summary>List snapshot.</summary>
    public List<string> FavoriteIds { get; init; } = [];
    public DateTimeOffset? UpdatedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public long? UsedBytes { get; init; }
    public long? TotalBytes { get; init; }
}

/// <summary>Persistence-independent scheduler and recovery rules.</summary>
public static class SubscriptionUpdates
{
    /// <summary>Supported intervals, first is off.</summary>
    public static readonly int[] Intervals = [0, 24, 12, 6, 3, 1];

    /// <summary>Next eligible automatic attempt.</summary>
    public static DateTimeOffset? Next(SavedState state, DateTimeOffset now)
    {
        // An interval of 0 is the "off" entry of Intervals.
        if (state.SubscriptionUrl is null || state.SubscriptionUpdateHours == 0) return null;
        // An UpdatedAt in the future is clamped to now: with UpdatedAt 10:00, now 09:00 and 6
        // hours, the refresh is due at 15:00, not 16:00.
        var refreshed = state.UpdatedAt is { } previous && previous <= now ? previous : now;
        var baseDue = state.UpdatedAt is null ? now : refreshed.AddHours(state.SubscriptionUpdateHours);
        // While failures are counted, the retry time replaces the interval schedule, even when it
        // is earlier.
        if (state.SubscriptionRetryAt is { } retry && state.SubscriptionRefreshFailures > 0) baseDue = retry;
        // Keeps the result at least a minute past the last attempt: due 12:00 with last attempt
        // 11:59:30 gives 12:00:30.
        if (state.SubscriptionLastAttemptAt is { } last && last.AddMinutes(1) > baseDue) baseDue = last.AddMinutes(1);
        return baseDue;
    }

    /// <summary>Whether a reason-specific refresh can proceed.</summary>
    public static bool IsDue(SavedState state, SubscriptionRefreshReason reason, DateTimeOffset now)
    {
        if (state.SubscriptionUrl is null) return false;
        // A pending retry and the 10-second gap below hold back every reason, Manual included.
        if (state.SubscriptionRetryAt is { } retry && retry > now) return false;
        if (state.SubscriptionLastAttemptAt is { } recent && recent > now.AddSeconds(-10)) return false;
        if (reason == SubscriptionRefreshReason.Manual) return true;
        if (state.SubscriptionUpdateHours == 0) return false;
        // Automatic reasons also need a full minute since the last attempt.
        if (state.SubscriptionLastAttemptAt is { } last && last > now.AddMinutes(-1)) return false;
        if (reason == SubscriptionRefreshReason.Connected)
            return state.UpdateSubscriptionOnConnect && (state.UpdatedAt is null || state.UpdatedAt <= now.AddHours(-1));
        return Next(state, now) is { } due && due <= now;
    }

    /// <summary>Schedules the next bounded background retry.</summary>
    public static SavedState Failed(SavedState state, DateTimeOffset now, DateTimeOffset? retryAt = null)
    {
        // The count stops at 6; delays are 5, then 15, then 60 minutes for every later failure.
        var failures = Math.Min(state.SubscriptionRefreshFailures + 1, 6);
        var delay = failures switch { 1 => 5, 2 => 15, _ => 60 };
        var next = now.AddMinutes(delay);
        // A hinted time only counts when later than the computed one: a second failure at 10:00
        // with hint 11:00 retries at 11:00.
        if (retryAt is { } hinted && hinted > next) next = hinted;
        return state with { SubscriptionRefreshFailures = failures, SubscriptionRetryAt = next };
    }

    /// <summary>Captures the current generational subscription fields.</summary>
    public static SubscriptionSnapshot Snapshot(SavedState state) => new()
    {
        SubscriptionUrl = state.SubscriptionUrl, Servers = [.. state.Servers], SelectedId = state.SelectedId,
        FavoriteIds = [.. state.FavoriteIds], UpdatedAt = state.UpdatedAt, ExpiresAt = state.ExpiresAt,
        UsedBytes = state.UsedBytes, TotalBytes = state.TotalBytes, ProviderName = state.ProviderName,
        ProviderSupportUrl = state.ProviderSupportUrl, ProviderChannelUrl = state.ProviderChannelUrl,
        ProviderWebsiteUrl = state.ProviderWebsiteUrl, ProviderMessage = state.ProviderMessage,
        ProviderLogoPng = state.ProviderLogoPng
    };

    static ServerProfile? Match(ServerProfile? previous, IReadOnlyList<ServerProfile> next)
    {
        if (previous is null) return null;
        // Falls back to name plus protocol only when exactly one server matches; Take(2) is enough
        // to tell one match from several, and several give null.
        return next.FirstOrDefault(p => p.Id == previous.Id) ?? (next.Where(p => p.Name == previous.Name && p.Protocol == previous.Protocol).Take(2).ToArray() is [var single] ? single : null);
    }

    /// <summary>Replaces one complete generation without copying server identities.</summary>
    public static SavedState Apply(SavedState state, SubscriptionDownload download)
    {
        // Throwing leaves the caller's state as it was.
        if (download.Import.Servers.Count == 0 || download.Import.Warnings.Count > 0)
            throw new ProfileException(L10n.Text("Новая подписка содержит ошибки. Прежний список сохранён."));
        var next = download.Import.Servers;
        // When the old selection has no match, the first new server is chosen; next[0] exists
        // because of the count check.
        var selected = Match(state.Servers.FirstOrDefault(p => p.Id == state.SelectedId), next) ?? next[0];
        // Favorites without a match are dropped, and Distinct merges old servers that matched the
        // same new one.
        var favorites = state.Servers.Where(p => state.FavoriteIds.Contains(p.Id)).Select(p => Match(p, next)?.Id).OfType<string>().Distinct().ToList();
        // The comparison is order-sensitive, so reordering alone counts as a change.
        var membershipChanged = !state.Servers.Select(p => p.Id).SequenceEqual(next.Select(p => p.Id));
        var providerChanged = state.ProviderName != download.ProviderName || state.ProviderSupportUrl != download.SupportUrl ||
            state.ProviderChannelUrl != download.ChannelUrl || state.ProviderWebsiteUrl != download.WebsiteUrl ||
            state.ProviderMessage != download.ProviderMessage || state.ProviderLogoPng != download.LogoPng;
        var changed = membershipChanged || providerChanged;
        // The snapshot is only replaced when something changed and the old list was not empty, so
        // an identical refresh keeps the restorable generation. A suggested URL equal to the
        // current one clears the pending migration. Success resets the failure count and retry
        // time.
        var updated = state with {
            Servers = [.. next], SelectedId = selected.Id, FavoriteIds = favorites, UpdatedAt = download.FetchedAt,
            ExpiresAt = download.ExpiresAt, UsedBytes = download.UsedBytes, TotalBytes = download.TotalBytes,
            ProviderName = download.ProviderName, ProviderSupportUrl = download.SupportUrl,
            ProviderChannelUrl = download.ChannelUrl, ProviderWebsiteUrl = download.WebsiteUrl,
            ProviderMessage = download.ProviderMessage, ProviderLogoPng = download.LogoPng,
            PendingMigrationUrl = download.SuggestedUrl == state.SubscriptionUrl ? null : download.SuggestedUrl ?? state.PendingMigrationUrl,
            PreviousSubscription = changed && state.Servers.Count > 0 ? Snapshot(state) : state.PreviousSubscription,
            SubscriptionRetryAt = null, SubscriptionRefreshFailures = 0
        };
        // PushHistory gets the state from before the update.
        updated = updated with { SubscriptionHistory = changed ? SubscriptionLibrary.PushHistory(state) : state.SubscriptionHistory };
        return updated;
    }

    /// <summary>Restores only the one retained prior subscription generation.</summary>
    public static SavedState Restore(SavedState state)
    {
        // Only one earlier generation is kept, so without it there is nothing to restore.
        var snapshot = state.PreviousSubscription ?? throw new ProfileException(L10n.Text("Нет предыдущей версии подписки."));
        // Setting the interval to 0 makes Next return null, so no automatic refresh runs after a
        // restore until an interval is set again.
        return state with {
            SubscriptionUrl = snapshot.SubscriptionUrl, Servers = [.. snapshot.Servers], SelectedId = snapshot.SelectedId,
            FavoriteIds = [.. snapshot.FavoriteIds], UpdatedAt = snapshot.UpdatedAt, ExpiresAt = snapshot.ExpiresAt,
            UsedBytes = snapshot.UsedBytes, TotalBytes = snapshot.TotalBytes, ProviderName = snapshot.ProviderName,
            ProviderSupportUrl = snapshot.ProviderSupportUrl, ProviderChannelUrl = snapshot.ProviderChannelUrl,
            ProviderWebsiteUrl = snapshot.ProviderWebsiteUrl, ProviderMessage = snapshot.ProviderMessage, ProviderLogoPng = snapshot.ProviderLogoPng,
            PreviousSubscription = Snapshot(state), SubscriptionUpdateHours = 0, SubscriptionRefreshFailures = 0, SubscriptionRetryAt = null
        };
    }

    /// <summary>Remaining traffic formatted without stale fallback.</summary>
    public static string RemainingTraffic(long? used, long? total)
    {
        // Missing or non-positive totals and missing or negative usage show no data rather than a
        // guess.
        if (total is null or <= 0 || used is null or < 0) return L10n.Text("Нет данных");
        // Divides by 2^30 and clamps overuse to zero: a total of 10 GiB with 2.5 GiB used shows
        // 7.5.
        return L10n.Format("{0:F1} ГБ", Math.Max(0, total.Value - used.Value) / 1_073_741_824.0);
    }

    /// <summary>Remaining time formatted without stale fallback.</summary>
    public static string RemainingTime(DateTimeOffset? expiry, DateTimeOffset now) => expiry is { } time
        ? (time <= now ? L10n.Text("Истекла") : L10n.Format("{0:0} дн.", Math.Ceiling((time - now).TotalDays)))
        : L10n.Text("Нет данных");
}
