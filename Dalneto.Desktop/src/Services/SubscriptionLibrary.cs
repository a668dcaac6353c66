/*
 * Keeps a library of imported subscriptions inside SavedState. The active subscription lives in
 * the state's own fields, and the others are archived as LibrarySubscription records in
 * OtherSubscriptions. Capture copies the active fields into a record. BeginImport and Select
 * archive that record, but only when the active subscription has servers, before they clear or
 * overwrite the active fields. Remove reuses Select to promote a replacement. History snapshots
 * are kept newest first and capped at MaxHistory, and Diff counts server changes between two
 * snapshots.
 */
namespace Dalneto.Desktop.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using Dalneto.Core;

/// <summary>One imported subscription preserved by the local application. The URL may contain credentials; callers must
/// never return this type across IPC or include it in diagnostics.</summary>
public sealed record LibrarySubscription(string Id, string Name, SubscriptionSnapshot Snapshot,
    IReadOnlyList<SubscriptionSnapshot> History, IReadOnlyList<string> FallbackUrls, int UpdateHours,
    bool UpdateOnConnect);

/// <summary>Outcome of comparing two polls of the same subscription. Matching uses the server id first;
/// then a removed server with exactly one added server of the same name/protocol is reported as changed.</summary>
public sealed record SubscriptionDiff(int Added, int Removed, int Changed);

public static class SubscriptionLibrary {
    /// <summary>
    /// MaxSubscriptions includes the active subscription, so the archive can hold at most nine
    /// entries when an import begins.
    /// </summary>
    public const int MaxSubscriptions = 10, MaxHistory = 5;

    /// <summary>
    /// The name falls back from the label to the provider name, then to a localized default.
    /// </summary>
    public static LibrarySubscription Capture(SavedState state) => new(
        state.ActiveSubscriptionId, state.SubscriptionLabel ?? state.ProviderName ?? L10n.Text("Подписка"),
        SubscriptionUpdates.Snapshot(state), [.. state.SubscriptionHistory], [.. state.FallbackUrls],
        state.SubscriptionUpdateHours, state.UpdateSubscriptionOnConnect);

    public static SavedState BeginImport(SavedState state) {
        // Drops any archived entry that carries the active id, so re-capturing the active
        // subscription cannot duplicate it.
        var archived = state.OtherSubscriptions.Where(s => s.Id != state.ActiveSubscriptionId).ToList();
        if (state.Servers.Count > 0) {
            // With nine archived entries this throws. With eight, the archive grows to nine and
            // the new import makes ten.
            if (archived.Count >= MaxSubscriptions - 1) throw new ProfileException(L10n.Text("Можно сохранить до 10 подписок. Удалите неиспользуемую."));
            archived.Add(Capture(state));
        }
        // Gives the import a fresh 32-hex-digit id and resets the label, history and fallback
        // URLs. Servers and provider fields are left unchanged here.
        return state with { ActiveSubscriptionId = Guid.NewGuid().ToString("N"), SubscriptionLabel = null,
            OtherSubscriptions = archived, SubscriptionHistory = [], PreviousSubscription = null, FallbackUrls = [],
            PendingMigrationUrl = null };
    }

    public static SavedState Select(SavedState state, string id) {
        // Selecting the active id returns the state unchanged.
        if (id == state.ActiveSubscriptionId) return state;
        var target = state.OtherSubscriptions.FirstOrDefault(s => s.Id == id) ?? throw new ProfileException(L10n.Text("Подписка не найдена."));
        var archived = state.OtherSubscriptions.Where(s => s.Id != id).ToList();
        // Archives the outgoing subscription before its fields are overwritten. An outgoing
        // subscription with no servers is discarded.
        if (state.Servers.Count > 0) archived.Add(Capture(state));
        var s = target.Snapshot;
        // Sets PreviousSubscription to the newest history entry. Retry, failure and last-attempt
        // values are reset so the selected subscription does not inherit the outgoing one's
        // refresh state.
        return state with { ActiveSubscriptionId = target.Id, SubscriptionLabel = target.Name, OtherSubscriptions = archived,
            SubscriptionUrl = s.SubscriptionUrl, ProviderName = s.ProviderName, ProviderSupportUrl = s.ProviderSupportUrl,
            ProviderChannelUrl = s.ProviderChannelUrl, ProviderWebsiteUrl = s.ProviderWebsiteUrl, ProviderMessage = s.ProviderMessage,
            ProviderLogoPng = s.ProviderLogoPng, Servers = [.. s.Servers], SelectedId = s.SelectedId,
            FavoriteIds = [.. s.FavoriteIds], UpdatedAt = s.UpdatedAt, ExpiresAt = s.ExpiresAt, UsedBytes = s.UsedBytes,
            TotalBytes = s.TotalBytes, SubscriptionHistory = [.. target.History], PreviousSubscription = target.History.FirstOrDefault(),
            FallbackUrls = [.. target.FallbackUrls], SubscriptionUpdateHours = target.UpdateHours,
            UpdateSubscriptionOnConnect = target.UpdateOnConnect, SubscriptionRetryAt = null, SubscriptionRefreshFailures = 0,
            SubscriptionLastAttemptAt = null, PendingMigrationUrl = null };
    }

