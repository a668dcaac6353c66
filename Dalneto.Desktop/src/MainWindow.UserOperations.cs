/*
 * Runs the window's user-facing flows: reconnecting after sleep or a dropped connection, power
 * events, keyboard shortcuts, favorites, pinging every server, the shared modal, subscription
 * import from the clipboard or typed text, and polling the guard state. These flows share the
 * window's flags (busy, resuming, probing, suspended, closing, clipboardReading) and its
 * cancellation sources. Power steps are chained through powerOperation, so each suspend or resume
 * waits for the one before it. Suspend cancels running work and disconnects once pending tasks
 * finish. Resume retries the connection up to four times within RecoveryTimeout. PresentModal
 * opens the modal and CloseModal undoes its changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalneto.Desktop.Services;
using Dalneto.Core;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When set, this replaces the platform clipboard in PasteAsync; either source is cut off after
    /// three seconds.
    /// </summary>
    internal Func<Task<string?>>? ClipboardReader { get; set; }

    /// <summary>
    /// True only while a ResumeAsync run is between its first check and its finally block.
    /// </summary>
    internal bool IsRecovering => resuming;

    private void RecoverLostConnection() {
        // A request that is not pending does nothing. A request that is no longer wanted is
        // dropped, but one blocked only by busy or resuming stays pending for a later call.
        if (!pendingConnectionRecovery) return;
        if (closing || suspended || !wantsConnection || !saved.AutoRecover) {
            pendingConnectionRecovery = false;
            return;
        }
        if (busy || resuming) return;
        // The request is consumed before the state check, so a call made while the engine is not
        // in Error discards it.
        pendingConnectionRecovery = false;
        if (engine.State != ConnectionState.Error) return;
        // This is chained on the current powerOperation, so it starts only after any suspend or
        // resume in progress; the reason is inserted into the notice texts.
        powerOperation = ResumeAsync(powerOperation, L10n.Text("обрыва связи"));
    }
    private void InitializeFeatures() {
        AutoRecover.IsChecked = saved.AutoRecover;
        InitializeAutomaticSelection();
        AutoSelectButton.Classes.Set("selected", saved.AutomaticSelection);
        Opened += (_, _) => {
            // Power events can arrive on another thread, so they are posted to the UI thread.
            // Opened comes again after each return from the tray; the registration and the other-VPN
            // check (which would then find this program's own tunnel) are made once.
            bool firstOpen = powerNotifications == null;
            powerNotifications ??= new PowerNotifications(resume =>
                Dispatcher.UIThread.Post(() => HandlePower(resume)));
            string? otherTunnel = firstOpen ? activeTunnel() : null;
            if (otherTunnel != null) ShowMessage(L10n.Text("Обнаружен другой VPN"), L10n.Format("Активен адаптер «{0}». Перед подключением TUN отключите другой VPN. Режим прокси может работать поверх него.", otherTunnel));
            // Without registered sleep events on Windows, HandlePower is never called, so this
            // notice warns that recovery after sleep cannot happen.
            if (OperatingSystem.IsWindows() && !powerNotifications.Registered)
                Notice.Text = L10n.Text("Windows не предоставила события сна. Автовосстановление недоступно.");
        };
        KeyDown += (_, e) => {
            // Ctrl+F and Ctrl+D are ignored while a modal is open, and Escape acts only while one
            // is. The modifiers must be exactly Control, so Ctrl+Shift+F does nothing.
            if (!ModalOverlay.IsVisible && e.KeyModifiers == KeyModifiers.Control && e.Key == Key.F) {
                SetPage("connection");
                ServerSearch.Focus();
                e.Handled = true;
                return;
            }
            if (!ModalOverlay.IsVisible && e.KeyModifiers == KeyModifiers.Control && e.Key == Key.D) {
                ToggleFavorite(null, new Avalonia.Interactivity.RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && ModalOverlay.IsVisible) {
                DismissModal(null, new Avalonia.Interactivity.RoutedEventArgs());
                e.Handled = true;
            }
        };
    }
    /// <summary>
    /// Repeated suspend or resume events are ignored through the suspended flag. A suspend cancels
    /// the subscription update and all three running operations, then queues the disconnect behind
    /// both the active operation and the previous power step.
    /// </summary>
    internal void HandlePower(bool resume) {
        if (closing) return;
        if (!resume) {
            if (suspended) return;
            DiagnosticJournal.Current.Record(DiagnosticCode.PowerSuspend);
            suspended = true;
            CancelSubscriptionUpdate();
            resumeCancellation?.Cancel();
            actionCancellation?.Cancel();
            recoveryCancellation?.Cancel();
            powerOperation = SuspendAsync(activeOperation, powerOperation);
            return;
        }
        if (!suspended) return;
        DiagnosticJournal.Current.Record(DiagnosticCode.PowerResume);
        suspended = false;
        powerOperation = ResumeAsync(powerOperation);
    }
    /// <summary>
    /// Waiting for both tasks keeps the disconnect from racing with them; a failure in either
    /// awaited task also lands in catch and shows the notice.
    /// </summary>
    private async Task SuspendAsync(Task? pending, Task? previous) {
        try {
            if (pending != null) await pending;
            if (previous != null) await previous;
            if (!closing) await engine.DisconnectAsync();
        }
        catch { if (!closing) Notice.Text = L10n.Text("Соединение будет проверено после пробуждения."); }
    }
    private async Task ResumeAsync(Task? pending, string? reason = null) {
        reason ??= L10n.Text("сна");
        // The timeout covers the whole run, including the wait for the previous step. A cancel
        // through resumeCancellation stops it too; that cancel comes from suspend, from Escape
        // while busy, or from turning AutoRecover off.
        using var cancellation = new CancellationTokenSource(RecoveryTimeout);
        try {
            resumeCancellation = cancellation;
            if (pending != null) await pending;
            if (closing || suspended || !wantsConnection || !saved.AutoRecover) return;
            measurements.Clear();
            // This flag is set right before SetBusy, so finally can tell whether this run is the
            // one that made the window busy.
            resuming = true;
            SetBusy(true);
            for (int attempt = 0; attempt < 4; attempt++) {
                cancellation.Token.ThrowIfCancellationRequested();
                // The delays before the attempts are 1, 3, 6 and 9 seconds (attempt 0 gives 1,
                // then attempt × 3), so the fourth attempt starts at least 19 seconds in.
                await RecoveryDelay(TimeSpan.FromSeconds(attempt == 0 ? 1 : attempt * 3), cancellation.Token);
                if (closing || suspended || !wantsConnection) return;
                // A mode that is no longer allowed ends recovery quietly, without the failure
                // message.
                if (!ModeAllowed(saved.Mode)) return;
                DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryAttempt);
                Notice.Text = L10n.Format("Восстанавливаем соединение после {0}… {1}/4", reason, attempt + 1);
                try {
                    activeProfile = await ResolveAsync(Selected!, cancellation.Token);
                    activeMode = saved.Mode;
                    await ConnectConfiguredAsync(activeProfile!, activeMode == ConnectionMode.Tun, saved.BypassLan, cancellation.Token, activeMode == ConnectionMode.Proxy);
                    // If the connection was given up, or the timeout fired during the connect, the
                    // new connection is dropped again.
                    if (!wantsConnection || cancellation.IsCancellationRequested) {
                        await engine.DisconnectAsync();
                        return;
                    }
                    DiagnosticJournal.Current.Record(DiagnosticCode.RecoverySucceeded);
                    // The old fingerprint is kept when no new one can be read.
                    physicalNetwork = PhysicalNetworkMonitor.Fingerprint() ?? physicalNetwork;
                    pendingNetworkChange = false;
                    Notice.Text = L10n.Format("Соединение восстановлено после {0}.", reason);
                    return;
                }
                catch (Exception error) when (error is ProfileException or OperationCanceledException) {
                    // Profile errors and other cancellations lead to the next attempt; only this
                    // run's own timeout or cancel escapes to the outer catch. Any other exception
                    // ends the loop at once.
                    cancellation.Token.ThrowIfCancellationRequested();
                }
            }
            DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryFailed);
            ShowRecoveryFailure();
        }
        catch (OperationCanceledException) {
            if (!closing && !suspended) {
                if (wantsConnection && saved.AutoRecover) {
                    DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryFailed, new TimeoutException());
                    ShowRecoveryFailure();
                }
                Notice.Text = L10n.Text("Восстановление соединения остановлено.");
            }
        }
        catch (Exception error) { DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryFailed, error); if (!closing && !suspended) ShowRecoveryFailure(); }
        finally {
            // The field is cleared only if it still points at this run's source, since a newer run
            // may have replaced it.
            if (ReferenceEquals(resumeCancellation, cancellation)) resumeCancellation = null;
            // Busy is cleared only when this run set it, so another operation stays marked busy.
            var marked = resuming;
            resuming = false;
            if (!closing) {
                if (marked) SetBusy(false);
                // The subscription schedule is checked after every run that ends without closing,
                // whatever the outcome.
                ProcessSubscriptionSchedule();
            }
        }
    }
    private void ShowRecoveryFailure() => ShowMessage(L10n.Text("Не удалось восстановить VPN"), L10n.Text("Сеть или сервер ещё недоступны. Нажмите круглую кнопку питания, чтобы повторить."));
    private void RecoveryChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        if (loading) return;
        // Turning recovery off also cancels a resume that is running.
        saved = saved with { AutoRecover = AutoRecover.IsChecked == true };
        if (!saved.AutoRecover) resumeCancellation?.Cancel();
        TrySave();
    }
    /// <summary>
    /// Each probe gets the current network policy before it is used.
    /// </summary>
    private IVpnEngine CreateProbe() { var probe = probeFactory(); probe.Configure(saved.NetworkPolicy); return probe; }
    private void ToggleFavorite(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        var server = Selected;
        if (server == null) return;
        var favorites = saved.FavoriteIds.ToHashSet();
        // Add returns false when the id is already there, so the same call toggles it off.
        if (!favorites.Add(server.Id)) favorites.Remove(server.Id);
        saved = saved with { FavoriteIds = favorites.ToList() }; TrySave(); FilterServers();
    }
    private void UpdateFavorite() {
        bool favorite=Selected!=null&&saved.FavoriteIds.Contains(Selected.Id);
        // The visible text drops the leading star and spaces from the localized label, and the
        // icon shows the state through opacity (1 or 0.75). The accessible name below keeps the
        // full label.
        FavoriteButton.Content=new StackPanel{Orientation=Orientation.Horizontal,Spacing=7,Children={new DalnetoIcon{Kind="star",Width=16,Height=16,Stroke=Avalonia.Media.Brush.Parse("#F5BD32"),Opacity=favorite?1:.75},new TextBlock{Text=L10n.Text(favorite?"★  В избранном":"☆  В избранное").TrimStart('★','☆',' '),VerticalAlignment=VerticalAlignment.Center}}};
        AutomationProperties.SetName(FavoriteButton,L10n.Text(favorite?"★  В избранном":"☆  В избранное"));
        TrayServersChanged?.Invoke();
    }
    private async void CheckAllServers(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        // A click while probing works as a stop button. Clicks are ignored while busy or closing,
        // or when there are no servers.
        if (probing) { actionCancellation?.Cancel(); return; }
        if (busy || closing || saved.Servers.Count == 0) return;
        activeOperation = CheckAllAsync();
        await activeOperation;
    }
    private async Task CheckAllAsync() {
        probing = true;
        actionCancellation = new CancellationTokenSource();
        SetBusy(true);
        try {
            var results = await new ServerSelection(CreateProbe).MeasureAsync(saved.Servers, actionCancellation.Token, (done, _) => HandleProbeProgress(done));
            stability.Record(results);
            foreach (var item in results) measurements[item.Profile.Id] = item;
            // Both numbers count distinct physical endpoints, not profiles: two profiles that
            // share one reachable endpoint add 1 to each count.
            Notice.Text = L10n.Format(
                "Ответили {0} из {1}. Быстрые серверы подняты выше.",
                results.Where(result => result.RemoteReachable).SelectMany(result => result.Profile.PhysicalServers).DistinctBy(server => server.Endpoint).Count(),
                saved.Servers.SelectMany(server => server.PhysicalServers).DistinctBy(server => server.Endpoint).Count());
            FilterServers();
        } catch (OperationCanceledException) { Notice.Text = L10n.Text("Проверка остановлена."); }
        catch { Notice.Text = L10n.Text("Не удалось завершить проверку пинга."); }
        finally {
            // Disposing and clearing here makes a later cancel from DismissModal or the stop click
            // do nothing.
            actionCancellation?.Dispose();
            actionCancellation = null;
            probing = false;
            SetBusy(false);
        }
    }
    /// <summary>
    /// Every use resets the parts that other uses change (delete and restart buttons, update area,
    /// icon, acknowledge style) and clears status and input. Import mode shows the input and
    /// Cancel; message mode shows only the acknowledge button. Focus is saved for CloseModal, and
    /// the main content is disabled so input cannot reach it behind the overlay.
    /// </summary>
    private void PresentModal(string title, string description, bool import) {
        ModalDeleteButton.IsVisible = false;
        pendingDeleteId = null;
        ModalUpdateArea.IsVisible = false;
        previousFocus = FocusManager?.GetFocusedElement();
        ModalIcon.Kind = import ? "plus" : "shield";
        ModalAcknowledge.Classes.Set("primary", true);
        ModalRestartButton.IsVisible = false;
        ModalAcknowledge.Content = L10n.Text("Понятно");
        ModalTitle.Text = title;
        ModalDescription.Text = description;
        ModalInputArea.IsVisible = import;
        ModalAcknowledge.IsVisible = !import;
        ModalCancel.IsVisible = import;
        ModalStatus.Text = "";
        ModalInput.Text = "";
        ModalOverlay.IsVisible = true;
        TrayServersChanged?.Invoke();
        MainContent.IsHitTestVisible = false;
        MainContent.IsEnabled = false;
        (import ? PasteButton : ModalAcknowledge).Focus();
    }
    private void ShowMessage(string title, string description) => PresentModal(title, description, false);
    private void DismissModal(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        // Checks run in order: an update install blocks closing, an update download is cancelled,
        // elevation blocks closing, and running work is cancelled while the modal stays open. The
        // modal closes only when none of these apply.
        if (installingApplicationUpdate) return;
        if (ModalUpdateArea.IsVisible && updateCancellation != null) { updateCancellation.Cancel(); return; }
        if (elevating) return;
        if (busy || clipboardReading) { actionCancellation?.Cancel(); resumeCancellation?.Cancel(); return; }
        CloseModal();
    }
    private void CloseModal() {
        ModalOverlay.IsVisible = false;
        TrayServersChanged?.Invoke();
        MainContent.IsHitTestVisible = true;
        MainContent.IsEnabled = true;
        ModalInput.Text = "";
        previousFocus?.Focus();
        previousFocus = null;
        // The update offer is posted so it runs after the close has finished and the overlay is
        // hidden.
        Dispatcher.UIThread.Post(TryPresentUpdateOffer);
    }
    internal void OpenAddForTest() => AddSubscriptionDialog(null, new Avalonia.Interactivity.RoutedEventArgs());

    private async void AddSubscriptionDialog(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        if (busy || refreshingSubscription || closing) return;
        PresentModal(L10n.Text("Добавить подписку"), L10n.Text("Вставьте ссылку от провайдера. Если она уже в буфере, Dalneto добавит её автоматически."), true);
        // Passing false here keeps the status line empty when the clipboard holds no link; the
        // paste button and OpenPasteDialog report it.
        activeOperation = PasteAsync(false);
        await activeOperation;
    }
    private async void OpenPasteDialog(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        if (busy || refreshingSubscription || closing) return;
        PresentModal(L10n.Text("Добавить подписку"), L10n.Text("Вставьте ссылку от провайдера. Если она уже в буфере, Dalneto добавит её автоматически."), true);
        activeOperation = PasteAsync(true);
        await activeOperation;
    }
    private async void PasteSubscription(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        if (busy || clipboardReading) return;
        activeOperation = PasteAsync(true);
        await activeOperation;
    }
    private async Task PasteAsync(bool explicitPaste) {
        clipboardReading = true;
        try {
            // WaitAsync throws a TimeoutException after three seconds, and the catch reports it as
            // an unavailable clipboard. A null Clipboard gives null text.
            string? text = ClipboardReader != null ? await ClipboardReader().WaitAsync(TimeSpan.FromSeconds(3)) : Clipboard == null ? null : await Clipboard.TryGetTextAsync().WaitAsync(TimeSpan.FromSeconds(3));
            // The modal may have closed during the read; the text is then dropped.
            if (closing || !ModalOverlay.IsVisible) return;
            if (text != null && LooksLikeSubscription(text)) {
                // The flag is cleared before importing because the read is over; ManualImport,
                // PasteSubscription and DismissModal then judge the import by busy alone.
                clipboardReading = false;
                await ImportModalAsync(text);
                return;
            }
            if (explicitPaste) ModalStatus.Text = L10n.Text("В буфере нет ссылки или конфигурации. Введите её вручную.");
        }
        catch { if (!closing) ModalStatus.Text = L10n.Text("Буфер недоступен. Вставьте ссылку вручную."); }
        finally { clipboardReading = false; }
    }
    internal static bool LooksLikeSubscription(string value) {
        if (value.Length>2_097_152) return false;
        value=SubscriptionInputNormalizer.Normalize(value);
        return (new[]{"https://","vless://","vmess://","trojan://","ss://","happ://add/"}.Any(p=>value.StartsWith(p,StringComparison.OrdinalIgnoreCase)))||((value.StartsWith('{')||value.StartsWith('['))&&value.Contains("\"outbounds\"",StringComparison.Ordinal));
    }
    private async void ManualImport(object? s, Avalonia.Interactivity.RoutedEventArgs e) {
        if (busy || clipboardReading) return;
        activeOperation = ImportModalAsync(ModalInput.Text ?? "");
        await activeOperation;
    }
    private async Task ImportModalAsync(string text) {
        await ImportAsync(text); if (closing) return;
        // The status line repeats the import notice and, on success only, at most the first two
        // warning lines.
        ModalStatus.Text=Notice.Text+(lastImportSucceeded&&!string.IsNullOrEmpty(ImportWarnings.Text)?"\n"+string.Join("\n",ImportWarnings.Text.Split('\n').Take(2)):"");
        // After a failed import the input stays open for another try; on success the modal
        // switches to a plain confirmation.
        if (lastImportSucceeded) {
            ModalInput.Text="";
            ModalInputArea.IsVisible=false;ModalAcknowledge.IsVisible=true;ModalCancel.IsVisible=false;
            ModalTitle.Text=L10n.Text("Подписка добавлена");
            ModalDescription.Text=engine.State==ConnectionState.Connected?L10n.Text("Подписка сохранена в библиотеке. Текущий VPN продолжает работать. Переключить подписку можно после отключения."):L10n.Format("Доступно локаций и автогрупп: {0}. Можно подключаться.", saved.Servers.Count);
            ModalAcknowledge.Focus();
        }
    }
    /// <summary>
    /// InitializeGuard assigns this; RefreshGuardStateAsync still checks it for null.
    /// </summary>
    internal IGuardController GuardController { get; set; } = null!;
    private void InitializeGuard() {
        GuardController = new ServiceGuardController();
        Opened += async (_, _) => await RefreshGuardStateAsync();
        // The state is polled every five seconds at Background priority, and once more on each
        // Opened.
        guardTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background,async(_,_)=>await RefreshGuardStateAsync());
        guardTimer.Start();
    }
    internal async Task RefreshGuardStateAsync() {
        // A poll is skipped while another poll or a guard change is running. ReadState runs on the
        // thread pool, and its result is dropped if guardGeneration changed during the read, so a
        // stale reading never overwrites newer state.
        if (closing || guardChanging || guardPolling || GuardController == null) return;
        guardPolling = true;
        long generation = guardGeneration;
        try {
            var probed=await Task.Run(GuardController.ReadState);
            if (!closing && !guardChanging && generation == guardGeneration) { guardState = probed; UpdateGuardUi(); }
        } finally { guardPolling = false; }
    }
}
