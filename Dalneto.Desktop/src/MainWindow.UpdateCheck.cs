/*
 * Handles the subscription refresh and restore controls, the provider contact links, the live
 * traffic readout and the application update check for the main window. Most methods read the
 * shared `saved` profile record to build their texts, and the subscription restore replaces that
 * record only after the store has accepted it. Traffic ticks turn two snapshots from the same
 * session into rates for the chart. An update check fetches and verifies a signed release
 * manifest, compares versions and the rollout cohort, then leaves an offer in
 * `pendingUpdateOffer`. `TryPresentUpdateOffer` shows that offer later, and
 * `DownloadOfferedUpdate` either installs a workspace already prepared for the same version or
 * prepares a new one. `updateCancellation` acts as the in-flight marker that keeps update checks
 * from overlapping.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    // Once this process has started VPN mode, every subscription request must use its loopback proxy.
    // A direct fallback would expose the real IP during exactly the history/countries/remaining refresh.
    private SubscriptionClient CreateSubscriptionDownloader() =>
        engine is VpnEngine { State: ConnectionState.Connected, HttpProxyPort: { } proxy } && activeMode == ConnectionMode.Proxy
            ? new SubscriptionClient(new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = DecompressionMethods.All,
                UseProxy = true,
                Proxy = new WebProxy($"http://127.0.0.1:{proxy}")
            })
            : subscriptionFactory();

    /// <summary>
    /// The flag is set before the token is cancelled, so any code reacting to the cancellation
    /// already sees it as requested. The flag is still set when no refresh token exists.
    /// </summary>
    private void CancelSubscriptionUpdate()
    {
        subscriptionCancellationRequested = true;
        subscriptionCancellation?.Cancel();
    }

    private async void RefreshCurrentSubscription(object? sender, RoutedEventArgs e)
    {
        // The same button starts and cancels a refresh. A click during a refresh cancels it
        // instead of starting a second one.
        if (refreshingSubscription) { CancelSubscriptionUpdate(); return; }
        await StartSubscriptionRefresh(SubscriptionRefreshReason.Manual);
    }

    private void RestorePreviousSubscription(object? sender, RoutedEventArgs e)
    {
        // Restoring is refused while another operation runs, while the window closes, or when
        // there is nothing to restore.
        if (busy || refreshingSubscription || closing || saved.PreviousSubscription is null) return;
        try
        {
            // Keep the subscription being replaced in the history, but do not immediately bounce back.
            var value = SubscriptionUpdates.Restore(saved) with
            {
                SubscriptionHistory = SubscriptionLibrary.PushHistory(saved),
                PendingMigrationUrl = null
            };
            // The record is saved before `saved` is replaced. If `Save` throws, the in-memory
            // profile stays as it was, which matches the catch message that the current list is
            // kept.
            store.Save(value);
            saved = value;
            measurements.Clear();
            DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionUpdateSkipped);
            SyncSubscriptionControls();
            DiagnosticJournal.Current.Record(DiagnosticCode.SubscriptionOldProfileRestored);
            // The note that the connection keeps working is added only while the engine reports
            // Connected.
            refreshMessage = L10n.Text("Предыдущая подписка восстановлена. Автообновление выключено.") +
                (engine.State == ConnectionState.Connected
                    ? L10n.Text(" Текущее соединение продолжает работать.")
                    : "");
            RefreshUi();
            UpdateSubscriptionStatus();
        }
        catch
        {
            refreshMessage = L10n.Text("Не удалось восстановить подписку. Текущий список сохранён.");
            UpdateSubscriptionStatus();
        }
    }

    private void UpdateSubscriptionStatus()
    {
        // The method does nothing while the `SubscriptionInterval` control is null.
        if (SubscriptionInterval is null) return;
        UpdateProviderUi();
        UpdateLibraryUi();
        CheckSubscriptionNotifications();
        ImportWarnings.IsVisible = !string.IsNullOrEmpty(ImportWarnings.Text);
        var now = SubscriptionClock();
        SubscriptionOnConnect.IsEnabled = saved.SubscriptionUpdateHours != 0;
        SubscriptionRefreshNow.IsEnabled = !busy && !closing && saved.SubscriptionUrl != null;
        SubscriptionRefreshNow.Content = refreshingSubscription ? L10n.Text("Отменить обновление") : L10n.Text("Обновить сейчас");
        RestoreSubscriptionButton.IsEnabled = !busy && !refreshingSubscription && saved.PreviousSubscription != null;
        RestoreSubscriptionButton.IsVisible = saved.PreviousSubscription != null;
        SubscriptionLastUpdate.Text = saved.UpdatedAt is { } updated ? L10n.Format("Последнее обновление: {0:dd.MM.yyyy HH:mm}", updated.ToLocalTime()) : L10n.Text("Обновлений ещё не было");
        // A next time later than now is shown as the timer date. One that has already been reached
        // means the check is due and waits for network.
        var next = SubscriptionUpdates.Next(saved, now);
        SubscriptionNextUpdate.Text = saved.SubscriptionUrl == null
            ? L10n.Text("Для автоматического обновления нужна ссылка подписки.")
            : saved.SubscriptionUpdateHours == 0
                ? L10n.Text("Автообновление выключено.")
                : !(next <= now)
                    ? L10n.Format("По таймеру: {0:dd.MM.yyyy HH:mm}", next!.Value.ToLocalTime())
                    : L10n.Text("Следующая проверка — при доступной сети.");
        // The status text follows a priority: a running refresh first, then any explicit
        // `refreshMessage`, then the stored failure count, then the default text.
        SubscriptionUpdateStatus.Text = refreshingSubscription ? L10n.Text("Проверяем подписку в фоне…") :
            refreshMessage ?? (saved.SubscriptionRefreshFailures > 0
            ? L10n.Text("Последнее обновление не удалось. Сохранён прежний список.")
            : L10n.Text("Обновление сохраняет текущее VPN-соединение."));
        SubscriptionUpdateProgress.IsVisible = refreshingSubscription;
        // With ReducedMotion on, the progress bar stays visible but stops animating.
        SubscriptionUpdateProgress.IsIndeterminate = !saved.ReducedMotion;
        SubscriptionDaysLeft.Text = SubscriptionUpdates.RemainingTime(saved.ExpiresAt, now);
        SubscriptionTrafficLeft.Text = SubscriptionUpdates.RemainingTraffic(saved.UsedBytes, saved.TotalBytes);
        // The bar appears only with a positive total and a non-negative used value, so the
        // division below never divides by zero.
        TrafficUsage.IsVisible = saved.TotalBytes is > 0 && saved.UsedBytes is >= 0;
        // Example: 9 GB used of 10 GB gives 90. Usage above the total is clamped to 100.
        TrafficUsage.Value = TrafficUsage.IsVisible ? Math.Clamp(saved.UsedBytes!.Value / (double)saved.TotalBytes!.Value * 100, 0, 100) : 0;
        // An expiry at or before now counts as ended. One within the next three days counts as
        // soon.
        var warning = saved.ExpiresAt is { } expires && expires <= now ? L10n.Text("Срок подписки закончился.")
            : saved.ExpiresAt is { } soon && soon <= now.AddDays(3) ? L10n.Text("Подписка скоро закончится.") : "";
        // Exhausted traffic takes precedence, so the 90% warning is added only when traffic is not
        // yet used up.
        if (saved.TotalBytes is > 0 && saved.UsedBytes >= saved.TotalBytes)
            warning += L10n.Text(" Доступный трафик израсходован.");
        else if (TrafficUsage.IsVisible && TrafficUsage.Value >= 90)
            warning += L10n.Text(" Осталось меньше 10% трафика.");
        // Trim drops the leading space left when only a traffic warning is present.
        SubscriptionHealth.Text = warning.Trim();
        SubscriptionHealth.IsVisible = warning.Length > 0;
        SubscriptionHealthHint.Text = L10n.Text("По данным провайдера на момент последнего обновления");
    }

    // The application identity owns the technical support address; saved provider URLs cannot replace it.
    private static string? ApplicationSupportUrl => ProductIdentity.Current.SupportUrl;

    private void OpenApplicationSupport(object? sender, RoutedEventArgs e)
    {
        // Without an application support URL, the button opens diagnostics instead.
        if (ApplicationSupportUrl is null) { ShowDiagnostics(sender, e); return; }
        OpenSupport(ApplicationSupportUrl);
    }

    private void OpenProviderSupport(object? sender, RoutedEventArgs e)
    {
        if (saved.ProviderSupportUrl is { } url) OpenSupport(url);
    }

    private void OpenProviderChannel(object? sender, RoutedEventArgs e)
    {
        if (saved.ProviderChannelUrl is { } url) OpenSupport(url);
    }

    private void OpenProviderWebsite(object? sender, RoutedEventArgs e)
    {
        if (saved.ProviderWebsiteUrl is { } url) OpenSupport(url);
    }

    private static void SetProviderLink(Button button, string? address)
    {
        // A URL that normalizes to null hides and disables its button. The tooltip shows the
        // normalized form.
        var value = SubscriptionMetadata.NormalizeProviderUrl(address);
        button.IsVisible = button.IsEnabled = value is not null;
        ToolTip.SetTip(button, value);
    }

    private void OpenSupport(string address)
    {
        // The address is normalized again before opening. A rejected address does nothing, while a
        // failure in `Uri` or in opening the link shows a message.
        var value = SubscriptionMetadata.NormalizeProviderUrl(address);
        if (value is null) return;
        try { OpenSupportLink(new Uri(value)); }
        catch { ShowMessage(L10n.Text("Не удалось открыть ссылку"), L10n.Text("Браузер не открыл ссылку. Попробуйте ещё раз.")); }
    }

    private void UpdateProviderUi()
    {
        // Without a provider name, the subscription host is shown; Host keeps the Unicode form
        // of an internationalized domain.
        var name = saved.ProviderName ?? (saved.SubscriptionUrl is { } url ? new Uri(url).Host : null);
        ProviderNameLabel.Text = name ?? L10n.Text("Текущая подписка");
        ProviderConnectionName.Text = name;
        // The connection name is filled in but always kept hidden here.
        ProviderConnectionName.IsVisible = false;
        SetProviderLink(ProviderSupportButton, saved.ProviderSupportUrl);
        SetProviderLink(ProviderChannelButton, saved.ProviderChannelUrl);
        SetProviderLink(ProviderWebsiteButton, saved.ProviderWebsiteUrl);
        ProviderContacts.IsVisible = ProviderSupportButton.IsVisible || ProviderChannelButton.IsVisible || ProviderWebsiteButton.IsVisible;
        // The support address is shown only when its button is shown.
        ProviderSupportAddress.IsVisible = ProviderSupportButton.IsVisible;
        ProviderSupportAddress.Text = saved.ProviderSupportUrl ?? L10n.Text("Провайдер не указал контакт поддержки");
    }

    internal async Task ReadTrafficTick()
    {
        // `readingTraffic` keeps ticks from overlapping while a read is still awaiting.
        if (closing || readingTraffic) return;
        if (engine.State != ConnectionState.Connected)
        {
            // Clearing `lastTraffic` makes the reset happen once per disconnect rather than on
            // every tick.
            if (lastTraffic != null)
            {
                lastTraffic = null;
                TrafficChart.Reset();
                TrafficSpeed.Text = "—";
                TrafficTotals.Text = L10n.Text("Нет активного соединения");
            }
            return;
        }
        readingTraffic = true;
        try
        {
            var snapshot = await engine.ReadTrafficAsync(trafficCancellation.Token);
            // The window may have started closing during the await, so no UI is touched
            // afterwards.
            if (closing) return;
            if (snapshot == null) { TrafficSpeed.Text = L10n.Text("Данные временно недоступны"); return; }
            // The first snapshot, or one from a new session, only becomes the baseline. Rates need
            // two snapshots from the same session.
            if (lastTraffic == null || lastTraffic.Session != snapshot.Session)
            {
                TrafficChart.Reset();
                lastTraffic = snapshot;
                TrafficTotals.Text = L10n.Format("Получено {0} · отправлено {1}", FormatTraffic(snapshot.Downloaded), FormatTraffic(snapshot.Uploaded));
                return;
            }
            // Elapsed time is floored at 0.1 s to avoid dividing by zero. Example: upload going
            // from 1,048,576 to 3,145,728 bytes over 2 s gives 1,048,576 B/s. A counter that drops
            // yields 0, not a negative rate.
            var elapsed = Math.Max(0.1, (snapshot.At - lastTraffic.At).TotalSeconds);
            var up = Math.Max(0, snapshot.Uploaded - lastTraffic.Uploaded) / elapsed;
            var down = Math.Max(0, snapshot.Downloaded - lastTraffic.Downloaded) / elapsed;
            TrafficChart.Add(up, down);
            TrafficSpeed.Text = L10n.Format("↓ {0}/с     ↑ {1}/с", FormatTraffic(down), FormatTraffic(up));
            TrafficTotals.Text = L10n.Format("Получено {0} · отправлено {1}", FormatTraffic(snapshot.Downloaded), FormatTraffic(snapshot.Uploaded));
            lastTraffic = snapshot;
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other read failures leave the baseline in place, so the next successful tick
            // computes a rate across the gap.
            if (!closing) TrafficSpeed.Text = L10n.Text("Данные временно недоступны");
        }
        finally
        {
            readingTraffic = false;
        }
    }

    /// <summary>
    /// The units use 1024 steps. Example: 1536 bytes gives 1.5 КБ, and 1023 bytes stays in bytes
    /// with no decimals.
    /// </summary>
    internal static string FormatTraffic(double bytes)
    {
        if (bytes >= 1024 * 1024 * 1024) return L10n.Format("{0:F2} ГБ", bytes / (1024 * 1024 * 1024));
        if (bytes >= 1024 * 1024) return L10n.Format("{0:F1} МБ", bytes / (1024 * 1024));
        if (bytes >= 1024) return L10n.Format("{0:F1} КБ", bytes / 1024);
        return L10n.Format("{0:0} Б", bytes);
    }

    /// <summary>
    /// Holds the most recent check, prepare or install task so callers can await it.
    /// </summary>
    internal Task? ApplicationUpdateOperation { get; private set; }

    // Startup checks a release feed without forcing users to visit Settings, once the window has opened.
    private void InitializeApplicationUpdates()
    {
        Opened += (_, _) => BeginStartupUpdateCheck();
        // A prepared update is discarded on close unless it was handed off.
        Closed += (_, _) => { if (!updateHandedOff) DiscardPreparedUpdate(); };
    }

    // Remove only this never-staged workspace; cleanup failure must not unwind the process exit.
    private void DiscardPreparedUpdate()
    {
        // The field is cleared before discarding, so a failed discard never leaves a workspace
        // that could be reused.
        var prepared = preparedUpdate;
        preparedUpdate = null;
        if (prepared is null) return;
        try { UpdateStorage.Discard(prepared.Workspace); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (InvalidDataException) { }
        catch (ProfileException) { }
    }

    internal void BeginStartupUpdateCheck()
    {
        // The startup check runs at most once per window.
        if (startupUpdateChecked || closing) return;
        startupUpdateChecked = true;
        ApplicationUpdateOperation = CheckForApplicationUpdateAsync();
    }

    private async void CheckApplicationUpdate(object? sender, RoutedEventArgs e)
    {
        // A manual check skips the startup guard and also offers a version the user suppressed.
        ApplicationUpdateOperation = CheckForApplicationUpdateAsync(manual: true);
        await ApplicationUpdateOperation;
    }

    internal void CheckScheduledApplicationUpdate()
    {
        // Scheduled checks wait for the startup check and for the six-hour mark, and skip while
        // suspended, busy or while a check is in flight.
        if (!startupUpdateChecked || closing || suspended || busy || updateCancellation is not null ||
            UpdateClock() < nextUpdateCheck) return;
        ApplicationUpdateOperation = CheckForApplicationUpdateAsync();
    }

    internal async Task CheckForApplicationUpdateAsync(bool manual = false)
    {
        if (updateCancellation is not null || closing) return;
        // The next check time is moved forward first, so a missing feed or a failed check also
        // waits six hours before the scheduled retry.
        nextUpdateCheck = UpdateClock().AddHours(6);
        var address = UpdateFeedAddress();
        if (address == null)
        {
            AppUpdateStatus.Text = L10n.Text("Онлайн-обновления появятся после подключения сайта издателя. Можно открыть подписанный пакет вручную.");
            return;
        }
        // The 25-second token doubles as the in-flight marker. It is disposed when the method
        // ends, after the finally block has cleared the field.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        updateCancellation = timeout;
        SetUpdateBusy(true);
        AppUpdateStatus.Text = L10n.Text("Проверяем обновления приложения…");
        DiagnosticJournal.Current.Record(DiagnosticCode.UpdateCheckStarted, null, null, DiagnosticComponent.Updates);
        try
        {
            // The feed address goes through the same URL validation as subscriptions before any
            // request.
            SubscriptionClient.ValidateUrl(address);
            var json = await UpdateManifestFetcher(address, timeout.Token);
            // This catches a timeout that fired just as the fetch returned.
            timeout.Token.ThrowIfCancellationRequested();
            // The manifest is checked against the trust key, app id, current version, current time
            // and architecture. A `ProfileException` from this step is logged as an invalid
            // signature and its message is shown.
            var manifest = SignedDocuments.Release(
                json,
                UpdateTrustKey(),
                ProductIdentity.Current.AppId,
                UpdateCoordinator.CurrentVersion,
                DateTimeOffset.UtcNow,
                signed: true,
                UpdateCoordinator.Architecture);
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateManifestVerified, null, null, DiagnosticComponent.Updates);
            // Versions are compared numerically, so 1.10.0 is newer than 1.9.0. An equal or older
            // release clears any pending offer.
            if (Version.Parse(manifest.Version) <= Version.Parse(UpdateCoordinator.CurrentVersion))
            {
                pendingUpdateOffer = null;
                AppUpdateStatus.Text = L10n.Text("Установлена актуальная версия.");
                return;
            }
            // Staged rollout is cohort assignment, not a success lottery.
            if (!SignedDocuments.RolloutEligible(
                    manifest,
                    AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + "|" + Environment.UserName))
            {
                // The cohort key is the install directory without a trailing separator, then "|",
                // then the user name, so the same install and user keep the same cohort across
                // runs.
                AppUpdateStatus.Text = L10n.Text("Обновление выпускается постепенно. Dalneto проверит доступность при следующем запуске.");
                return;
            }
            AppUpdateStatus.Text = L10n.Format("Доступна версия {0}. Рекомендуем обновить приложение.", manifest.Version);
            // A version the user suppressed is offered again only on a manual check.
            pendingUpdateOffer = manual || saved.SuppressedUpdateVersion != manifest.Version
                ? (manifest, json)
                : null;
        }
        catch (ProfileException exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateSignatureInvalid, exception, null, DiagnosticComponent.Updates);
            AppUpdateStatus.Text = exception.Message;
        }
        catch (OperationCanceledException cancellation)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateCheckFailed, cancellation, null, DiagnosticComponent.Updates);
            if (!closing) AppUpdateStatus.Text = L10n.Text("Проверка обновления отменена или истекло время ожидания.");
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateCheckFailed, exception, null, DiagnosticComponent.Updates);
            if (!closing) AppUpdateStatus.Text = L10n.Text("Не удалось проверить обновления. Приложение продолжает работать; повторите проверку позже.");
        }
        finally
        {
            // The marker is cleared before presenting, so a new check can start once this one is
            // done.
            updateCancellation = null;
            if (!closing)
            {
                SetUpdateBusy(false);
                TryPresentUpdateOffer();
            }
        }
    }

    internal void TryPresentUpdateOffer()
    {
        // Presentation is deferred while busy, suspended or while another modal is open. The
        // pending offer stays in place for a later call.
        if (closing || busy || suspended || ModalOverlay.IsVisible || pendingUpdateOffer is not { } offer) return;
        pendingUpdateOffer = null;
        currentUpdateOffer = offer;
        PresentModal(L10n.Format("Доступна Dalneto {0}", offer.Manifest.Version),
            L10n.Text("Рекомендуем установить новую версию: она содержит исправления и улучшения. Перед установкой можно ознакомиться с изменениями."), false);
        ModalIcon.Kind = "download";
        ModalUpdateArea.IsVisible = true;
        ModalUpdateProgress.IsVisible = false;
        ModalUpdateState.IsVisible = false;
        ModalUpdateButton.IsEnabled = ModalSkipUpdate.IsEnabled = ModalAcknowledge.IsEnabled = true;
        ModalChangesButton.Content = L10n.Text("Что изменилось — на сайте");
        ModalUpdateButton.Content = L10n.Text("Скачать обновление");
        ModalSkipUpdate.Content = L10n.Text("Больше не напоминать об этой версии");
        // The guard makes `SkipUpdateReminderChanged` ignore this programmatic change of the
        // checkbox.
        changingUpdateReminder = true;
        ModalSkipUpdate.IsChecked = saved.SuppressedUpdateVersion == offer.Manifest.Version;
        changingUpdateReminder = false;
        ModalUpdateNotes.Text = string.IsNullOrWhiteSpace(offer.Manifest.Notes) ? L10n.Text("Издатель не добавил описание изменений.") : offer.Manifest.Notes;
        ModalChangesButton.IsVisible = offer.Manifest.ChangelogUrl != null;
        ModalUpdateButton.IsVisible = offer.Manifest.Url != null;
        RefreshOfferedUpdateButtons();
        ModalAcknowledge.Classes.Set("primary", false);
        if (offer.Manifest.Url != null) ModalUpdateButton.Focus();
        else ModalAcknowledge.Focus();
    }

    private void SkipUpdateReminderChanged(object? sender, RoutedEventArgs e)
    {
        // Changes made while the guard is set, or with no offer shown, are ignored.
        if (changingUpdateReminder || !ModalUpdateArea.IsVisible || currentUpdateOffer is not { } offer) return;
        var value = saved with { SuppressedUpdateVersion = ModalSkipUpdate.IsChecked == true ? offer.Manifest.Version : null };
        // If the preference cannot be committed, the checkbox goes back to the stored value and
        // the notice text is shown in the modal.
        if (CommitPreferences(value)) return;
        changingUpdateReminder = true;
        ModalSkipUpdate.IsChecked = saved.SuppressedUpdateVersion == offer.Manifest.Version;
        changingUpdateReminder = false;
        ModalStatus.Text = Notice.Text;
    }

    private async void DownloadOfferedUpdate(object? sender, RoutedEventArgs e)
    {
        if (currentUpdateOffer is not { } offer || updateCancellation != null || closing || installingApplicationUpdate) return;
        // A workspace already prepared for the offered version is installed directly. Otherwise
        // the offer's source document is used to prepare a new one.
        ApplicationUpdateOperation = preparedUpdate?.Version == offer.Manifest.Version
            ? InstallApplicationUpdateAsync()
            : PrepareOfferedUpdateAsync(offer.Source);
        await ApplicationUpdateOperation;
    }
}