    /// <summary>Complete collection, including the active snapshot.
    /// Subscriptions of the preferred provider host sort first (any scheme/path), then all are ordered by id.</summary>
    public static IReadOnlyList<LibrarySubscription> Entries(SavedState state) => (state.Servers.Count > 0 ? new[] { Capture(state) } : Array.Empty<LibrarySubscription>())
        .Concat(state.OtherSubscriptions).OrderByDescending(s => Preferred(s.Snapshot.SubscriptionUrl)).ThenBy(s => s.Id, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Matches the host itself or any subdomain, comparing IdnHost case-insensitively. A null or
    /// non-absolute URL is not preferred. OrderByDescending on this bool puts preferred entries
    /// first.
    /// </summary>
    private static bool Preferred(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.IdnHost.Equals("preferred-provider.example", StringComparison.OrdinalIgnoreCase)
        || u.IdnHost.EndsWith(".preferred-provider.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>Deleting the active subscription promotes another archived one; the final subscription leaves no inactive URL.</summary>
    public static SavedState Remove(SavedState state, string id) {
        // Returns the state unchanged for an unknown id.
        if (!Entries(state).Any(s => s.Id == id)) return state;
        if (id == state.ActiveSubscriptionId) {
            // Promotes the first other entry in Entries order, so a preferred-host subscription
            // wins, then the lowest id. Select archives the removed subscription, and the final
            // step strips it again.
            var next = Entries(state).FirstOrDefault(s => s.Id != id);
            if (next is not null) state = Select(state, next.Id);
            else state = state with { ActiveSubscriptionId = Guid.NewGuid().ToString("N"), SubscriptionLabel = null, SubscriptionUrl = null,
                ProviderName = null, ProviderSupportUrl = null, ProviderChannelUrl = null, ProviderWebsiteUrl = null, ProviderMessage = null,
                ProviderLogoPng = null, Servers = [], SelectedId = null, FavoriteIds = [], UpdatedAt = null, ExpiresAt = null, UsedBytes = null,
                TotalBytes = null, SubscriptionHistory = [], PreviousSubscription = null, FallbackUrls = [], PendingMigrationUrl = null,
                SubscriptionRetryAt = null, SubscriptionRefreshFailures = 0, SubscriptionLastAttemptAt = null, AutomaticSelection = false };
        }
        // Presets tied to the removed id are dropped and notification history is cleared, even
        // when only an archived entry is removed.
        return state with { OtherSubscriptions = state.OtherSubscriptions.Where(s => s.Id != id).ToList(),
            Presets = state.Presets.Where(p => p.SubscriptionId != id).ToList(), NotificationHistory = [] };
    }

    /// <summary>The new newest snapshot plus up to four older valid versions (five total after an active update).</summary>
    public static List<SubscriptionSnapshot> PushHistory(SavedState state) =>
        state.Servers.Count == 0 ? [.. state.SubscriptionHistory] : new List<SubscriptionSnapshot>([SubscriptionUpdates.Snapshot(state), .. state.SubscriptionHistory]).Take(MaxHistory).ToList();

    /// <summary>Restore a rollback point; the replaced current version becomes the newest history entry.</summary>
    public static SavedState Restore(SavedState state, int index) {
        // Index 0 is the newest history entry.
        if (index < 0 || index >= state.SubscriptionHistory.Count) throw new ProfileException(L10n.Text("Версия не найдена."));
        var target = state.SubscriptionHistory[index];
        // PushHistory reads the original state, so the current version goes in first and the
        // restored target stays in history. For example, history [A, B, C] with index 1 becomes
        // [current, A, B, C].
        return SubscriptionUpdates.Restore(state with { PreviousSubscription = target }) with {
            SubscriptionHistory = PushHistory(state), PendingMigrationUrl = null };
    }

    public static SubscriptionDiff Diff(SubscriptionSnapshot old, SubscriptionSnapshot current) {
        // ToDictionary throws if one snapshot contains duplicate server ids.
        var oldById = old.Servers.ToDictionary(s => s.Id);
        var newById = current.Servers.ToDictionary(s => s.Id);
        var added = newById.Values.Where(s => !oldById.ContainsKey(s.Id)).ToList();
        var removed = oldById.Values.Where(s => !newById.ContainsKey(s.Id)).ToList();
        int changed = 0;
        // Loops over a copy because removed is modified inside the loop.
        foreach (var row in removed.ToArray()) {
            var peers = added.Where(p => p.Name == row.Name && p.Protocol == row.Protocol).ToArray();
            // A match is counted as changed only when exactly one added server has the same name
            // and protocol. Old {1: A/vless} and new {2: A/vless} give (0, 0, 1). The matched peer
            // is removed from added so it cannot pair with another row.
            if (peers.Length == 1) { removed.Remove(row); added.Remove(peers[0]); changed++; }
        }
        return new(added.Count, removed.Count, changed);
    }
}
