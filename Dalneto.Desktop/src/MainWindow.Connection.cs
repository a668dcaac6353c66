/*
 * Runs the connection side of the main window: the power button, the server test, the entry points
 * for subscription import, window closing, branding, and native notifications and hotkeys. User
 * handlers check shared flags (busy, closing, probing, automaticCheck, resuming, suspended,
 * switching, connectingRequest). They either cancel the running work through its
 * CancellationTokenSource or start a task stored in activeOperation, which OnClosing later awaits.
 * Engine updates arrive through UpdateConnection, which restyles the card and ends with SetBusy.
 * SetBusy rebuilds every control's enabled state, label and accessible name from those flags and
 * engine.State, so each flag change has to be followed by a SetBusy call.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Controls.Documents;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Recomputes the whole control surface from the busy argument, the shared flags and
    /// engine.State. UpdateConnection calls it with the current busy value just to refresh the
    /// controls.
    /// </summary>
    void SetBusy(bool value)
    {
        // While a resume is running and the engine has not yet reported Connected, both headlines
        // show the restoring text instead of the raw engine state.
        var recovering = resuming && engine.State != ConnectionState.Connected;
        TopState.Text = recovering ? L10n.Text("Восстанавливаем…") : engine.State switch
        {
            ConnectionState.Connected => L10n.Text("Подключено"),
            ConnectionState.Connecting => L10n.Text("Подключение"),
            ConnectionState.Disconnecting => L10n.Text("Отключение"),
            ConnectionState.Error => L10n.Text("Нет соединения"),
            _ => L10n.Text("Не подключено")
        };
        ConnectionHeadline.Text = recovering ? L10n.Text("Восстанавливаем…")
            : engine.State == ConnectionState.Connected ? L10n.Text("Подключено")
            : engine.State == ConnectionState.Connecting ? L10n.Text("Подключаемся…") : L10n.Text("Не подключено");
        StateDot.Classes.Set("connecting", recovering || engine.State == ConnectionState.Connecting);
        // The tray is notified only when busy actually flips, so the repeated SetBusy(busy) calls
        // from UpdateConnection do not fire the event again.
        if (busy != value) { busy = value; TrayServersChanged?.Invoke(); }
        ManualSelectionButton.Content = L10n.Text("Вручную");
        ManualSelectionButton.IsVisible = saved.AutomaticSelection;
        ManualSelectionButton.IsEnabled = !value;
        FavoriteButton.IsEnabled = !value && saved.Servers.Count > 0;
        // Stays enabled during an automatic check even when busy, because the button then acts as
        // the stop control.
        AutoSelectButton.IsEnabled = automaticCheck || FavoriteButton.IsEnabled;
        AutoSelectButton.Content = automaticCheck ? L10n.Text("Остановить") : L10n.Text("Автовыбор");
        AutoSelectButton.Classes.Set("selected", saved.AutomaticSelection);
        // Enabled while probing regardless of busy, so the cancel label it shows can be clicked.
        CheckAllButton.IsEnabled = probing || (!value && saved.Servers.Count > 0);
        UpdateWelvifenHome();
        CheckAllButton.Content = probing ? L10n.Text("Отменить проверку") : L10n.Text("Проверить пинг");
        ModalImportButton.IsEnabled = PasteButton.IsEnabled = !value;
        ModalCancel.Content = value ? L10n.Text("Отменить") : L10n.Text("Закрыть");
        // Idle means Disconnected or Error. Configuration controls need idle and not busy, while
        // import, the server list and the mode buttons are also allowed while Connected.
        var idle = engine.State is ConnectionState.Disconnected or ConnectionState.Error;
        bool canConfigure = !value && idle;
        ImportButton.IsEnabled = !value && !refreshingSubscription && (idle || engine.State == ConnectionState.Connected);
        SubscriptionInput.IsEnabled = ImportButton.IsEnabled;
        RefreshButton.IsEnabled = !value && saved.SubscriptionUrl != null;
        RefreshButton.Content = refreshingSubscription ? L10n.Text("Отменить обновление") : L10n.Text("↻  Обновить подписку");
        TestButton.IsEnabled = probing || (canConfigure && Selected is not null);
        TestButton.Content = probing ? L10n.Text("Отменить проверку") : L10n.Text("Проверить сервер");
        ServersList.IsEnabled = !value && (idle || engine.State == ConnectionState.Connected);
        ServerSearch.IsEnabled = !closing;
        TunModeButton.IsEnabled = ProxyModeButton.IsEnabled = !value && (idle || engine.State == ConnectionState.Connected);
        BypassLan.IsEnabled = canConfigure && Selected is { IsXrayJson: false };
        AdminButton.IsEnabled = canConfigure;
        // Enabled in every state that ToggleConnection can cancel, even while busy; otherwise only
        // when the engine is idle or connected.
        PowerButton.IsEnabled = automaticCheck || connectingRequest || resuming || suspended || switching || engine.State == ConnectionState.Connecting || (!value && (idle || engine.State == ConnectionState.Connected));
        ConnectionProgress.IsVisible = value || engine.State == ConnectionState.Connecting;
        ConnectionProgress.IsIndeterminate = !saved.ReducedMotion;
        // The accessible-name assignments run in order, and later ones override earlier ones. For
        // example, with resuming and automaticCheck both true, the final name is the cancel-check
        // text.
        if (!value && !resuming && !suspended && !switching && !connectingRequest)
            AutomationProperties.SetName(PowerButton, engine.State == ConnectionState.Connected ? L10n.Text("Отключиться") : saved.Servers.Count == 0 ? L10n.Text("Добавить подписку")
                : L10n.Text("Подключиться"));
        if (resuming || suspended)
            AutomationProperties.SetName(PowerButton, L10n.Text("Остановить восстановление"));
        if (switching)
            AutomationProperties.SetName(PowerButton, L10n.Text("Отменить переключение"));
        if (automaticCheck)
            AutomationProperties.SetName(PowerButton, L10n.Text("Отменить проверку"));
        UpdateSubscriptionStatus();
        // A lost connection flagged by UpdateConnection is recovered only once the busy phase
        // ends. It is posted at background priority so it runs after the current handler returns
        // instead of inside it.
        if (!value && pendingConnectionRecovery)
            Dispatcher.UIThread.Post(RecoverLostConnection, DispatcherPriority.Background);
    }

    /// <summary>
    /// If saving fails, the error is recorded and shown in Notice, while the in-memory saved record
    /// keeps the new values.
    /// </summary>
    void TrySave()
    {
        try { store.Save(saved); }
        catch (Exception ex)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.ProfileFailure, ex);
            Notice.Text = L10n.Text("Не удалось сохранить настройки в профиле Windows.");
        }
    }
    /// <summary>
    /// Empty input opens the add-subscription dialog instead of importing. Otherwise the import
    /// task is kept in activeOperation so closing can wait for it.
    /// </summary>
    async void ImportSubscription(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (busy || closing) return;
        if (string.IsNullOrWhiteSpace(SubscriptionInput.Text))
        {
            AddSubscriptionDialog(s, e);
            return;
        }
        activeOperation = ImportAsync(SubscriptionInput.Text ?? "");
        await activeOperation;
    }
    void RefreshSubscription(object? s, Avalonia.Interactivity.RoutedEventArgs e) => RefreshCurrentSubscription(s, e);
    /// <summary>
    /// Cancels whatever actionCancellation holds at the moment; connect, test, automatic check and
    /// import all share this field.
    /// </summary>
    void CancelImport(object? s, Avalonia.Interactivity.RoutedEventArgs e) => actionCancellation?.Cancel();

    /// <summary>
    /// The power button doubles as a cancel button. The checks run in priority order: automatic
    /// check, then resume or suspend, then a pending connect or switch, and only then a real
    /// connect or disconnect. Each cancel branch returns without starting new work.
    /// </summary>
    async void ToggleConnection(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (closing) return;
        if (automaticCheck)
        {
            actionCancellation?.Cancel();
            return;
        }
        if (resuming || suspended)
        {
            wantsConnection = false;
            resumeCancellation?.Cancel();
            actionCancellation?.Cancel();
            return;
        }
        // Clearing wantsConnection matters because ToggleConnectionAsync checks it after
        // ConnectConfiguredAsync returns and tears down a connection that completed anyway.
        if (connectingRequest || switching || engine.State == ConnectionState.Connecting)
        {
            wantsConnection = false;
            actionCancellation?.Cancel();
            recoveryCancellation?.Cancel();
            return;
        }
        // Clicks are ignored while other work holds busy or while the engine is already
        // disconnecting.
        if (busy || engine.State == ConnectionState.Disconnecting) return;
        activeOperation = ToggleConnectionAsync();
        await activeOperation;
    }

    /// <summary>
    /// When not connected, a missing selection opens the add-subscription dialog and a disallowed
    /// mode aborts before anything is recorded. When connected, it disconnects. Otherwise it
    /// resolves the selected profile, remembers it as activeProfile with activeMode, and connects
    /// with the tun, LAN-bypass and proxy flags taken from saved.
    /// </summary>
    async Task ToggleConnectionAsync()
    {
        if (engine.State != ConnectionState.Connected)
        {
            if (Selected is null)
            {
                AddSubscriptionDialog(null, new());
                return;
            }
            if (!ModeAllowed(saved.Mode)) return;
        }
        DiagnosticJournal.Current.Record(engine.State == ConnectionState.Connected ? DiagnosticCode.UserDisconnectIntent : DiagnosticCode.UserConnectIntent, component: DiagnosticComponent.Desktop);
        // Set before SetBusy so that SetBusy keeps the power button enabled as a cancel control
        // during the connect.
        connectingRequest = engine.State != ConnectionState.Connected;
        actionCancellation = new CancellationTokenSource();
        SetBusy(true);
        if (connectingRequest) AutomationProperties.SetName(PowerButton, L10n.Text("Отменить"));
        try
        {
            if (engine.State == ConnectionState.Connected) { wantsConnection = false; await engine.DisconnectAsync(); return; }
            wantsConnection = true;
            activeProfile = await ResolveAsync(Selected!, actionCancellation.Token);
            activeMode = saved.Mode;
            await ConnectConfiguredAsync(activeProfile, saved.Mode == ConnectionMode.Tun, saved.BypassLan, actionCancellation.Token, saved.Mode == ConnectionMode.Proxy);
            // Covers a cancel that arrives after the connect finished without throwing: the new
            // connection is dropped right away.
            if (!wantsConnection || actionCancellation.IsCancellationRequested) await engine.DisconnectAsync();
        }
        catch (ProfileException ex) { DiagnosticJournal.Current.Record(DiagnosticCode.UserFailure, ex, component: DiagnosticComponent.Desktop); Notice.Text = ex.Message; }
        catch (Exception ex) { DiagnosticJournal.Current.Record(ex is OperationCanceledException ? DiagnosticCode.UserCancel : DiagnosticCode.UserFailure, ex, component: DiagnosticComponent.Desktop); Notice.Text = ex is OperationCanceledException ? L10n.Text("Подключение отменено.") : L10n.Text("Не удалось завершить операцию. Попробуйте другой сервер."); }
        finally { actionCancellation.Dispose(); actionCancellation = null; connectingRequest = false; SetBusy(false); }
    }

    /// <summary>
    /// Handles each engine state update: it records the journal entry, updates styling and timers,
    /// and may flag recovery or a subscription refresh.
    /// </summary>
    void UpdateConnection(ConnectionUpdate update)
    {
        // An Error that follows a live connection marks the connection as lost. SetBusy at the end
        // of this method posts the recovery once nothing is busy.
        if (update.State == ConnectionState.Error && wasConnected) pendingConnectionRecovery = true;
        if (update.State is ConnectionState.Disconnected or ConnectionState.Connected or ConnectionState.Error)
            DiagnosticJournal.Current.Record(update.State == ConnectionState.Connected ? DiagnosticCode.ConnectionReady : update.State == ConnectionState.Error ? DiagnosticCode.UserFailure : DiagnosticCode.ConnectionClosed, component: DiagnosticComponent.Desktop);
        // During a server switch, engine messages are kept out of Notice so they do not overwrite
        // the switch progress text.
        if (!switching) Notice.Text = update.Message;
        bool connected = update.State == ConnectionState.Connected, connecting = update.State == ConnectionState.Connecting;
        // Only the transition into Connected schedules the subscription refresh, so repeated
        // Connected updates trigger it once.
        if (connected && !wasConnected)
        {
            pendingConnectionRefresh = true;
            Dispatcher.UIThread.Post(ProcessSubscriptionSchedule, DispatcherPriority.Background);
        }
        // Updated only after the comparisons above, so every check in this call sees the previous
        // update's state.
        wasConnected = connected;
        StateDot.Classes.Set("connected", connected);
        StateDot.Classes.Set("connecting", connecting);
        ConnectionCard.Classes.Set("connected", connected);
        PowerButton.Classes.Set("connected", connected);
        PowerGlow.Opacity = connected ? 1 : 0;
        StatusPill.Classes.Set("connected", connected);
        // Shows the profile actually in use while connected, and the current selection otherwise.
        ConnectionDescription.SourceText = (connected ? activeProfile : Selected)?.DisplayName ?? L10n.Text("Добавьте подписку для подключения");
        UpdateConnectionFlag();
        AutomationProperties.SetName(PowerButton, switching ? L10n.Text("Отменить переключение") : connected ? L10n.Text("Отключить") : connecting ? L10n.Text("Отменить")
            : L10n.Text("Подключиться"));
        // The stopwatch keeps running across repeated Connected updates. It is reset only when
        // neither connected nor connecting, so a Connecting update does not clear the elapsed
        // time.
        if (connected)
        {
            if (!connectedTime.IsRunning) connectedTime.Start();
            LatencyText.Text = L10n.Format("{0} мс", engine.LatencyMs);
        }
        else if (!connecting)
        {
            connectedTime.Reset();
            ElapsedText.Text = "00:00:00"; LatencyText.Text = L10n.Text("— мс");
        }
        ServerHint.Text = connected ? L10n.Text("Нажмите на страну, чтобы сменить маршрут") : L10n.Text("Доступные локации вашей подписки");
        SetBusy(busy);
    }

    /// <summary>
    /// A second click during a probe cancels it instead of starting another one.
    /// </summary>
    async void TestServer(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (probing) { actionCancellation?.Cancel(); return; }
        if (busy || closing || Selected is null) return;
        activeOperation = TestServerAsync(Selected);
        await activeOperation;
    }

    /// <summary>
    /// Checks the server with a separate probe from CreateProbe, which is disposed on exit, so the
    /// main engine is not touched. The connect flags are all false, meaning no tun, no LAN bypass
    /// and no proxy mode, and the latency is read from the probe.
    /// </summary>
    async Task TestServerAsync(ServerProfile selected)
    {
        probing = true;
        actionCancellation = new CancellationTokenSource();
        SetBusy(true);
        Notice.Text = L10n.Text("Проверяем выбранный сервер…");
        try
        {
            await using var probe = CreateProbe();
            // Resolution runs under the same token, so cancelling during resolution also ends up
            // in the cancelled branch.
            selected = await ResolveAsync(selected, actionCancellation.Token);
            await probe.ConnectAsync(selected, false, false, actionCancellation.Token, false);
            LatencyText.Text = L10n.Format("{0} мс", probe.LatencyMs); Notice.Text = L10n.Format("Сервер отвечает. Пинг: {0} мс.", probe.LatencyMs);
        }
        catch (ProfileException ex) { Notice.Text = ex.Message; }
        catch (OperationCanceledException) { Notice.Text = L10n.Text("Проверка отменена."); }
        catch { Notice.Text = L10n.Text("Проверить сервер не удалось."); }
        finally { actionCancellation.Dispose(); actionCancellation = null; probing = false; SetBusy(false); }
    }

    /// <summary>
    /// The loading guard stops writes while the checkboxes are being filled from saved.
    /// </summary>
    void BypassChanged(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loading) return;
        saved = saved with { BypassLan = BypassLan.IsChecked == true };
        TrySave();
    }

    void MotionChanged(object? s, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loading) return;
        saved = saved with { ReducedMotion = ReducedMotion.IsChecked == true };
        // Switches the window style class as well as the progress bar, so the change takes effect
        // without a restart.
        Classes.Set("reduced-motion", saved.ReducedMotion);
        ConnectionProgress.IsIndeterminate = !saved.ReducedMotion;
        TrySave();
    }

    /// <summary>
    /// Hours come from TotalHours and are not wrapped at 24; for example, 26h 5m 7s gives
    /// "26:05:07". A negative span is clamped and gives "00:00:00".
    /// </summary>
    internal static string FormatElapsed(TimeSpan value)
    {
        if (value < TimeSpan.Zero) value = TimeSpan.Zero;
        return $"{(int)value.TotalHours:00}:{value.Minutes:00}:{value.Seconds:00}";
    }

    /// <summary>
    /// The first close request is always cancelled. With the tray available, close-to-tray on and
    /// no quit requested, the window just hides. Otherwise it cancels and stops all work, awaits
    /// it, disposes the engine, then sets allowClose and calls Close again, which the first check
    /// lets through.
    /// </summary>
    async void OnClosing(object? s, Avalonia.Controls.WindowClosingEventArgs e)
    {
        if (allowClose) return;
        e.Cancel = true;
        // Further close requests during shutdown are ignored.
        if (closing) return;
        if (trayAvailable && saved.CloseToTray && !quitRequested)
        {
            Hide();
            return;
        }
        closing = true;
        automaticReportTimer?.Stop();
        automaticReportCancellation?.Cancel();
        wantsConnection = false;
        // Everything is cancelled before the awaits below, so the awaited operations can finish
        // promptly.
        trafficCancellation.Cancel(); inspectionCancellation?.Cancel(); updateCancellation?.Cancel(); migrationCancellation?.Cancel(); reportCancellation?.Cancel(); resumeCancellation?.Cancel(); powerNotifications?.Dispose(); windowsIntegration?.Dispose(); actionCancellation?.Cancel(); recoveryCancellation?.Cancel();
        timer.Stop(); automaticTimer?.Stop(); guardTimer?.Stop(); networkTimer?.Stop(); subscriptionTimer?.Stop();
        CancelSubscriptionUpdate();
        // Failures of the awaited operations are swallowed so the engine is still disposed. The
        // inner finally closes the window even if DisposeAsync throws.
        try
        {
            if (activeOperation != null) await activeOperation;
            if (powerOperation != null) await powerOperation;
            if (subscriptionOperation != null) await subscriptionOperation;
        }
        catch
        {
        }
        finally { try { await engine.DisposeAsync(); } finally { allowClose = true; Close(); } }
    }

    /// <summary>
    /// Keeps the default wordmark only for the built-in identity with its default name and no logo.
    /// Any other identity gets a wrapped text name capped at 120 wide, and, if a logo is present,
    /// an image decoded from base64 PNG data.
    /// </summary>
    void InitializeBranding()
    {
        var brand = ProductIdentity.Current;
        Title = brand.Name;
        if (brand.AppId == ProductIdentity.BuiltInAppId && brand.Name == "Welvifen"
            && brand.LogoPng is null) return;
        BrandName.IsVisible = true;
        DefaultBrandWordmark.IsVisible = false;
        BrandName.Text = brand.Name;
        BrandName.FontSize = 17;
        BrandName.LetterSpacing = 0;
        BrandName.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        BrandName.MaxWidth = 120;
        if (brand.LogoPng is not null)
        {
            using var stream = new System.IO.MemoryStream(Convert.FromBase64String(brand.LogoPng));
            BrandImage.Source = new Avalonia.Media.Imaging.Bitmap(stream);
            BrandImage.IsVisible = true; DefaultBrandIcon.IsVisible = false;
        }
        RestoreBrandColors();
    }

    /// <summary>
    /// Brand colours apply only to a non-built-in identity when the user has not chosen a palette.
    /// Accent and hover share the same colour.
    /// </summary>
    void RestoreBrandColors()
    {
        var brand = ProductIdentity.Current;
        if (brand.AppId == ProductIdentity.BuiltInAppId || saved.Palette != default)
            return;
        var accent = Avalonia.Media.Color.Parse(brand.Accent);
        Resources["DalnetoAccent"] = new Avalonia.Media.SolidColorBrush(accent);
        Resources["DalnetoAccentHover"] = new Avalonia.Media.SolidColorBrush(accent);
        // Text on the accent is picked by weighted brightness. For example, (200,200,200) gives
        // 200 > 155, so the text is black; pure blue (0,0,255) gives about 29, so the text is
        // white.
        Resources["DalnetoOnAccent"] = new Avalonia.Media.SolidColorBrush(
            0.299 * accent.R + 0.587 * accent.G + 0.114 * accent.B > 155 ? Colors.Black : Colors.White);
    }

    /// <summary>
    /// Takes the wanted enabled state and returns whether registration succeeded. It stays null
    /// until the Windows integration is created, so on Linux it is never set.
    /// </summary>
    internal Func<bool, bool>? HotkeyRegistration { get; set; }
    internal Func<string, string, bool>? NotificationSink { get; set; }

    void InitializeConvenience()
    {
        NotifySubscriptionToggle.IsChecked = saved.NotifySubscription;
        NotifyDaysInput.Value = saved.NotifyDays;
        NotifyTrafficInput.Value = saved.NotifyTrafficPercent;
        HotkeysToggle.IsChecked = saved.GlobalHotkey;
    }

    /// <summary>
    /// On Linux, hotkeys are disabled and notifications go through an external desktop notification
    /// command, reporting false on failure. Otherwise the Windows integration is created on the
    /// first Opened that finds none.
    /// </summary>
    void InitializeNativeIntegration()
    {
        if (OperatingSystem.IsLinux())
        {
            HotkeysToggle.IsEnabled = false;
            ToolTip.SetTip(HotkeysToggle, "Глобальные сочетания доступны в Windows. В окне работают Ctrl+F и Ctrl+D.");
            NotificationSink = (title, text) =>
            {
                try { LinuxPlatform.Run("notify-send", ["--app-name=Welvifen", title, text]); return true; }
                catch { return false; }
            };
            Opened += (_, _) => CheckSubscriptionNotifications();
            return;
        }
        Opened += (_, _) =>
        {
            // Opened is raised again each time the window comes back from the tray: one
            // integration holds the hotkeys and the tray icon.
            if (windowsIntegration != null) return;
            try
            {
                windowsIntegration = new Services.WindowsIntegration(
                    this,
                    () =>
                    {
                        // The hotkey only brings the window forward while a modal is open, instead
                        // of toggling the connection behind it.
                        if (ModalOverlay.IsVisible) { Show(); Activate(); }
                        else ToggleConnection(null, new());
                    },
                    () => { Show(); Activate(); },
                    () => Dispatcher.UIThread.Post(RefreshAccessibility));
                HighContrastDetector = Services.WindowsIntegration.IsHighContrast;
                HotkeyRegistration = windowsIntegration.SetHotkeys;
                NotificationSink = windowsIntegration.Notify;
                // A saved hotkey preference that cannot be registered only produces a notice; the
                // preference itself stays on.
                if (saved.GlobalHotkey && !windowsIntegration.SetHotkeys(true))
                    Notice.Text = L10n.Text("Горячие клавиши заняты другим приложением. Измените его настройки или отключите сочетания в Dalneto.");
                RefreshAccessibility();
                CheckSubscriptionNotifications();
            }
            catch
            {
                // If the constructor throws, windowsIntegration stays null and the next Opened
                // tries again.
                Notice.Text = L10n.Text("Системные уведомления и горячие клавиши недоступны.");
            }
        };
    }

    /// <summary>
    /// Registers first and persists second. If persisting fails, the registration is rolled back,
    /// and any failure resets the toggle with loading set so this handler is not re-entered.
    /// </summary>
    void HotkeysChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loading) return;
        var enabled = HotkeysToggle.IsChecked == true;
        try
        {
            if (HotkeyRegistration?.Invoke(enabled) != true)
                throw new InvalidOperationException();
            if (!CommitPreferences(saved with { GlobalHotkey = enabled }))
            {
                HotkeyRegistration?.Invoke(!enabled);
                throw new InvalidOperationException();
            }
        }
        catch
        {
            loading = true;
            HotkeysToggle.IsChecked = saved.GlobalHotkey;
            loading = false;
            Notice.Text = L10n.Text("Не удалось назначить сочетания Ctrl+Alt+L и Ctrl+Alt+W. Они могут быть заняты.");
        }
    }

    /// <summary>
    /// The notification check runs only after the new preferences were committed.
    /// </summary>
    void SaveNotificationPreferences(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var candidate = saved with
        {
            NotifySubscription = NotifySubscriptionToggle.IsChecked == true,
            NotifyDays = NotifyDaysInput.Value,
            NotifyTrafficPercent = NotifyTrafficInput.Value
        };
        if (CommitPreferences(candidate))
        {
            Notice.Text = L10n.Text("Настройки уведомлений сохранены.");
            CheckSubscriptionNotifications();
        }
    }

    /// <summary>
    /// Builds at most one expiry alert and one traffic alert. An expiry alert fires when the expiry
    /// falls within NotifyDays; for example, with NotifyDays 3 and 2.3 days left, it reports a
    /// ceiling of 3 days. A traffic alert fires when the remaining share is at or below the
    /// threshold; for example, 95 of 100 used leaves 5%, which is at most 10. Overuse clamps the
    /// remainder to zero and reports the exhausted kind.
    /// </summary>
    internal void CheckSubscriptionNotifications()
    {
        if (loading || closing || !saved.NotifySubscription || NotificationSink is null) return;
        var now = SubscriptionClock();
        var alerts = new List<(string Kind, string Message)>();
        if (saved.ExpiresAt is { } expiry && expiry <= now.AddDays(saved.NotifyDays))
            alerts.Add((expiry <= now ? "expired" : "expiring",
                expiry <= now ? L10n.Text("Срок подписки истёк. Откройте подписку, чтобы связаться с провайдером.")
                    : L10n.Format("Подписка заканчивается через {0:0} дн.", Math.Ceiling((expiry - now).TotalDays))));
        if (saved.UsedBytes is { } used && saved.TotalBytes is { } total && total > 0
            && (double)Math.Max(0, total - used) / total * 100d <= saved.NotifyTrafficPercent)
            alerts.Add((used >= total ? "exhausted" : "traffic",
                used >= total ? L10n.Text("Трафик подписки закончился.")
                    : L10n.Format("Остаток трафика подписки — меньше {0}%.", saved.NotifyTrafficPercent)));
        foreach (var alert in alerts)
        {
            // The deduplication key is per subscription and alert kind, so expiring and expired
            // are tracked separately.
            var key = saved.ActiveSubscriptionId + "-" + alert.Kind;
            // The same alert is not repeated within 24 hours.
            if (saved.NotificationHistory.TryGetValue(key, out var last) && last > now.AddHours(-24))
                continue;
            try
            {
                // When the sink reports failure, nothing is recorded, so the alert is retried on
                // the next check.
                if (!NotificationSink(L10n.Text("Dalneto · Подписка"), alert.Message)) continue;
                // History keeps only entries from the last 7 days, at most the 39 newest, plus the
                // current key, so it never exceeds 40 entries.
                var history = saved.NotificationHistory.Where(p => p.Value > now.AddDays(-7))
                    .OrderByDescending(p => p.Value).Take(39).ToDictionary(p => p.Key, p => p.Value);
                history[key] = now;
                CommitPreferences(saved with { NotificationHistory = history });
            }
            catch { }
        }
    }
}
