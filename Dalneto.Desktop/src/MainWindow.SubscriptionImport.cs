/*
 * Imports a subscription into the window's saved state and refreshes the saved one in place.
 * ImportAsync normalizes pasted input and then either downloads it over HTTPS or parses it as
 * inline content. It builds a new snapshot from SubscriptionLibrary.BeginImport, persists it with
 * store.Save, and only then replaces saved and resets the UI. RefreshSavedSubscriptionAsync
 * re-downloads the saved URL with fallbacks under a timeout and applies the result only if the
 * window still wants it. Both methods share saved, measurements, refreshMessage and the busy
 * flags, and a running refresh makes ImportAsync return immediately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    private async Task ImportAsync(string input)
    {
        // Reset first so that every early return leaves it false; only the success path sets it to
        // true.
        lastImportSucceeded = false;
        // Refuses to start while another action, a refresh, or a connect or disconnect transition
        // is underway.
        if (busy || refreshingSubscription || engine.State is ConnectionState.Connecting or ConnectionState.Disconnecting) return;
        input = SubscriptionInputNormalizer.Normalize(input);
        if (input.StartsWith("happ://add/", StringComparison.OrdinalIgnoreCase))
            input = Uri.UnescapeDataString(input.Substring("happ://add/".Length));
        if (input.Length == 0)
        {
            Notice.Text = L10n.Text("Сначала вставьте ссылку подписки.");
            return;
        }
        // ValidateUrl canonicalizes the link to AbsoluteUri before the duplicate check, because
        // that check uses exact string equality against stored SubscriptionUrl values.
        if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            try { input = SubscriptionClient.ValidateUrl(input).AbsoluteUri; }
            catch (ProfileException ex)
            {
                Notice.Text = ex.Message;
                return;
            }
            if (SubscriptionLibrary.Entries(saved).Any(s => s.Snapshot.SubscriptionUrl == input))
            {
                Notice.Text = L10n.Text("Эта подписка уже добавлена. Обновите её рядом с названием.");
                return;
            }
        }
        SetBusy(true);
        CancelImportButton.IsVisible = true;
        // Stored in a field and disposed and cleared in finally; the same token is passed to the
        // download and checked again after it.
        actionCancellation = new CancellationTokenSource();
        Notice.Text = L10n.Text("Загружаем подписку…");
        try
        {
            // Only the provider metadata copied into this snapshot survives; the base snapshot is
            // rebuilt from saved after the awaits.
            var next = SubscriptionLibrary.BeginImport(saved);
            var activeId = saved.ActiveSubscriptionId;
            // Captured before the download so the connection handling below reflects the state at
            // the start of the import.
            var connected = engine.State == ConnectionState.Connected;
            ImportResult result;
            if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                using (var downloader = CreateSubscriptionDownloader())
                {
                    // The download runs on the thread pool, and the token is passed both to the
                    // call and to Task.Run.
                    var download = await Task.Run(() => downloader.DownloadAsync(input, actionCancellation.Token), actionCancellation.Token);
                    result = download.Import;
                    next = next with
                    {
                        SubscriptionUrl = input,
                        UpdatedAt = download.FetchedAt,
                        ExpiresAt = download.ExpiresAt,
                        UsedBytes = download.UsedBytes,
                        TotalBytes = download.TotalBytes,
                        ProviderName = download.ProviderName,
                        ProviderSupportUrl = download.SupportUrl,
                        ProviderChannelUrl = download.ChannelUrl,
                        ProviderWebsiteUrl = download.WebsiteUrl,
                        ProviderMessage = download.ProviderMessage,
                        ProviderLogoPng = download.LogoPng,
                        PendingMigrationUrl = download.SuggestedUrl
                    };
                }
            }
            else
            {
                // Plain HTTP is rejected outright; any other non-HTTPS text is treated as inline
                // subscription content.
                if (input.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    throw new ProfileException(L10n.Text("Для подписки нужна защищённая HTTPS-ссылка."));
                var envelope = SubscriptionMetadata.Read(input, null);
                result = SubscriptionParser.Parse(envelope.Content);
                // Inline imports store a null SubscriptionUrl, so RefreshSavedSubscriptionAsync
                // returns at once for them.
                next = next with
                {
                    SubscriptionUrl = null,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    ExpiresAt = envelope.ExpiresAt,
                    UsedBytes = envelope.UsedBytes,
                    TotalBytes = envelope.TotalBytes,
                    ProviderName = envelope.ProviderName,
                    ProviderSupportUrl = envelope.SupportUrl,
                    ProviderChannelUrl = envelope.ChannelUrl,
                    ProviderWebsiteUrl = envelope.WebsiteUrl,
                    ProviderMessage = envelope.ProviderMessage,
                    ProviderLogoPng = await ProviderLogo.DownloadAsync(envelope.LogoUrl, actionCancellation.Token, null)
                };
            }
            // Cancellation is checked after every await and before any state changes, so a late
            // cancel still keeps the current subscription.
            actionCancellation.Token.ThrowIfCancellationRequested();
            var imported = next;
            // Built again from the current saved, carrying over only the fields gathered above.
            next = SubscriptionLibrary.BeginImport(saved) with
            {
                SubscriptionUrl = imported.SubscriptionUrl,
                UpdatedAt = imported.UpdatedAt,
                ExpiresAt = imported.ExpiresAt,
                UsedBytes = imported.UsedBytes,
                TotalBytes = imported.TotalBytes,
                ProviderName = imported.ProviderName,
                ProviderSupportUrl = imported.ProviderSupportUrl,
                ProviderChannelUrl = imported.ProviderChannelUrl,
                ProviderWebsiteUrl = imported.ProviderWebsiteUrl,
                ProviderMessage = imported.ProviderMessage,
                ProviderLogoPng = imported.ProviderLogoPng,
                PendingMigrationUrl = imported.PendingMigrationUrl
            };
            // A fresh import starts with no previous subscription and no retry or failure
            // bookkeeping.
            next = next with
            {
                PreviousSubscription = null,
                SubscriptionRetryAt = null,
                SubscriptionRefreshFailures = 0,
                SubscriptionLastAttemptAt = null
            };
            // Selects the first parsed server and clears favorites.
            next = next with
            {
                Servers = result.Servers.ToList(),
                SelectedId = result.Servers[0].Id,
                FavoriteIds = new List<string>()
            };
            // While connected, the previously active subscription is reselected, so the new one is
            // only added to the library.
            if (connected) next = SubscriptionLibrary.Select(next, activeId);
            // Saving happens before saved is assigned, so if Save throws, saved keeps its old
            // value and the generic catch reports the failure.
            store.Save(next);
            saved = next;
            refreshMessage = null;
            lastImportSucceeded = true;
            measurements.Clear();
            SubscriptionInput.Text = "";
            RevealLink.IsChecked = false;
            ServerSearch.Text = "";
            LatencyText.Text = L10n.Text("— мс");
            // Only the first 8 warnings are listed, while the notice reports the full count.
            ImportWarnings.Text = string.Join("\n", result.Warnings.Take(8));
            Notice.Text = L10n.Format("Добавлено серверов: {0}. Замечаний: {1}.", result.Servers.Count, result.Warnings.Count);
            RefreshUi();
            // The page moves to connection only when no warnings need reading.
            if (connected)
            {
                SetPage("subscription");
                Notice.Text = L10n.Text("Новая подписка добавлена в библиотеку. Текущее VPN-соединение сохранено.");
            }
            else if (result.Warnings.Count == 0)
            {
                SetPage("connection");
            }
        }
        catch (ProfileException ex)
        {
            Notice.Text = ex.Message;
        }
        catch (OperationCanceledException)
        {
            Notice.Text = L10n.Text("Загрузка отменена или истёк срок ожидания. Текущая подписка сохранена.");
        }
        catch (Exception ex)
        {
            // Unexpected errors are journaled; expected ProfileException and cancellation are only
            // shown to the user.
            DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionFailed, ex, null, DiagnosticComponent.General, null);
            Notice.Text = L10n.Text("Загрузка не удалась. Текущая подписка сохранена.");
        }
        finally
        {
            // actionCancellation is nulled after disposal.
            actionCancellation?.Dispose();
            actionCancellation = null;
            CancelImportButton.IsVisible = false;
            SetBusy(false);
        }
    }

    private async Task RefreshSavedSubscriptionAsync()
    {
        // Captured once, so later checks can tell whether another import replaced the subscription
        // during the download.
        var url = saved.SubscriptionUrl;
        if (url == null) return;
        DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionRefreshStarted, null, null, DiagnosticComponent.General, null);
        // The 40-second limit covers both the download and the wait loop below.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        subscriptionCancellation = cancellation;
        refreshingSubscription = true;
        subscriptionCancellationRequested = false;
        refreshMessage = null;
        // The attempt time is persisted before downloading, so it is kept even if the download
        // fails.
        saved = saved with { SubscriptionLastAttemptAt = SubscriptionClock() };
        TrySave();
        // Re-applies the current busy value so the UI is recomputed with refreshingSubscription
        // now set.
        SetBusy(busy);
        UpdateSubscriptionStatus();
        try
        {
            try
            {
                using var downloader = CreateSubscriptionDownloader();
                var download = await Task.Run(() => downloader.DownloadWithFallbackAsync(url, saved.FallbackUrls, cancellation.Token), cancellation.Token);
                while (busy || resuming) await Task.Delay(50, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // Drops the result without saving if the window is closing or suspended, or if the
                // saved URL has changed.
                if (closing || suspended || saved.SubscriptionUrl != url) return;
                var next = SubscriptionUpdates.Apply(saved, download);
                store.Save(next);
                saved = next;
                measurements.Clear();
                DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionRefreshed, null, null, DiagnosticComponent.General, null);
                refreshMessage = engine.State == ConnectionState.Connected
                    ? L10n.Text("Список обновлён. Новые параметры применятся при следующем подключении.")
                    : L10n.Text("Подписка обновлена.");
                ImportWarnings.Text = "";
                RefreshUi();
            }
            catch (OperationCanceledException) when (subscriptionCancellationRequested || closing || suspended)
            {
                if (!closing) refreshMessage = L10n.Text("Обновление остановлено. Прежний список сохранён.");
            }
            catch (Exception ex)
            {
                DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionFailed, ex, null, DiagnosticComponent.General, null);
                // The failure is recorded only if the URL is still the saved one, with the retry
                // time taken from a SubscriptionRequestException when present.
                if (!closing && saved.SubscriptionUrl == url)
                {
                    saved = SubscriptionUpdates.Failed(saved, SubscriptionClock(), (ex as SubscriptionRequestException)?.RetryAt);
                    TrySave();
                    refreshMessage = ex is ProfileException ? ex.Message : L10n.Text("Не удалось обновить подписку. Прежний список сохранён.");
                }
            }
        }
        finally
        {
            // The field is cleared only if it still holds this refresh's source, since the using
            // disposes it on exit.
            if (subscriptionCancellation == cancellation) subscriptionCancellation = null;
            refreshingSubscription = false;
            if (!closing)
            {
                SetBusy(busy);
                UpdateSubscriptionStatus();
            }
        }
    }
}
