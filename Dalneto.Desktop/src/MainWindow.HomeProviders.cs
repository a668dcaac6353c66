/*
 * Runs the main window's home screen: the provider list, the kill-switch ("guard") controls,
 * switching, deleting and refreshing subscriptions, link and QR import, and the network checks.
 * Guard changes call the controller on a worker thread and then read its state back, so the status
 * line shows what the system reports rather than what was asked for. Subscription actions share
 * the busy and refreshingSubscription flags with the rest of the window, persist through
 * CommitPreferences and finish with RefreshUi. Browser-link and QR imports only fill the modal
 * input for the user to confirm. Both network checks share inspectionCancellation, so only one
 * runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dalneto.Desktop.Services;
using Dalneto.Core;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Armed and Attached both count as active protection. While a change is in progress both
    /// buttons are locked, and Disable also stays locked while the state is Off.
    /// </summary>
    private void UpdateGuardUi()
    {
        GuardStatus.Text = guardState switch
        {
            GuardState.Armed or GuardState.Attached => L10n.Text("Защита включена. Без VPN интернет заблокирован, даже после закрытия Dalneto."),
            GuardState.Partial => L10n.Text("Набор правил неполный. Восстановите защиту или отключите её."),
            GuardState.Unavailable => L10n.Text("Windows не предоставила доступ к состоянию защиты."),
            _ => L10n.Text("Kill Switch выключен.")
        };
        EnableGuardButton.IsEnabled = !guardChanging;
        DisableGuardButton.IsEnabled = !guardChanging && guardState != GuardState.Off;
    }

    /// <summary>
    /// Refuses to run unless the app is elevated (Linux skips this check) and a TUN connection is
    /// already up, because the rules then block ordinary traffic whenever the tunnel drops.
    /// </summary>
    private async void EnableGuard(object? sender, RoutedEventArgs e)
    {
        if (guardChanging || busy || GuardController is null)
        {
            return;
        }
        if (!OperatingSystem.IsLinux() && !isAdministrator())
        {
            ShowElevationPrompt();
            return;
        }
        if (engine.State != ConnectionState.Connected || activeMode != ConnectionMode.Tun)
        {
            GuardStatus.Text = L10n.Text("Сначала подключите TUN в Dalneto. После включения защиты обычный интернет будет заблокирован при обрыве.");
            return;
        }
        guardChanging = true;
        guardGeneration++;
        string? failure = null;
        UpdateGuardUi();
        try
        {
            // The controller calls block, so they run on a worker thread to keep the window
            // responsive.
            await Task.Run(GuardController.Enable);
            guardState = await Task.Run(GuardController.ReadState);
            // Enable may return without throwing yet leave only part of the rules in place;
            // anything other than Armed or Attached is treated as a failure.
            if (guardState is not (GuardState.Armed or GuardState.Attached))
            {
                throw new ProfileException(L10n.Text("Windows не подтвердила все правила защиты."));
            }
        }
        catch (ProfileException error)
        {
            failure = error.Message;
        }
        catch
        {
            // Any non-profile exception gets a generic message, because the rules may have been
            // partly applied; the state read in finally shows what actually remains.
            failure = L10n.Text("Windows отклонила изменение правил защиты. Проверьте состояние перед продолжением.");
        }
        finally
        {
            guardChanging = false;
            // Reads the state again even after success, so a failure that left a Partial rule set
            // is shown as Partial rather than as the last value set in try.
            guardState = await Task.Run(GuardController.ReadState);
            UpdateGuardUi();
            // The failure text is appended after UpdateGuardUi has written the base status. The
            // messages name Windows, so on Linux that word is swapped out with an ordinal replace.
            if (failure is not null) GuardStatus.Text += " " + (OperatingSystem.IsLinux() ? failure.Replace("Windows", "Linux", StringComparison.Ordinal) : failure);
        }
    }

    private async void DisableGuard(object? sender, RoutedEventArgs e)
    {
        if (guardChanging || GuardController is null)
        {
            return;
        }
        guardChanging = true;
        guardGeneration++;
        string? failure = null;
        UpdateGuardUi();
        try
        {
            await Task.Run(GuardController.Disable);
            // After a failure in Disable this line is skipped; the read in finally still refreshes
            // guardState.
            guardState = await Task.Run(GuardController.ReadState);
        }
        catch
        {
            failure = L10n.Text("Не удалось отключить защиту. Нужны права администратора.");
        }
        finally
        {
            guardChanging = false;
            guardState = await Task.Run(GuardController.ReadState);
            UpdateGuardUi();
            if (failure is not null) GuardStatus.Text += " " + failure;
        }
    }

    /// <summary>
    /// A provider's actions are enabled only when nothing is busy, no refresh is running and the
    /// engine is in a settled state, so they stay off while Connecting or Disconnecting.
    /// </summary>
    private void UpdateHomeProviders()
    {
        if (HomeProviders is null)
        {
            return;
        }
        UpdateWelvifenHome();
        bool available = !busy && !refreshingSubscription && engine.State is
            ConnectionState.Disconnected or ConnectionState.Connected or ConnectionState.Error;
        HomeProvider[] items = SubscriptionLibrary.Entries(saved).Select(s =>
        {
            // A quota bar is shown only when the total is positive and the used amount is
            // non-negative; otherwise the percentage is 0 and the text is empty.
            bool quota = s.Snapshot.TotalBytes is > 0 && s.Snapshot.UsedBytes is >= 0;
            return new HomeProvider(
                s.Id,
                s.Name,
                s.Snapshot.ProviderLogoPng,
                s.Id == saved.ActiveSubscriptionId,
                quota,
                quota ? Math.Clamp(100.0 * (1.0 - (double)s.Snapshot.UsedBytes!.Value / s.Snapshot.TotalBytes!.Value), 0, 100) : 0,
                quota ? L10n.Format("Осталось: {0}", SubscriptionUpdates.RemainingTraffic(s.Snapshot.UsedBytes, s.Snapshot.TotalBytes)) : "",
                available,
                available && s.Snapshot.SubscriptionUrl is not null,
                available);
        }).ToArray();
        // The list is reassigned only when its contents differ by element equality, so frequent
        // calls do not rebuild the visible items.
        if (HomeProviders.ItemsSource is not HomeProvider[] existing || !existing.SequenceEqual(items))
        {
            HomeProviders.ItemsSource = items;
        }
        HomeAddSubscription.IsEnabled = available;
    }

    private async void ChooseHomeProvider(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id } || busy || refreshingSubscription)
        {
            return;
        }
        // The popup closes before the active-id check, so choosing the current provider just
        // dismisses it.
        ProviderPopup.IsOpen = false;
        if (id == saved.ActiveSubscriptionId)
        {
            return;
        }
        activeOperation = ChooseHomeProviderAsync(id);
        await activeOperation;
    }

    /// <summary>
    /// If connected, it disconnects, switches, resets server-specific state, and then reconnects to
    /// the newly selected subscription.
    /// </summary>
    private async Task ChooseHomeProviderAsync(string id)
    {
        bool reconnect = engine.State == ConnectionState.Connected;
        SetBusy(true);
        try
        {
            if (reconnect)
            {
                wantsConnection = false;
                await engine.DisconnectAsync();
            }
            // The window may have started closing during the disconnect await; nothing more is
            // changed in that case.
            if (closing) return;
            // When the commit fails, the method returns from inside try, so the reconnect at the
            // end never runs.
            if (!CommitPreferences(SubscriptionLibrary.Select(saved, id))) return;
            // Measurements, search text and automatic-selection data belong to the previous
            // subscription and are cleared.
            migrationCancellation?.Cancel();
            measurements.Clear();
            ServerSearch.Text = "";
            selectedAutomaticallyId = null;
            selectedAutomaticallyAt = null;
            SyncSubscriptionControls();
            RefreshUi();
        }
        catch (ProfileException ex)
        {
            Notice.Text = ex.Message;
            // A profile error cancels the reconnect, so the old connection is not restored.
            reconnect = false;
        }
        finally
        {
            if (!closing) SetBusy(false);
        }
        // The reconnect runs only after busy has been cleared in finally.
        if (reconnect && !closing) await ToggleConnectionAsync();
    }

    private void DeleteHomeProvider(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string id }) RequestDeleteSubscription(id);
    }

    /// <summary>
    /// Ignores unknown ids and calls made while busy. Otherwise it turns the message modal into a
    /// delete confirmation that gives focus to Cancel, and keeps the id in pendingDeleteId for
    /// ConfirmDeleteSubscription.
    /// </summary>
    private void RequestDeleteSubscription(string id)
    {
        ProviderPopup.IsOpen = false;
        if (busy || refreshingSubscription || !SubscriptionLibrary.Entries(saved).Any(s => s.Id == id))
        {
            return;
        }
        ShowMessage(L10n.Text("Удалить подписку?"), L10n.Text("Будут удалены серверы, избранное и история этой подписки. Если она подключена, соединение отключится."));
        pendingDeleteId = id;
        ModalDeleteButton.Content = L10n.Text("Удалить подписку");
        ModalDeleteButton.IsVisible = true;
        ModalAcknowledge.IsVisible = false;
        ModalCancel.IsVisible = true;
        ModalCancel.Content = L10n.Text("Отменить");
        ModalCancel.Focus();
    }

    private async void ConfirmDeleteSubscription(object? sender, RoutedEventArgs e)
    {
        // Only a confirmation with a stored id proceeds, and only while no other operation is
        // running.
        if (pendingDeleteId is not { } id || busy || refreshingSubscription) return;
        activeOperation = DeleteSubscriptionAsync(id);
        await activeOperation;
    }

    private async Task DeleteSubscriptionAsync(string id)
    {
        // The delete button stays disabled until the operation ends, so a second click cannot
        // start another deletion.
        ModalDeleteButton.IsEnabled = false;
        SetBusy(true);
        try
        {
            // Deleting the active subscription first stops any pending resume and disconnects, as
            // the modal text warns.
            if (id == saved.ActiveSubscriptionId)
            {
                wantsConnection = false;
                resumeCancellation?.Cancel();
                await engine.DisconnectAsync();
            }
            if (closing) return;
            if (CommitPreferences(SubscriptionLibrary.Remove(saved, id)))
            {
                measurements.Clear();
                ServerSearch.Text = "";
                selectedAutomaticallyId = null;
                selectedAutomaticallyAt = null;
                SyncSubscriptionControls();
                RefreshUi();
                Notice.Text = L10n.Text("Выбранная подписка удалена.");
            }
        }
        catch
        {
            // Every failure, including errors from disconnecting, is reported with this single
            // message.
            Notice.Text = L10n.Text("Не удалось сохранить настройки в профиле Windows.");
        }
        finally
        {
            if (!closing)
            {
                SetBusy(false);
                ModalDeleteButton.IsEnabled = true;
                // The modal is closed only when the window is not closing; otherwise it is left as
                // it is.
                DismissModal(null, new RoutedEventArgs());
            }
        }
    }

    private async void RefreshHomeProvider(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id } || busy || refreshingSubscription) return;
        // The active subscription goes through the normal refresh path; other subscriptions are
        // downloaded here without becoming active.
        if (id == saved.ActiveSubscriptionId)
        {
            await StartSubscriptionRefresh(SubscriptionRefreshReason.Manual);
        }
        else
        {
            subscriptionOperation = RefreshOtherProviderAsync(id);
            await subscriptionOperation;
        }
    }

    private async Task RefreshOtherProviderAsync(string id)
    {
        // Only non-active entries are searched; an entry without a subscription address is
        // silently skipped.
        LibrarySubscription? target = saved.OtherSubscriptions.FirstOrDefault(s => s.Id == id);
        if (target?.Snapshot.SubscriptionUrl is not { } url) return;
        // Caps the download at 40 seconds. Storing the source in subscriptionCancellation lets
        // other code cancel it.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        subscriptionCancellation = cancel;
        refreshingSubscription = true;
        // busy is passed unchanged; only refreshingSubscription has changed at this point.
        SetBusy(busy);
        try
        {
            using var downloader = CreateSubscriptionDownloader();
            SubscriptionDownload download = await Task.Run(() => downloader.DownloadWithFallbackAsync(url, target.FallbackUrls, cancel.Token), cancel.Token);
            cancel.Token.ThrowIfCancellationRequested();
            if (closing || suspended) return;
            string activeId = saved.ActiveSubscriptionId;
            // Apply works on the selected subscription, so the target is selected temporarily,
            // updated, and then the previous active id is selected again. Only this final state is
            // committed, so the active subscription never changes.
            SavedState updated = SubscriptionUpdates.Apply(SubscriptionLibrary.Select(saved, id), download);
            if (CommitPreferences(SubscriptionLibrary.Select(updated, activeId)))
            {
                RefreshUi();
                Notice.Text = L10n.Text("Подписка обновлена.");
            }
        }
        catch (Exception ex)
        {
            if (!closing) Notice.Text = ex is ProfileException ? ex.Message : L10n.Text("Не удалось обновить подписку. Прежний список сохранён.");
        }
        finally
        {
            // Clears the shared field only if it still holds this source, in case another refresh
            // has replaced it.
            if (ReferenceEquals(subscriptionCancellation, cancel)) subscriptionCancellation = null;
            refreshingSubscription = false;
            if (!closing) SetBusy(busy);
        }
    }

    /// <summary>
    /// When set, supplies image bytes in place of the file picker; a null result ends the import
    /// quietly.
    /// </summary>
    internal Func<Task<byte[]?>>? QrPicker { get; set; }

    private void InitializeImports()
    {
        BrowserImportToggle.IsChecked = saved.BrowserImport;
    }

    /// <summary>
    /// Brings the window forward, then refuses when import is turned off or a connection is
    /// changing. Otherwise it shows the parsed address in the add modal, with its host in Unicode
    /// (IdnHost) form.
    /// </summary>
    internal void ReceiveBrowserImport(string link)
    {
        if (closing) return;
        Show();
        Activate();
        if (!saved.BrowserImport)
        {
            ShowMessage(L10n.Text("Импорт из браузера отключён"), L10n.Text("Разрешите импорт ссылок в настройках приложения."));
            return;
        }
        bool connectionChanging = busy || engine.State is ConnectionState.Connecting or ConnectionState.Disconnecting;
        if (connectionChanging)
        {
            ShowMessage(L10n.Text("Импорт подписки"), L10n.Text("Остановите соединение Dalneto и повторите открытие ссылки."));
            return;
        }
        try
        {
            string uri = BrowserImport.Parse(link);
            PresentModal(L10n.Text("Подписка из браузера"), L10n.Format("Источник: {0}. Проверьте провайдера и нажмите «Добавить».", new Uri(uri).IdnHost), true);
            ModalInput.Text = uri;
        }
        catch (ProfileException ex)
        {
            ShowMessage(L10n.Text("Не удалось открыть ссылку"), ex.Message);
        }
    }

    /// <summary>
    /// Registers or unregisters the link handler first and then saves the choice. If saving fails,
    /// the registration is reverted. The loading flag stops the toggle reset from running this
    /// handler again.
    /// </summary>
    private void BrowserImportChanged(object? sender, RoutedEventArgs e)
    {
        if (loading) return;
        bool requested = BrowserImportToggle.IsChecked == true;
        try
        {
            RegisterBrowserImport(requested);
            if (!CommitPreferences(saved with { BrowserImport = requested }))
            {
                RegisterBrowserImport(!requested);
                loading = true;
                BrowserImportToggle.IsChecked = saved.BrowserImport;
                loading = false;
            }
        }
        catch (ProfileException ex)
        {
            loading = true;
            BrowserImportToggle.IsChecked = saved.BrowserImport;
            loading = false;
            Notice.Text = ex.Message;
        }
        catch
        {
            loading = true;
            BrowserImportToggle.IsChecked = saved.BrowserImport;
            loading = false;
            Notice.Text = L10n.Text("Windows не разрешила изменить обработчик ссылок.");
        }
    }

    private async void ImportQr(object? sender, RoutedEventArgs e)
    {
        // qrReading blocks a second import while the picker or decoder is still working.
        if (busy || qrReading || closing) return;
        qrReading = true;
        try
        {
            byte[]? bytes;
            if (QrPicker is { } picker)
            {
                bytes = await picker();
            }
            else
            {
                var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = L10n.Text("QR-код подписки"), AllowMultiple = false,
                    FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(L10n.Text("Изображения")) { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"] }]
                });
                Avalonia.Platform.Storage.IStorageFile? file = files.FirstOrDefault();
                if (file is null) return;
                await using Stream input = await file.OpenReadAsync();
                using var output = new MemoryStream();
                byte[] buffer = new byte[8192];
                int read;
                // Reads in 8 KB chunks and stops once the next chunk would exceed
                // QrImport.MaxBytes, so an oversized image is never fully loaded into memory.
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    if (output.Length + read > QrImport.MaxBytes) throw new ProfileException(L10n.Text("Изображение должно быть меньше 8 МБ."));
                    output.Write(buffer, 0, read);
                }
                bytes = output.ToArray();
            }
            if (bytes is null || closing) return;
            // Decoding runs on a worker thread. Afterwards, closing, busy and the engine state are
            // checked again because they may have changed during the await.
            string text = await Task.Run(() => QrImport.Decode(bytes));
            if (closing || busy) return;
            if (engine.State is ConnectionState.Connecting or ConnectionState.Disconnecting)
            {
                ShowMessage(L10n.Text("Импорт QR"), L10n.Text("Остановите соединение перед добавлением подписки."));
                return;
            }
            PresentModal(L10n.Text("Подписка из QR"), L10n.Text("QR прочитан на вашем устройстве. Нажмите «Добавить», чтобы импортировать подписку."), true);
            ModalInput.Text = text;
        }
        catch (ProfileException ex)
        {
            if (!closing) Notice.Text = ex.Message;
        }
        catch
        {
            if (!closing) Notice.Text = L10n.Text("Не удалось прочитать QR-код.");
        }
        finally
        {
            qrReading = false;
        }
    }

    /// <summary>
    /// Pressing the button while a check is running cancels that check, so the button also acts as
    /// Stop. This also cancels a running portal check.
    /// </summary>
    private async void InspectNetwork(object? sender, RoutedEventArgs e)
    {
        if (inspectionCancellation is not null)
        {
            inspectionCancellation.Cancel();
            return;
        }
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        inspectionCancellation = timeout;
        NetworkCheckButton.Content = L10n.Text("Остановить проверку");
        NetworkCheckResult.Text = L10n.Text("Проверяем IPv4 и IPv6…");
        try
        {
            using var client = InspectionClient();
            // Four lookups run concurrently: the public IPv4 and IPv6 address over the system
            // route, and the same two through the engine. They share one 15-second token.
            Task<string>[] queries = [
                NetworkInspection.PublicAddressAsync(client, false, timeout.Token),
                NetworkInspection.PublicAddressAsync(client, true, timeout.Token),
                engine.QueryPublicAddressAsync(false, timeout.Token),
                engine.QueryPublicAddressAsync(true, timeout.Token)];
            // If any lookup fails, WhenAll throws. Cancellation or timeout goes to the first catch
            // and any other error to the generic one.
            string[] results = await Task.WhenAll(queries);
            if (closing) return;
            NetworkCheckResult.Text = L10n.Format("Маршрут Windows · IPv4: {0}\nМаршрут Windows · IPv6: {1}\nЧерез Dalneto · IPv4: {2}\nЧерез Dalneto · IPv6: {3}", ResultLabel(results[0]), ResultLabel(results[1]), ResultLabel(results[2]), ResultLabel(results[3]));
            // Collects the DNS servers of adapters that are up and not loopback. Duplicates are
            // removed and at most 12 are listed.
            string[] dns = await Task.Run(() => NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().DnsAddresses)
                .Select(a => a.ToString()).Distinct().Take(12).ToArray());
            if (!closing) DnsCheckResult.Text = L10n.Format("DNS, указанные Windows: {0}. Это настройки адаптеров, а не подтверждение отсутствия утечки.", dns.Length == 0 ? L10n.Text("не определены") : string.Join(", ", dns));
        }
        catch (OperationCanceledException)
        {
            if (!closing) NetworkCheckResult.Text = L10n.Text("Проверка остановлена или истекло время ожидания.");
        }
        catch
        {
            if (!closing) NetworkCheckResult.Text = L10n.Text("Не удалось завершить проверку. Текущее соединение сохранено.");
        }
        finally
        {
            inspectionCancellation = null;
            if (!closing) NetworkCheckButton.Content = L10n.Text("Проверить IPv4 и IPv6");
        }
    }

    private async void CheckCaptivePortal(object? sender, RoutedEventArgs e)
    {
        if (inspectionCancellation is not null || closing) return;
        // Runs only when no other check holds inspectionCancellation, and is limited to 12
        // seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        inspectionCancellation = timeout;
        PortalCheckButton.IsEnabled = false;
        PortalOpenButton.IsVisible = false;
        portalAddress = null;
        PortalResultText.Text = L10n.Text("Проверяем доступ к странице входа…");
        try
        {
            using var client = InspectionClient();
            PortalResult result = await NetworkInspection.CheckPortalAsync(client, timeout.Token);
            if (closing) return;
            portalAddress = result.SignIn;
            PortalResultText.Text = result.Status switch
            {
                PortalStatus.Open => L10n.Text("Проверочный адрес доступен. Страница входа в сеть не обнаружена."),
                PortalStatus.Portal => L10n.Text("Сеть может требовать входа. ") + (portalAddress is null ? L10n.Text("Откройте страницу входа в настройках Wi-Fi.") : L10n.Text("Адрес страницы: ") + portalAddress.GetLeftPart(UriPartial.Authority)),
                _ => L10n.Text("Состояние сети не определено. Проверьте Wi-Fi и доступ к интернету.")
            };
            PortalOpenButton.IsVisible = portalAddress is not null;
        }
        catch (OperationCanceledException)
        {
            if (!closing) PortalResultText.Text = L10n.Text("Проверка остановлена.");
        }
        catch
        {
            if (!closing) PortalResultText.Text = L10n.Text("Не удалось проверить доступ к сети.");
        }
        finally
        {
            inspectionCancellation = null;
            if (!closing) PortalCheckButton.IsEnabled = true;
        }
    }

    private void OpenPortal(object? sender, RoutedEventArgs e)
    {
        if (portalAddress is not null)
        {
            try { OpenSupportLink(portalAddress); }
            catch { PortalResultText.Text = L10n.Text("Не удалось открыть браузер."); }
        }
    }

    /// <summary>
    /// Opens external leak-test pages in the default browser. Failure to launch it is reported in
    /// the network result text.
    /// </summary>
    private void OpenDnsTest(object? sender, RoutedEventArgs e) => OpenInspectionPage("https://browserleaks.com/dns");
    private void OpenRtcTest(object? sender, RoutedEventArgs e) => OpenInspectionPage("https://browserleaks.com/webrtc");

    private void OpenInspectionPage(string url)
    {
        try { OpenSupportLink(new Uri(url)); }
        catch { NetworkCheckResult.Text = L10n.Text("Не удалось открыть браузер."); }
    }
}
