/*
 * Manages the window's routing policy, DNS settings, saved connection presets, protocol fallback
 * on connect and scheduled subscription refreshes. Each editing handler first passes
 * CanEditPolicy, builds a changed NetworkPolicy with a `with` copy of `saved`, then validates and
 * commits it through CommitPreferences and redraws the controls with UpdateRoutingUi. While
 * UpdateRoutingUi writes to controls it sets updatingRouting, and SyncSubscriptionControls sets
 * settingSubscriptionControls, so change handlers skip writes that come from code. Once the window
 * opens, a 30-second DispatcherTimer drives ProcessSubscriptionSchedule. StartSubscriptionRefresh
 * hands back the running operation while refreshingSubscription is set.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;

namespace Dalneto.Desktop;

public partial class MainWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// Redraws every routing control from `saved`. The DnsSelector null check makes the whole
    /// method a no-op when that control is not there.
    /// </summary>
    private void UpdateRoutingUi()
    {
        if (DnsSelector is null) return;
        // The flag makes DnsSelectionChanged, DnsAdvertisingChanged and ProtocolFallbackChanged
        // ignore the writes below, and the finally block clears it even if a write throws.
        updatingRouting = true;
        try
        {
            HealthEndpointsTitle.Text = L10n.Text("Адреса проверки интернета");
            HealthEndpointsHelp.Text = L10n.Text("До двух HTTPS-адресов вашего провайдера, по одному на строку. Они должны отвечать HTTP 204. Без ключей и параметров. Затем проверяются Cloudflare и Google.");
            SaveHealthEndpointsButton.Content = L10n.Text("Сохранить настройки");
            // The field is left alone while it has focus, so a redraw caused by another save does
            // not wipe text the user is still typing.
            if (!HealthEndpointsInput.IsFocused) HealthEndpointsInput.Text = string.Join("\n", saved.NetworkPolicy.HealthCheckUrls);
            // The enum value is used directly as the list index, so the selector items must stay
            // in the same order as DnsProfile.
            DnsSelector.SelectedIndex = (int)saved.NetworkPolicy.Dns;
            // The connect IP is shown only for the Custom profile and is cleared for every other
            // profile.
            CustomDnsIp.Text = saved.NetworkPolicy.Dns == DnsProfile.Custom ? (saved.NetworkPolicy.CustomDnsIp ?? "") : "";
            // Falls back from CustomDnsAddress to CustomDnsHost to CustomDnsIp, and is empty when
            // all three are null.
            CustomDnsHost.Text = saved.NetworkPolicy.CustomDnsAddress ?? saved.NetworkPolicy.CustomDnsHost ?? saved.NetworkPolicy.CustomDnsIp ?? "";
            DnsHelp.Text = L10n.Text("Выберите, кто будет находить адреса сайтов. В TUN настройка действует для устройства, в Прокси — для запросов, обрабатываемых клиентом.");
            CustomDnsHost.PlaceholderText = L10n.Text("IP DNS или HTTPS-ссылка DoH");
            CustomDnsIp.PlaceholderText = L10n.Text("IP для подключения к DoH");
            DnsCustomHelp.Text = L10n.Text("Пример: 9.9.9.9 или https://dns.quad9.net/dns-query. Для DoH с доменным именем также укажите IP: это исключает дополнительный запрос к системному DNS.");
            OverrideProvider.IsChecked = saved.NetworkPolicy.OverrideProviderSettings;
            BlockAds.IsChecked = saved.NetworkPolicy.BlockAdvertising;
            ProtocolFallbackToggle.IsChecked = saved.ProtocolFallback;
            // The Key is the bare domain, which RemoveDomain matches exactly. The label adds the
            // readable action.
            DomainRules.ItemsSource = saved.NetworkPolicy.Domains.Select(r => new RuleItem(r.Domain, r.Domain + " · " + ActionName(r.Action))).ToArray();
            // The Key keeps the full path for RemoveApplication, while the label shows only the
            // file name.
            ApplicationRules.ItemsSource = saved.NetworkPolicy.Applications.Select(r => new RuleItem(r.Path, Path.GetFileName(r.Path) + " · " + ActionName(r.Action))).ToArray();
            // The selected preset id is read before ItemsSource is replaced. FindIndex gives -1
            // for a missing or null id and Math.Max turns it into 0: with presets [A, B] and B
            // selected the index is 1, but if B was deleted it becomes 0.
            var selected = (PresetSelector.SelectedItem as PresetItem)?.Id;
            PresetSelector.ItemsSource = saved.Presets.Select(p => new PresetItem(p.Id, p.Name)).ToArray();
            PresetSelector.SelectedIndex = Math.Max(0, saved.Presets.FindIndex(p => p.Id == selected));
            CustomDnsPanel.IsVisible = saved.NetworkPolicy.Dns == DnsProfile.Custom;
            UpdateDnsDraftUi();
        }
        finally { updatingRouting = false; }
    }

    /// <summary>
    /// Any action other than Direct or Block is labelled as going through the VPN.
    /// </summary>
    private static string ActionName(RouteAction action) => action switch { RouteAction.Direct => L10n.Text("напрямую"), RouteAction.Block => L10n.Text("блокировать"), _ => L10n.Text("через VPN") };
    private bool CanEditPolicy()
    {
        // Edits are allowed only when no operation is busy, the window is not closing and the
        // engine is Disconnected or in Error. Otherwise the notice is shown and false is returned.
        if (!busy && !closing && engine.State is ConnectionState.Disconnected or ConnectionState.Error) return true;
        Notice.Text = L10n.Text("Остановите соединение перед изменением маршрутов или профиля.");
        return false;
    }

    private void SavePolicy(NetworkPolicy policy)
    {
        // Validate can throw ProfileException before anything is committed. Measurements are
        // cleared and the UI redrawn only when CommitPreferences reports success.
        if (CommitPreferences(saved with { NetworkPolicy = policy.Validate() })) { measurements.Clear(); UpdateRoutingUi(); }
    }

    private void AddDomain(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy()) return;
        try
        {
            // NormalizeDomain throws ProfileException on bad input, which is caught below. A
            // SelectedIndex of -1 (nothing selected) becomes 0, the first RouteAction.
            var rule = new DomainRoute(NetworkPolicy.NormalizeDomain(DomainInput.Text ?? ""), (RouteAction)Math.Max(0, DomainAction.SelectedIndex));
            // Any rule for the same domain is dropped before the new one is appended. Re-adding
            // example.com with a new action therefore replaces it and moves it to the end of the
            // list.
            SavePolicy(saved.NetworkPolicy with { Domains = saved.NetworkPolicy.Domains.Where(r => r.Domain != rule.Domain).Append(rule).ToList() });
            DomainInput.Text = "";
        }
        catch (ProfileException error) { Notice.Text = error.Message; }
    }

    private void RemoveDomain(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy() || DomainRules.SelectedItem is not RuleItem item) return;
        // Removes every rule whose domain equals the selected item's Key.
        SavePolicy(saved.NetworkPolicy with { Domains = saved.NetworkPolicy.Domains.Where(r => r.Domain != item.Key).ToList() });
    }

    /// <summary>
    /// When set, replaces the StorageProvider.OpenFilePickerAsync call. Returns the selected file path, or null when the selection is cancelled.
    /// </summary>
    internal Func<Task<string?>>? ApplicationPicker { get; set; }

    /// <summary>
    /// This is an async void event handler, so the catch-all below keeps picker failures from
    /// escaping. The path comes from ApplicationPicker when it is set, otherwise from the first
    /// file chosen in the storage picker. A file with no local path gives null and ends the
    /// handler.
    /// </summary>
    private async void AddApplication(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy()) return;
        try
        {
            var path = ApplicationPicker is { } picker ? await picker() : (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L10n.Text("Выбрать приложение"),
                AllowMultiple = false,
                FileTypeFilter = [new FilePickerFileType(L10n.Text(OperatingSystem.IsWindows() ? "Приложение Windows" : "Приложение Linux"))
                {
                    Patterns = [OperatingSystem.IsWindows() ? "*.exe" : "*"]
                }]
            })).FirstOrDefault()?.TryGetLocalPath();
            // CanEditPolicy is checked again because the connection state may have changed while
            // the picker was open.
            if (path is null || !CanEditPolicy()) return;
            var rule = new AppRoute(path, (RouteAction)Math.Max(0, ApplicationAction.SelectedIndex));
            // An existing rule for the same path, compared without regard to case, is replaced by
            // the new rule at the end of the list.
            SavePolicy(saved.NetworkPolicy with
            {
                Applications = saved.NetworkPolicy.Applications.Where(r => !r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Append(rule).ToList()
            });
        }
        catch (ProfileException error) { Notice.Text = error.Message; }
        catch { Notice.Text = L10n.Text("Не удалось выбрать приложение."); }
    }

    private void RemoveApplication(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy() || ApplicationRules.SelectedItem is not RuleItem item) return;
        // Removes by exact ordinal path match against the selected item's Key.
        SavePolicy(saved.NetworkPolicy with { Applications = saved.NetworkPolicy.Applications.Where(r => r.Path != item.Key).ToList() });
    }

    /// <summary>
    /// Ignores selection changes made by UpdateRoutingUi and any that arrive while CustomDnsPanel
    /// is null.
    /// </summary>
    private void DnsSelectionChanged(object? sender, SelectionChangedEventArgs e) { if (!updatingRouting && CustomDnsPanel is not null) UpdateDnsDraftUi(); }
    private void DnsAdvertisingChanged(object? sender, RoutedEventArgs e) { if (!updatingRouting && DnsStatus is not null) UpdateDnsDraftUi(); }

    private void UpdateDnsDraftUi()
    {
        // This check reads the draft selection, not the saved profile.
        CustomDnsPanel.IsVisible = DnsSelector.SelectedIndex == (int)DnsProfile.Custom;
        // When ad blocking is checked, the DNS choice and the custom fields are disabled, because
        // the status text says AdGuard DNS is used instead.
        DnsSelector.IsEnabled = !BlockAds.IsChecked.GetValueOrDefault();
        CustomDnsPanel.IsEnabled = !BlockAds.IsChecked.GetValueOrDefault();
        DnsStatus.Text = L10n.Text(BlockAds.IsChecked.GetValueOrDefault()
            ? "Блокировка рекламы использует AdGuard DNS вместо выбранного сервера."
            : "Обычный DNS не шифруется сам по себе. DoH шифрует запросы. DNS браузера и прямые маршруты могут работать отдельно.");
    }

    private void SaveRoutingOverrides(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy()) return;
        // Commits only the override flag. The other policy fields stay as saved.
        SavePolicy(saved.NetworkPolicy with { OverrideProviderSettings = OverrideProvider.IsChecked.GetValueOrDefault() });
    }

    private void SaveHealthEndpoints(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy()) return;
        try
        {
            // Splitting on both '\n' and '\r' with RemoveEmptyEntries handles CRLF text:
            // "a\r\n\r\nb" gives ["a", "b"]. Limits on count and format are left to Validate,
            // whose ProfileException is shown in Notice.
            var raw = HealthEndpointsInput.Text ?? "";
            SavePolicy(saved.NetworkPolicy with
            {
                HealthCheckUrls = raw.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            });
        }
        catch (ProfileException error) { Notice.Text = error.Message; }
    }

    private void SaveDnsPolicy(object? sender, RoutedEventArgs e)
    {
        // The refusal message is copied into DnsStatus so it appears next to the DNS controls too.
        if (!CanEditPolicy()) { DnsStatus.Text = Notice.Text; return; }
        try
        {
            // CustomDnsHost is set to null so that from now on the host lives only in
            // CustomDnsAddress. This method commits directly, instead of calling SavePolicy, so it
            // can set DnsStatus for both success and failure.
            var updated = (saved.NetworkPolicy with
            {
                Dns = (DnsProfile)Math.Max(0, DnsSelector.SelectedIndex),
                CustomDnsAddress = CustomDnsHost.Text,
                CustomDnsIp = CustomDnsIp.Text,
                CustomDnsHost = null,
                BlockAdvertising = BlockAds.IsChecked.GetValueOrDefault()
            }).Validate();
            if (CommitPreferences(saved with { NetworkPolicy = updated }))
            {
                measurements.Clear();
                UpdateRoutingUi();
                DnsStatus.Text = L10n.Text("DNS сохранён. Он будет применён при следующем подключении; остальные правила подписки сохранены.");
            }
            else DnsStatus.Text = Notice.Text;
        }
        catch (ProfileException error) { Notice.Text = DnsStatus.Text = error.Message; }
    }

    private void ProtocolFallbackChanged(object? sender, RoutedEventArgs e)
    {
        // Not gated by CanEditPolicy. The flag is read from `saved` by ConnectConfiguredAsync at
        // its next call.
        if (!loading && !updatingRouting) CommitPreferences(saved with { ProtocolFallback = ProtocolFallbackToggle.IsChecked.GetValueOrDefault() });
    }

    private void SavePreset(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy()) return;
        // A null result from NormalizeName means no usable name, and the handler stops with a
        // prompt.
        var name = SubscriptionMetadata.NormalizeName(PresetName.Text);
        if (name is null) { Notice.Text = L10n.Text("Введите название профиля."); return; }
        // Names match without regard to case, so saving under an existing name overwrites that
        // preset and keeps its Id.
        var existing = saved.Presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // The 12-preset cap applies only to new names. Overwriting an existing preset is always
        // allowed.
        if (existing is null && saved.Presets.Count >= 12) { Notice.Text = L10n.Text("Можно сохранить до 12 профилей."); return; }
        // Takes a snapshot of the current mode, LAN bypass, automatic selection, validated policy,
        // subscription and server. A new Id is a GUID in "N" form: 32 hex digits without hyphens.
        var preset = new ConnectionPreset(existing?.Id ?? Guid.NewGuid().ToString("N"), name, saved.Mode, saved.BypassLan, saved.AutomaticSelection, saved.NetworkPolicy.Validate(), saved.ActiveSubscriptionId, saved.SelectedId);
        if (CommitPreferences(saved with { Presets = saved.Presets.Where(p => p.Id != preset.Id).Append(preset).ToList() }))
        {
            UpdateRoutingUi(); Notice.Text = L10n.Text("Профиль сохранён.");
        }
    }

    private void ApplyPreset(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy() || PresetSelector.SelectedItem is not PresetItem item) return;
        var p = saved.Presets.First(x => x.Id == item.Id);
        SavedState updated;
        try
        {
            // The preset's subscription is selected first, so the server check below runs against
            // that subscription's servers.
            updated = p.SubscriptionId is null ? saved : SubscriptionLibrary.Select(saved, p.SubscriptionId);
            // A missing server aborts with a message and nothing is committed. A null ServerId
            // keeps the current selection.
            if (p.ServerId is not null && updated.Servers.All(s => s.Id != p.ServerId))
                throw new ProfileException(L10n.Text("Сервер профиля больше не доступен. Сохраните профиль заново."));
            updated = updated with
            {
                SelectedId = p.ServerId ?? updated.SelectedId,
                Mode = p.Mode,
                BypassLan = p.BypassLan,
                AutomaticSelection = p.AutomaticSelection,
                NetworkPolicy = p.Policy.Validate()
            };
        }
        catch (ProfileException error) { Notice.Text = error.Message; return; }
        if (CommitPreferences(updated))
        {
            migrationCancellation?.Cancel();
            // The subscription controls and the BypassLan checkbox are refreshed from the newly
            // committed state, because the selected subscription and the bypass setting may have
            // changed.
            measurements.Clear(); SyncSubscriptionControls(); BypassLan.IsChecked = saved.BypassLan;
            UpdateRoutingUi(); RefreshUi(); Notice.Text = L10n.Text("Профиль применён. Можно подключаться.");
        }
    }

    private void DeletePreset(object? sender, RoutedEventArgs e)
    {
        if (!CanEditPolicy() || PresetSelector.SelectedItem is not PresetItem item) return;
        if (CommitPreferences(saved with { Presets = saved.Presets.Where(p => p.Id != item.Id).ToList() })) UpdateRoutingUi();
    }
    private async Task ConnectConfiguredAsync(ServerProfile profile, bool fullTun, bool bypassLan, CancellationToken token, bool systemProxy = false)
    {
        engine.Configure(saved.NetworkPolicy);
        // Makes a single attempt with the caller's token when fallback is off or the profile is
        // Xray JSON or automatic.
        if (!saved.ProtocolFallback || profile.IsXrayJson || profile.IsAutomatic)
        { await engine.ConnectAsync(profile, fullTun, bypassLan, token, systemProxy); return; }
        // Automatic groups are flattened into their members. Candidates must share the requested
        // two-letter country (not "UN") and use a different protocol, with one per protocol and at
        // most two. For DE/vless with DE/trojan, DE/trojan2 and DE/ss present, the order is vless,
        // trojan, ss.
        ServerProfile[] alternatives = saved.Servers.SelectMany(p => p.IsAutomatic ? p.Members : [p])
            .Where(p => !p.IsXrayJson && p.Id != profile.Id && p.CountryCode == profile.CountryCode && profile.CountryCode.Length == 2 && profile.CountryCode != "UN" && p.Protocol != profile.Protocol)
            .DistinctBy(p => p.Protocol).Take(2).ToArray();
        ServerProfile[] order = [profile, .. alternatives];
        foreach (var candidate in order)
        {
            token.ThrowIfCancellationRequested();
            // Each attempt gets its own 30-second limit, linked to the caller's token so that
            // outside cancellation still stops it.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(token); attempt.CancelAfter(TimeSpan.FromSeconds(30));
            // activeProfile is set before each attempt so it names the candidate being tried. The
            // check after success turns a caller cancellation that arrived during the connect into
            // an exception.
            try { activeProfile = candidate; await engine.ConnectAsync(candidate, fullTun, bypassLan, attempt.Token, systemProxy); token.ThrowIfCancellationRequested(); return; }
            // A cancelled attempt must not expose partially installed TUN routes while the next protocol is tested.
            catch (Exception error) when (error is ProfileException or OperationCanceledException) { token.ThrowIfCancellationRequested(); await engine.DisconnectAsync(); }
        }
        // After every candidate fails, activeProfile goes back to the requested profile.
        // Exceptions other than ProfileException or cancellation leave the loop at once, without a
        // disconnect.
        activeProfile = profile;
        throw new ProfileException(L10n.Text("Серверы доступных протоколов не ответили. Выберите другую страну."));
    }

    internal bool IsUpdatingSubscription => refreshingSubscription;

    private void InitializeSubscriptionUpdates()
    {
        // The labels are matched to SubscriptionUpdates.Intervals by position, as
        // SyncSubscriptionControls and SubscriptionIntervalChanged show.
        SubscriptionInterval.ItemsSource = new[]
        {
            L10n.Text("Выключено"), L10n.Text("Раз в 24 часа"), L10n.Text("Раз в 12 часов"),
            L10n.Text("Раз в 6 часов"), L10n.Text("Раз в 3 часа"), L10n.Text("Каждый час")
        };
        SyncSubscriptionControls();
        // The timer runs at Background priority. It starts only when the window opens, with one
        // immediate pass.
        subscriptionTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Background, (_, _) => ProcessSubscriptionSchedule());
        Opened += (_, _) => { subscriptionTimer.Start(); ProcessSubscriptionSchedule(); };
    }

    private void SyncSubscriptionControls()
    {
        settingSubscriptionControls = true;
        try
        {
            // IndexOf returns -1 when the saved hours are not one of the listed intervals, which
            // leaves no item selected.
            SubscriptionInterval.SelectedIndex = Array.IndexOf(SubscriptionUpdates.Intervals, saved.SubscriptionUpdateHours);
            SubscriptionOnConnect.IsChecked = saved.UpdateSubscriptionOnConnect;
        }
        finally { settingSubscriptionControls = false; }
    }

    private void SubscriptionIntervalChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (loading || settingSubscriptionControls || SubscriptionInterval.SelectedIndex < 0) return;
        // An interval of 0 also drops any pending after-connect refresh and cancels the running
        // update. The schedule is then rechecked at once.
        saved = saved with { SubscriptionUpdateHours = SubscriptionUpdates.Intervals[SubscriptionInterval.SelectedIndex] };
        if (saved.SubscriptionUpdateHours == 0)
        {
            pendingConnectionRefresh = false;
            CancelSubscriptionUpdate();
        }
        TrySave();
        UpdateSubscriptionStatus();
        ProcessSubscriptionSchedule();
    }

    private void SubscriptionOnConnectChanged(object? sender, RoutedEventArgs e)
    {
        if (loading || settingSubscriptionControls) return;
        saved = saved with { UpdateSubscriptionOnConnect = SubscriptionOnConnect.IsChecked.GetValueOrDefault() };
        TrySave();
        UpdateSubscriptionStatus();
    }

    private void ProcessSubscriptionSchedule()
    {
        // Skipped entirely while loading, closing, suspended, busy or resuming.
        if (loading || closing || suspended || busy || resuming) return;
        UpdateSubscriptionStatus();
        // The pending after-connect flag is used only once, when the engine reports Connected. If
        // that refresh is not due, the normal scheduled check runs instead.
        if (pendingConnectionRefresh && engine.State == ConnectionState.Connected)
        {
            pendingConnectionRefresh = false;
            if (SubscriptionUpdates.IsDue(saved, SubscriptionRefreshReason.Connected, SubscriptionClock()))
            { CheckSubscriptionUpdatesAsync(true); return; }
        }
        CheckSubscriptionUpdatesAsync();
    }

    internal Task CheckSubscriptionUpdatesAsync(bool afterConnection = false)
        => StartSubscriptionRefresh(afterConnection ? SubscriptionRefreshReason.Connected : SubscriptionRefreshReason.Scheduled);

    private Task StartSubscriptionRefresh(SubscriptionRefreshReason reason)
    {
        // While a refresh is running, callers get the same in-flight task rather than starting a
        // second one.
        if (closing || suspended || busy || resuming) return Task.CompletedTask;
        if (refreshingSubscription) return subscriptionOperation ?? Task.CompletedTask;
        if (!SubscriptionUpdates.IsDue(saved, reason, SubscriptionClock()))
        {
            // Only manual requests explain a refusal. A future retry time is shown in local time
            // as dd.MM HH:mm, and otherwise the user is asked to wait a few seconds.
            if (reason == SubscriptionRefreshReason.Manual)
            {
                refreshMessage = saved.SubscriptionRetryAt is { } retryAt && retryAt > SubscriptionClock()
                    ? L10n.Format("Повторное обновление доступно после {0:dd.MM HH:mm}.", retryAt.ToLocalTime())
                    : L10n.Text("Подождите несколько секунд перед следующей проверкой.");
                UpdateSubscriptionStatus();
            }
            return Task.CompletedTask;
        }
        subscriptionOperation = RefreshSavedSubscriptionAsync();
        return subscriptionOperation;
    }
}
