/*
 * Keeps the main window's subscription library, update history, fallback addresses and proposed
 * address migration in step with the `saved` preferences record, and also wires up the tray menu,
 * launch and startup behaviour, and localized resources. Handlers build a new record with `with`,
 * pass it to CommitPreferences and refresh the view only when that returns true. UpdateLibraryUi
 * then rebuilds every list from `saved`, with the shared `updatingLibrary` flag muting selection
 * handlers while it runs. A migration runs in two steps: PreviewMigration downloads the proposed
 * list and stores it with the subscription and URL it was made for, and ConfirmMigration applies
 * it only while both still match.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using ZXing;
using SkiaSharp;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns at once while SubscriptionLibrarySelector is still null. `updatingLibrary` stays
    /// true until the finally block, so the SelectionChanged handlers ignore the index and source
    /// changes made here. It is reset even if a step throws.
    /// </summary>
    void UpdateLibraryUi()
    {
        if (SubscriptionLibrarySelector is null)
            return;
        updatingLibrary = true;
        try
        {
            var entries = SubscriptionLibrary.Entries(saved).Select(s => new LibraryItem(s.Id, s.Name)).ToArray();
            var selectorSource = SubscriptionLibrarySelector.ItemsSource as LibraryItem[];
            // The list is replaced only when its sequence differs, so a refresh with unchanged
            // entries leaves the existing ItemsSource in place.
            if (selectorSource is null || !selectorSource.SequenceEqual(entries))
                SubscriptionLibrarySelector.ItemsSource = entries;
            // FindIndex gives -1 when no entry has the active id, which leaves the selector with
            // no selection.
            SubscriptionLibrarySelector.SelectedIndex = Array.FindIndex(entries, s => s.Id == saved.ActiveSubscriptionId);
            // Switching is allowed only while the engine is Disconnected or in Error.
            // SelectLibrarySubscription makes the matching check on Connecting and Connected.
            SubscriptionLibrarySelector.IsEnabled = !busy && !refreshingSubscription && (engine.State is ConnectionState.Disconnected or ConnectionState.Error);
            var inactive = entries.Where(s => s.Id != saved.ActiveSubscriptionId).ToArray();
            var inactiveSource = InactiveSubscriptions.ItemsSource as LibraryItem[];
            if (inactiveSource is null || !inactiveSource.SequenceEqual(inactive))
                InactiveSubscriptions.ItemsSource = inactive;
            UpdateHomeProviders();
            if (!SubscriptionNameInput.IsFocused)
                SubscriptionNameInput.Text = saved.SubscriptionLabel ?? saved.ProviderName ?? "";
            // Labels are numbered from 1, so the snapshot at index 0 is shown as "1. …" with its
            // local update time and server count.
            var snapshots = saved.SubscriptionHistory.Select((s, i) => Dalneto.Core.L10n.Format("{0}. {1:dd.MM HH:mm} · {2} серверов", i + 1, s.UpdatedAt?.ToLocalTime(), s.Servers.Count)).ToArray();
            var historySource = HistorySelector.ItemsSource as string[];
            if (historySource is null || !historySource.SequenceEqual(snapshots))
            {
                HistorySelector.ItemsSource = snapshots;
                // The first snapshot is selected only when the list itself changed, so an
                // unchanged history keeps the user's current choice.
                HistorySelector.SelectedIndex = snapshots.Length == 0 ? -1 : 0;
            }
            RestoreVersionButton.IsEnabled = snapshots.Length != 0 && !busy && !refreshingSubscription;
            // Only the IdnHost of each fallback URL is shown, joined with " · ", so two addresses
            // on one host look identical here.
            FallbackSummary.Text = saved.FallbackUrls.Count == 0 ? L10n.Text("Резервные адреса не заданы") : string.Join(" · ", saved.FallbackUrls.Select(u => new Uri(u).IdnHost));
            MigrationOffer.IsVisible = saved.PendingMigrationUrl is not null;
            // A preview made for another pending URL or another active subscription is dropped and
            // confirmation is disabled, so a stale download can't be applied.
            if (migrationUrl != saved.PendingMigrationUrl || migrationSource != saved.ActiveSubscriptionId)
            {
                migrationPreview = null;
                ConfirmMigrationButton.IsEnabled = false;
            }
            // The description is rewritten only while no preview result exists and none is
            // running, so it does not overwrite the text PreviewMigration sets.
            if (migrationPreview is null && migrationCancellation is null)
                MigrationDescription.Text = saved.PendingMigrationUrl is null ? "" : L10n.Format("Предложен новый адрес: {0}. Текущий: {1}. Сначала проверьте новый список.", new Uri(saved.PendingMigrationUrl).IdnHost, saved.SubscriptionUrl is null ? "—" : new Uri(saved.SubscriptionUrl).IdnHost);
        }
        finally
        {
            updatingLibrary = false;
        }
        // Runs after `updatingLibrary` is cleared, because the HistoryChanged events raised above
        // were skipped.
        UpdateHistoryDiff();
    }

    /// <summary>
    /// Ignores selections made during loading, during UpdateLibraryUi, while busy or refreshing, or
    /// while a connection is coming up or up, and also reselection of the active item. If the
    /// commit is refused, UpdateLibraryUi moves the selector back to the active subscription. On
    /// success, any running migration preview is cancelled, measurements and the search text are
    /// cleared, and the controls are synced before the full refresh.
    /// </summary>
    void SelectLibrarySubscription(object sender, SelectionChangedEventArgs e)
    {
        if (loading || updatingLibrary || busy || refreshingSubscription || engine.State is ConnectionState.Connecting or ConnectionState.Connected)
            return;
        if (SubscriptionLibrarySelector.SelectedItem is not LibraryItem item || item.Id == saved.ActiveSubscriptionId)
            return;
        try
        {
            if (!CommitPreferences(SubscriptionLibrary.Select(saved, item.Id)))
            {
                UpdateLibraryUi();
                return;
            }
            migrationCancellation?.Cancel();
            measurements.Clear();
            ServerSearch.Text = "";
            SyncSubscriptionControls();
            RefreshUi();
        }
        catch (ProfileException ex) { Notice.Text = ex.Message; }
    }

    void RenameSubscription(object sender, RoutedEventArgs e)
    {
        // NormalizeName returning null makes the rename a no-op, and the input keeps its text.
        var value = SubscriptionMetadata.NormalizeName(SubscriptionNameInput.Text);
        if (value is null)
            return;
        if (CommitPreferences(saved with { SubscriptionLabel = value }))
            UpdateLibraryUi();
    }

    /// <summary>
    /// Acts only on the single item selected in InactiveSubscriptions and does nothing when none is
    /// selected.
    /// </summary>
    void DeleteOtherSubscriptions(object sender, RoutedEventArgs e)
    {
        if (InactiveSubscriptions.SelectedItem is LibraryItem item)
            RequestDeleteSubscription(item.Id);
    }

    void HistoryChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped during UpdateLibraryUi, which calls UpdateHistoryDiff itself once its changes
        // are done.
        if (!updatingLibrary)
            UpdateHistoryDiff();
    }

    void UpdateHistoryDiff()
    {
        if (HistoryDiffText is null)
            return;
        var index = HistorySelector.SelectedIndex;
        // Covers both the -1 "no selection" index and an index left over after the history became
        // shorter.
        if (index < 0 || index >= saved.SubscriptionHistory.Count)
        {
            HistoryDiffText.Text = L10n.Text("История появится после изменения списка.");
            return;
        }
        // Compares the chosen snapshot with a snapshot of the current saved state, so the counts
        // describe what changed since that version.
        var diff = SubscriptionLibrary.Diff(saved.SubscriptionHistory[index], SubscriptionUpdates.Snapshot(saved));
        HistoryDiffText.Text = L10n.Format("По сравнению с этой версией: добавлено {0}, удалено {1}, изменено {2}.", diff.Added, diff.Removed, diff.Changed);
    }

    void RestoreSelectedVersion(object sender, RoutedEventArgs e)
    {
        if (busy || refreshingSubscription) return;
        try
        {
            // The index may be -1 when nothing is selected; the call is left to accept or reject
            // it. A refused commit returns before any state is reset.
            if (!CommitPreferences(SubscriptionLibrary.Restore(saved, HistorySelector.SelectedIndex))) return;
            migrationCancellation?.Cancel();
            measurements.Clear();
            SyncSubscriptionControls();
            RefreshUi();
            Notice.Text = L10n.Text("Версия восстановлена. Автообновление приостановлено; активное соединение продолжает работать.");
        }
        catch (ProfileException ex) { Notice.Text = ex.Message; }
    }

    void AddFallbackUrl(object sender, RoutedEventArgs e)
    {
        if (busy || refreshingSubscription) return;
        try
        {
            // ValidateUrl normalizes the input and AbsoluteUri gives its canonical form. Comparing
            // that form against the primary URL and the existing fallbacks drops duplicates
            // silently.
            var value = SubscriptionClient.ValidateUrl(FallbackUrlInput.Text ?? "").AbsoluteUri;
            if (value == saved.SubscriptionUrl || saved.FallbackUrls.Contains(value))
                return;
            // The cap is two: with two fallbacks stored, a third address throws and its message
            // appears in Notice.
            if (saved.FallbackUrls.Count >= 2)
                throw new ProfileException(L10n.Text("Можно добавить до двух резервных адресов."));
            if (CommitPreferences(saved with { FallbackUrls = saved.FallbackUrls.Append(value).ToList() }))
            {
                // The input is cleared only after the new list is committed, so a refused commit
                // keeps what the user typed.
                FallbackUrlInput.Text = "";
                UpdateLibraryUi();
            }
        }
        catch (ProfileException ex) { Notice.Text = ex.Message; }
    }

    void ClearFallbackUrls(object sender, RoutedEventArgs e)
    {
        if (!busy && !refreshingSubscription && CommitPreferences(saved with { FallbackUrls = new() }))
            UpdateLibraryUi();
    }

    async void PreviewMigration(object sender, RoutedEventArgs e)
    {
        // A non-null `migrationCancellation` means a preview is already running, so only one runs
        // at a time. The pattern also captures the pending URL into `url`.
        if (busy || closing || refreshingSubscription || migrationCancellation is not null || saved.PendingMigrationUrl is not { } url)
            return;
        PreviewMigrationButton.IsEnabled = false;
        ConfirmMigrationButton.IsEnabled = false;
        migrationPreview = null;
        // Source and URL are recorded before the await so UpdateLibraryUi and ConfirmMigration can
        // tell later whether this preview still matches the saved state.
        migrationSource = saved.ActiveSubscriptionId;
        migrationUrl = url;
        var source = migrationSource;
        // The download has 35 seconds. RejectMigration can cancel sooner through
        // `migrationCancellation`, which points at this same source.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(35));
        try
        {
            migrationCancellation = deadline;
            using var client = subscriptionFactory();
            var download = await client.DownloadAsync(url, deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            // A list with any import warning or with zero servers is refused, and this lands in
            // the catch below with the generic message.
            if (download.Import.Warnings.Count > 0 || download.Import.Servers.Count == 0)
                throw new ProfileException(L10n.Text("Новая подписка содержит ошибки."));
            // While awaiting, the window may have started closing, the user may have switched
            // subscription, or the offer may have been rejected. In that case the result is
            // discarded without any message.
            if (closing || saved.PendingMigrationUrl != url || saved.ActiveSubscriptionId != source)
                return;
            migrationPreview = download;
            MigrationDescription.Text = L10n.Format("Проверено: {0}, серверов {1}. Подтвердите перенос, чтобы заменить адрес.", new Uri(url).IdnHost, download.Import.Servers.Count);
            ConfirmMigrationButton.IsEnabled = true;
        }
        catch
        {
            if (!closing)
                MigrationDescription.Text = L10n.Text("Проверить новый адрес не удалось. Действующая подписка сохранена.");
        }
        finally
        {
            // Cleared before `deadline` is disposed at the end of the method, so no caller can
            // cancel a disposed source through this field.
            migrationCancellation = null;
            if (!closing)
                PreviewMigrationButton.IsEnabled = true;
        }
    }

    void ConfirmMigration(object sender, RoutedEventArgs e)
    {
        // Every condition from PreviewMigration is checked again, because `saved` may have changed
        // between preview and click.
        if (busy || refreshingSubscription || migrationPreview is null || saved.ActiveSubscriptionId != migrationSource || saved.PendingMigrationUrl is null || saved.PendingMigrationUrl != migrationUrl) return;
        // The downloaded list is applied first. The new URL then replaces the old one, the pending
        // offer is cleared, and fallback addresses are emptied together with the old address.
        var next = SubscriptionUpdates.Apply(saved, migrationPreview) with
        {
            SubscriptionUrl = migrationUrl,
            PendingMigrationUrl = null,
            FallbackUrls = new()
        };
        if (CommitPreferences(next))
        {
            migrationPreview = null;
            ConfirmMigrationButton.IsEnabled = false;
            RefreshUi();
            Notice.Text = L10n.Text("Адрес подписки изменён. Активное VPN-соединение сохранено.");
        }
    }

    void RejectMigration(object sender, RoutedEventArgs e)
    {
        // Cancels any running preview before committing, so its result is dropped by the state
        // check in PreviewMigration.
        migrationCancellation?.Cancel();
        if (CommitPreferences(saved with { PendingMigrationUrl = null }))
        {
            migrationPreview = null;
            UpdateLibraryUi();
        }
    }

    internal void EnableTray() => trayAvailable = true;
    internal void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Tray server actions are refused while the window is closing, busy, or showing the modal
    /// overlay.
    /// </summary>
    internal bool CanUseTrayServers => !closing && !busy && !ModalOverlay.IsVisible;

    /// <summary>
    /// OrderByDescending on a bool puts favourites first. LINQ ordering is stable, so each group
    /// keeps its list order. At most 50 entries are returned.
    /// </summary>
    internal (string ID, string Name, bool Selected)[] TrayServers() =>
        saved.Servers.OrderByDescending(s => saved.FavoriteIds.Contains(s.Id)).Take(50)
            .Select(s => (s.Id, s.ListTitle, s.Id == saved.SelectedId)).ToArray();

    /// <summary>Raised when the server list, the selection or the favourites change (UpdateFavorite), and
    /// when the busy state or the modal overlay changes what CanUseTrayServers answers.</summary>
    internal event Action? TrayServersChanged;

    /// <summary>
    /// The search is cleared and the list refiltered first, so the requested server is not hidden
    /// by an old filter. An id not in the list leaves the selection as it was.
    /// </summary>
    internal void SelectFromTray(string id)
    {
        if (!CanUseTrayServers) return;
        ShowFromTray();
        SetPage("connection");
        ServerSearch.Text = "";
        FilterServers();
        var item = ServersList.Items.Cast<ServerProfile>().FirstOrDefault(p => p.Id == id);
        if (item is not null)
            ServersList.SelectedItem = item;
    }

    internal void ToggleFromTray()
    {
        if (closing) return;
        ShowFromTray();
        // The handler gets a null sender, so ToggleConnection must not rely on it.
        ToggleConnection(null!, new RoutedEventArgs());
    }

    internal void QuitFromTray()
    {
        // Set before Close so the flag is already true while the window closes.
        quitRequested = true;
        Close();
    }

    void InitializeLifecycle()
    {
        StartWithWindows.IsChecked = saved.StartWithWindows;
        AutoConnectOnLaunch.IsChecked = saved.AutoConnectOnLaunch;
        CloseToTray.IsChecked = saved.CloseToTray;
    }

    /// <summary>
    /// When startup is wanted, registration is re-ensured and the result is journaled. If Ensure
    /// returns false, the preference is saved as off. The checkbox is unticked under `loading` so
    /// StartWithWindowsChanged does not react. Browser link registration runs in its own try, so a
    /// startup failure does not skip it.
    /// </summary>
    void RefreshDesktopRegistrations()
    {
        try
        {
            if (saved.StartWithWindows)
            {
                var registered = StartupRegistration.Ensure();
                DiagnosticJournal.Current.Record(registered ? DiagnosticCode.StartupRegistrationChanged : DiagnosticCode.StartupRegistrationFailed, null, null, DiagnosticComponent.Desktop);
                if (!registered)
                {
                    var disabled = saved with { StartWithWindows = false };
                    // Saved to the store before `saved` is replaced, so an exception from Save
                    // leaves the in-memory record unchanged and goes to the failure path.
                    store.Save(disabled);
                    saved = disabled;
                    loading = true;
                    StartWithWindows.IsChecked = false;
                    loading = false;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.StartupRegistrationFailed, ex, null, DiagnosticComponent.Desktop);
            ShowStartupFailure();
        }
        try
        {
            if (saved.BrowserImport)
                RegisterBrowserImport(true);
        }
        catch
        {
            Notice.Text = L10n.Text("Windows не разрешила изменить обработчик ссылок.");
        }
    }

    void InitializeLaunchBehavior()
    {
        // Captured by the handler, so the check survives each later Opened event.
        var launched = false;
        Opened += (_, _) =>
        {
            // Opened comes again after each return from the tray; auto-connect belongs to the launch only.
            if (launched) return;
            launched = true;
            // Posted at Background priority so the connect attempt runs after work queued at
            // higher priority. The conditions are checked again at that time.
            // ConnectAfterElevation starts a connection even when auto-connect is off.
            Dispatcher.UIThread.Post(() =>
            {
                if ((saved.AutoConnectOnLaunch || Program.ConnectAfterElevation) && Selected is not null && !ModalOverlay.IsVisible && !closing && !busy)
                    ToggleConnection(null!, new RoutedEventArgs());
            }, DispatcherPriority.Background);
        };
    }

    void StartWithWindowsChanged(object? sender, RoutedEventArgs e)
    {
        if (loading) return;
        // The system registration changes before the preference is saved. If saving fails,
        // registration is set back to the opposite value and the exception goes on to the outer
        // catch. That catch restores the checkbox from `saved` under `loading` so this handler is
        // not re-entered.
        var enabled = StartWithWindows.IsChecked == true;
        try
        {
            RegisterStartup(enabled);
            var next = saved with { StartWithWindows = enabled };
            try
            {
                store.Save(next);
                saved = next;
            }
            catch
            {
                RegisterStartup(!enabled);
                throw;
            }
            DiagnosticJournal.Current.Record(DiagnosticCode.StartupRegistrationChanged, null, null, DiagnosticComponent.Desktop);
            StartupRegistrationStatus.IsVisible = false;
        }
        catch (Exception ex)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.StartupRegistrationFailed, ex, null, DiagnosticComponent.Desktop);
            loading = true;
            StartWithWindows.IsChecked = saved.StartWithWindows;
            loading = false;
            ShowStartupFailure();
        }
    }

    void ShowStartupFailure()
    {
        // One message goes to both the settings status and the general notice.
        StartupRegistrationStatus.Text = Notice.Text = L10n.Text("Не удалось настроить автозапуск. Проверьте разрешения системы и повторите.");
        StartupRegistrationStatus.IsVisible = true;
    }

    void LaunchPreferenceChanged(object? sender, RoutedEventArgs e)
    {
        if (loading) return;
        // `saved` is replaced in memory first. Both launch options are read from their checkboxes,
        // so one handler serves either checkbox.
        saved = saved with
        {
            AutoConnectOnLaunch = AutoConnectOnLaunch.IsChecked == true,
            CloseToTray = CloseToTray.IsChecked == true
        };
        TrySave();
    }

    void InitializeLocalization()
    {
        UpdateLanguageResources();
        LanguageSelector.ItemsSource = new[] { L10n.Text("Как на устройстве") }.Concat(L10n.Languages.Select(l => l.NativeName)).ToArray();
        // Index 0 is the device-language entry and languages follow it, shifted by one. A stored
        // code that is not in the list gives FindIndex -1, and -1 + 1 selects the device entry.
        LanguageSelector.SelectedIndex = saved.Language == L10n.System ? 0 : L10n.Languages.ToList().FindIndex(l => l.Code == saved.Language) + 1;
    }

    void UpdateLanguageResources()
    {
        if (OperatingSystem.IsLinux())
            PlatformBrandText.Text = "WELVIFEN · LINUX";
        ReleaseVersionText.Text = UpdateCoordinator.CurrentVersion;
        FlowDirection = L10n.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Each catalog entry is stored under its L10n.Key, so resource lookups get the text for
        // the current language.
        foreach (var item in L10n.Catalog)
            Resources[L10n.Key(item.Key)] = L10n.Text(item.Key);
        // The about text is filled with the product name and version after translation. The Linux
        // branch below then replaces "Windows x64" in the already formatted text.
        Resources[L10n.Key("{0} {1} · Windows x64\nФлаги: Twemoji / CC BY 4.0 · Twitter и другие авторы")] = L10n.Format("{0} {1} · Windows x64\nФлаги: Twemoji / CC BY 4.0 · Twitter и другие авторы", ProductIdentity.Current.Name, UpdateCoordinator.CurrentVersion);
        if (OperatingSystem.IsLinux())
        {
            Resources[L10n.Key("{0} {1} · Windows x64\nФлаги: Twemoji / CC BY 4.0 · Twitter и другие авторы")] = Resources[L10n.Key("{0} {1} · Windows x64\nФлаги: Twemoji / CC BY 4.0 · Twitter и другие авторы")]?.ToString()?.Replace("Windows x64", "Linux x64");
            // On Linux the Windows-specific startup label is replaced with a system-neutral one.
            Resources[L10n.Key("Запускать при входе в Windows")] = L10n.Text("Запускать при входе в систему");
        }
    }
}
