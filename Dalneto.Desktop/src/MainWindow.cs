/*
 * Handles high-contrast colours, theme and palette choice, automatic server selection by measured
 * latency, and opt-in automatic error reports for the main window. Each setting change goes
 * through CommitPreferences, which replaces `saved`. The UI is updated only after a commit
 * succeeds; when a commit fails, the selector is set back to the stored value. The loading,
 * closing and changingTheme flags stop handlers from treating selector changes made by code as
 * user choices. Latency measurements are cached for the active subscription only, and two
 * dispatcher timers drive a recheck every 3 minutes and a report attempt every minute.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static Dalneto.Core.L10n;
using Colors = Avalonia.Media.Colors;

namespace Dalneto.Desktop;

public partial class MainWindow : Window
{
    private void InitializeAccessibility()
    {
        HighContrastToggle.IsChecked = saved.HighContrast;
        // Cycle mode keeps Tab focus inside the modal overlay instead of letting it move to
        // controls behind it.
        KeyboardNavigation.SetTabNavigation(ModalOverlay, KeyboardNavigationMode.Cycle);
        RefreshAccessibility();
    }

    private void HighContrastChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Toggle changes raised while the window is still loading are not written back as user
        // choices.
        if (loading) return;
        if (!CommitPreferences(saved with
        {
            HighContrast = HighContrastToggle.IsChecked == true,
        })) return;
        RefreshAccessibility();
    }

    private void RefreshAccessibility()
    {
        // Contrast is on when the user asked for it or the system reports high contrast.
        bool enabled = saved.HighContrast || HighContrastDetector();
        // Keys set by an earlier pass are removed and the palette is applied again, so turning
        // contrast off or changing palette leaves no stale contrast brushes behind.
        foreach (string key in contrastResources) Resources.Remove(key);
        contrastResources.Clear();
        ApplyPaletteResources();
        Classes.Set("high-contrast", enabled);
        if (!enabled)
        {
            RestoreBrandColors();
            return;
        }
        // System colours are read only on Windows while the system itself is in high contrast.
        // Otherwise, including when only the user preference enabled contrast, the fixed fallbacks
        // apply. The value is a COLORREF with red in the low byte, so 0x00FF8000 gives R=0x00,
        // G=0x80, B=0xFF.
        Color Native(int index, Color fallback) =>
            OperatingSystem.IsWindows() && HighContrastDetector()
                ? (Color.FromRgb((byte)(GetSysColor(index) & 0xFF),
                    (byte)((GetSysColor(index) >> 8) & 0xFF),
                    (byte)((GetSysColor(index) >> 16) & 0xFF)))
                : fallback;
        Color window = Native(5, Colors.Black), text = Native(8, Colors.White);
        Color highlight = Native(13, Color.Parse("#FFFF66")), highlightText = Native(14, Colors.Black);
        // Surfaces and backgrounds take the window colour.
        foreach (string name in new[]
        {
            "Panel", "Canvas", "Surface", "Inset", "Hover", "SelectedHover", "Disabled", "Sidebar",
            "Support", "Power", "WarningSurface", "NavHover", "HeroRing", "ProgressTrack",
        })
            SetContrastResource("Dalneto" + name, new SolidColorBrush(window));
        // Text, borders and rules take the text colour, so they stand out against the
        // window-coloured surfaces.
        foreach (string name in new[]
        {
            "FieldBorder", "PingSlow", "Text", "Muted", "Faint", "NavText", "OnNavy", "HeroMuted",
            "SupportIcon", "Border", "SupportBorder", "NavyLine", "PowerBorder", "HeroRingInner",
            "DisabledText", "PowerConnectedInk", "ProviderRule",
        })
            SetContrastResource("Dalneto" + name, new SolidColorBrush(text));
        // Accents and state indicators take the highlight colour.
        foreach (string name in new[]
        {
            "Accent", "AccentHover", "StateConnected", "StateConnecting", "Warning",
            "PowerConnectedBorder", "StateIdle", "Favorite",
        })
            SetContrastResource("Dalneto" + name, new SolidColorBrush(highlight));
        // Selected and active states use the window colour; the brushes in the text and highlight
        // groups mark them apart.
        foreach (string name in new[] { "Selected", "NavActive", "PowerConnected" })
            SetContrastResource("Dalneto" + name, new SolidColorBrush(window));
        SetContrastResource("DalnetoOnAccent", new SolidColorBrush(highlightText));
        // These three keys receive raw Color values instead of brushes.
        SetContrastResource("DalnetoHeroStart", window);
        SetContrastResource("DalnetoHeroEnd", window);
        SetContrastResource("DalnetoFieldBorderColor", text);
        // The overlay uses alpha 230 of 255, about 90% opaque, over the window colour.
        SetContrastResource("DalnetoOverlay", new SolidColorBrush(
            Color.FromArgb(230, window.R, window.G, window.B)));
    }

    private void InitializeAppearance()
    {
        // ThemeChanged casts the selected index straight to AppTheme, so this item order must
        // follow the enum values.
        ThemeSelector.ItemsSource = new[]
        {
            Text("Как на устройстве"),
            Text("Светлая"),
            Text("Тёмная"),
        };
        ThemeSelector.SelectedIndex = (int)saved.Theme;
        ApplyAppearance(saved.Theme);
        PaletteSelector.ItemsSource = PaletteNames;
        PaletteSelector.SelectedIndex = (int)saved.Palette;
        RefreshQuickPalettes();
        PropertyChanged += (_, e) =>
        {
            // An actual variant change, such as the system switching while the theme follows the
            // device, rebuilds the contrast resources.
            if (e.Property == ActualThemeVariantProperty) RefreshAccessibility();
        };
    }

    private void ApplyAppearance(AppTheme theme)
    {
        RequestedThemeVariant = theme switch
        {
            AppTheme.Light => ThemeVariant.Light,
            AppTheme.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        QuickSystemTheme.Classes.Set("selected", theme == AppTheme.System);
        QuickLightTheme.Classes.Set("selected", theme == AppTheme.Light);
        QuickDarkTheme.Classes.Set("selected", theme == AppTheme.Dark);
        RefreshAccessibility();
    }

    private void ChooseTheme(AppTheme theme)
    {
        // changingTheme blocks the re-entry that happens when ThemeSelector.SelectedIndex is set
        // below, which fires ThemeChanged and calls back into here.
        if (loading || closing || changingTheme) return;
        if (!CommitPreferences(saved with { Theme = theme }))
        {
            // A failed commit puts the selector back on the stored theme without another pass
            // through this method.
            changingTheme = true;
            ThemeSelector.SelectedIndex = (int)saved.Theme;
            changingTheme = false;
            return;
        }
        changingTheme = true;
        // The finally clears the guard even if applying the appearance throws, so later theme
        // changes are not ignored.
        try
        {
            ThemeSelector.SelectedIndex = (int)theme;
            ApplyAppearance(theme);
        }
        finally
        {
            changingTheme = false;
        }
    }

    private void ThemeChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Index -1 (no selection) and values outside the three themes are ignored.
        if (ThemeSelector.SelectedIndex is < 0 or > 2) return;
        ChooseTheme((AppTheme)ThemeSelector.SelectedIndex);
    }

    /// <summary>
    /// Any sender other than the light and dark buttons is treated as the system theme button.
    /// </summary>
    private void QuickThemeChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ChooseTheme(sender == QuickLightTheme ? AppTheme.Light
            : sender == QuickDarkTheme ? AppTheme.Dark : AppTheme.System);

    private void PaletteChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (loading || closing || changingTheme || PaletteSelector.SelectedIndex < 0) return;
        ChoosePalette((AppPalette)PaletteSelector.SelectedIndex);
    }

    private bool ChoosePalette(AppPalette palette)
    {
        // Returns true only after the palette is committed. Enum.IsDefined rejects a button Tag or
        // index with no matching palette.
        if (loading || closing || changingTheme || !Enum.IsDefined(palette)) return false;
        if (!CommitPreferences(saved with { Palette = palette }))
        {
            changingTheme = true;
            PaletteSelector.SelectedIndex = (int)saved.Palette;
            changingTheme = false;
            return false;
        }
        changingTheme = true;
        PaletteSelector.SelectedIndex = (int)palette;
        changingTheme = false;
        RefreshAccessibility();
        // The quick list is rebuilt so its selected marker moves to the new palette.
        RefreshQuickPalettes();
        return true;
    }

    private void RefreshQuickPalettes()
    {
        // Swatches follow the actual variant. In light mode the third swatch uses LightInset
        // instead of Selected. Palettes is indexed by the enum value, so its order must match
        // AppPalette.
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        QuickPaletteOptions.ItemsSource = Enum.GetValues<AppPalette>().Select(palette =>
        {
            var definition = Palettes[(int)palette];
            return new PaletteChoice(palette, definition.Name,
                ParseBrush(dark ? definition.Accent : definition.LightAccent),
                ParseBrush(dark ? definition.Canvas : definition.LightCanvas),
                ParseBrush(dark ? definition.Selected : definition.LightInset),
                palette == saved.Palette);
        }).ToArray();
    }

    private void ToggleQuickPalette(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (closing) return;
        // Rebuilt before opening so the swatches match the current theme and palette.
        RefreshQuickPalettes();
        QuickPalettePopup.IsOpen = !QuickPalettePopup.IsOpen;
    }

    private void ChooseQuickPalette(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button { Tag: AppPalette palette } && ChoosePalette(palette))
        {
            QuickPalettePopup.IsOpen = false;
            // Focus goes back to the button once the popup closes.
            QuickPaletteButton.Focus();
        }
    }

    private void EnsureMeasurementScope()
    {
        // Cached measurements belong to one subscription. When the active subscription changes,
        // measurements, stability history and the record of the last automatic pick are all
        // dropped. The summary may still be null here, hence the check.
        if (measurementSubscriptionId == saved.ActiveSubscriptionId) return;
        measurementSubscriptionId = saved.ActiveSubscriptionId;
        measurements.Clear();
        stability.Clear();
        selectedAutomaticallyAt = null;
        selectedAutomaticallyId = null;
        if (AutoSelectionSummary is not null) AutoSelectionSummary.Text = "";
    }

    private void VerifyAutomaticScope(string subscription,
        IReadOnlyList<ServerProfile> snapshot)
    {
        // Throws if the active subscription or its server list changed while measurements were
        // awaited, so a result is never applied to a different list.
        if (saved.ActiveSubscriptionId != subscription
            || !snapshot.SequenceEqual(saved.Servers))
            throw new ProfileException(Text("Список текущей подписки изменился. Повторите автовыбор."));
    }

    private void InitializeAutomaticSelection()
    {
        // Runs at background priority every 3 minutes; RecheckAutomatic decides whether anything
        // happens.
        automaticTimer = new(TimeSpan.FromMinutes(3), DispatcherPriority.Background, (_, _) => RecheckAutomatic());
        automaticTimer.Start();
    }

    internal void RecheckAutomatic()
    {
        // A recheck runs only when connected with automatic selection on, no modal open and no
        // other work in progress.
        if (closing || suspended || busy || refreshingSubscription
            || ModalOverlay.IsVisible || !saved.AutomaticSelection
            || engine.State != ConnectionState.Connected) return;
        activeOperation = ChooseAutomaticAsync(false);
    }

    private IReadOnlyList<ServerProfile> AutomaticCandidates()
    {
        EnsureMeasurementScope();
        // Automatic groups are expanded into their members and duplicates by Id are dropped,
        // keeping the first. A group with members X and Y next to a standalone X yields X, Y.
        // Profiles that are native automatic are left out unless nothing else remains.
        var candidates = saved.Servers.SelectMany(profile => profile.IsAutomatic
                ? profile.Members : new[] { profile })
            .DistinctBy(profile => profile.Id).ToArray();
        var nonNative = candidates.Where(profile => !ProfileSelection.IsNativeAutomatic(profile)).ToArray();
        return nonNative.Length == 0 ? candidates : nonNative;
    }

    private async Task<ServerProfile> ResolveAsync(ServerProfile selected, CancellationToken ct)
    {
        // Three cases: a plain profile with automatic selection off is returned unchanged, an
        // automatic group with the setting off measures only its members, and with the setting on
        // all candidates are measured.
        if (!selected.IsAutomatic && !saved.AutomaticSelection) return selected;
        EnsureMeasurementScope();
        string subscription = saved.ActiveSubscriptionId;
        var snapshot = saved.Servers.ToArray();
        var candidates = (selected.IsAutomatic && !saved.AutomaticSelection)
            ? selected.Members : AutomaticCandidates();
        var requiredIds = candidates.Select(profile => profile.Id)
            .ToHashSet(StringComparer.Ordinal);
        // A cached result is reused only while it is fresh for the profile's current hash. The
        // cache is keyed by Id, so the count comparison below means every required server has a
        // fresh result.
        var cached = measurements.Values.Where(measurement =>
                measurement.FreshFor(CurrentProfileHash(measurement.Profile))
                && requiredIds.Contains(measurement.Profile.Id))
            .ToArray();
        IReadOnlyList<ServerMeasurement> results = cached;
        if (cached.Length != requiredIds.Count)
        {
            // Progress comes from the probe workers: it is posted to the UI thread and dropped once
            // the measurement is over.
            var measuring = true;
            try
            {
                results = await new ServerSelection(CreateProbe).MeasureAsync(candidates, ct,
                    (done, _) => Dispatcher.UIThread.Post(() => { if (measuring) AutoSelectionSummary.Text = Format(
                        "Проверяется {0} из {1}…", done, requiredIds.Count); }));
            }
            finally { measuring = false; }
            VerifyAutomaticScope(subscription, snapshot);
            // Old entries for every candidate are removed first, so a candidate that returned no
            // result keeps no stale measurement.
            foreach (var profile in candidates) measurements.Remove(profile.Id);
            foreach (var measurement in results)
                measurements[measurement.Profile.Id] = measurement;
        }
        // Checked again so the cached path, which never awaited, also confirms the list before
        // choosing.
        VerifyAutomaticScope(subscription, snapshot);
        // The lowest microsecond time among reachable servers wins: 38000 beats 42000. OrderBy is
        // stable, so on a tie the earlier candidate wins.
        var best = results.Where(measurement => measurement.Reachable)
            .OrderBy(measurement => measurement.Microseconds)
            .FirstOrDefault()
            ?? throw new ProfileException(Text("Серверы не ответили на проверку. Выберите сервер вручную или повторите позже."));
        selectedAutomaticallyId = best.Profile.Id;
        selectedAutomaticallyAt = DateTimeOffset.UtcNow;
        AutoSelectionSummary.Text = Format("Выбран {0} · {1} мс",
            best.Profile.DisplayName, best.Milliseconds);
        return best.Profile;
    }

    private void UseManualSelection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (busy || closing) return;
        // The active profile stays selected if it is still in the list; otherwise the stored
        // selection is kept.
        string? keep = activeProfile is not null
            && saved.Servers.Any(profile => profile.Id == activeProfile.Id)
            ? activeProfile.Id : saved.SelectedId;
        if (!CommitPreferences(saved with { AutomaticSelection = false, SelectedId = keep })) return;
        AutoSelectionSummary.Text = "";
        FilterServers();
        SetBusy(false);
    }

    private async void AutomaticSelection(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A second press while a check is running cancels that check instead of starting another.
        if (automaticCheck)
        {
            actionCancellation?.Cancel();
            return;
        }
        if (busy || closing || refreshingSubscription || saved.Servers.Count == 0) return;
        activeOperation = ChooseAutomaticAsync(true);
        await activeOperation;
    }

    /// <summary>
    /// A user request (true) takes the fastest reachable server. A timer recheck (false) lets
    /// stability.Choose decide, given the active profile and when the last automatic pick was made.
    /// </summary>
    private async Task ChooseAutomaticAsync(bool requested)
    {
        EnsureMeasurementScope();
        // When connected at the start, the stored selection is left alone and the switch happens
        // after the try block. When disconnected, the best server simply becomes the stored
        // selection.
        bool connectedAtStart = engine.State == ConnectionState.Connected;
        var before = saved;
        var snapshot = saved.Servers.ToArray();
        automaticCheck = true;
        probing = true;
        actionCancellation = new();
        SetBusy(true);
        ServerProfile? chosen = null;
        AutoSelectionSummary.Text = Text("Проверяем доступность и пинг серверов…");
        try
        {
            var candidates = AutomaticCandidates();
            var results = await new ServerSelection(CreateProbe)
                .MeasureAsync(candidates, actionCancellation.Token, ReportProgress);
            // A cancel that arrives after measuring has finished still discards the results.
            actionCancellation.Token.ThrowIfCancellationRequested();
            VerifyAutomaticScope(before.ActiveSubscriptionId, snapshot);
            foreach (var profile in candidates) measurements.Remove(profile.Id);
            foreach (var measurement in results)
                measurements[measurement.Profile.Id] = measurement;
            var best = requested
                    ? results.Where(measurement => measurement.Reachable)
                        .OrderBy(measurement => measurement.Microseconds).FirstOrDefault()?.Profile
                    : stability.Choose(results, activeProfile?.Id,
                        selectedAutomaticallyAt);
            if (best is null)
                throw new ProfileException(Text("Серверы не ответили на проверку. Выберите сервер вручную или повторите позже."));
            chosen = best;
            var desired = saved with
            {
                AutomaticSelection = true,
                SelectedId = connectedAtStart ? saved.SelectedId : best.Id,
            };
            // If the commit fails, chosen is cleared so no switch follows.
            if (!CommitPreferences(desired)) { chosen = null; return; }
            // The time is reset only when the pick changes, so it records how long the current
            // pick has held.
            if (best.Id != selectedAutomaticallyId)
            {
                selectedAutomaticallyId = best.Id;
                selectedAutomaticallyAt = DateTimeOffset.UtcNow;
            }
            int? milliseconds = results
                    .First(measurement => measurement.Profile.Id == best.Id).Milliseconds;
            AutoSelectionSummary.Text = Format(
                    "Выбран {0} · {1} мс. Ответили {2}/{3}.", best.DisplayName, milliseconds,
                    results.Count(measurement => measurement.Reachable), candidates.Count);
            Notice.Text = Text("Автовыбор обновляется каждые 3 минуты. Нажмите на страну для ручного выбора.");
            FilterServers();
        }
        catch (OperationCanceledException)
        {
            // Cancelling only stops the check; the stored selection is not touched.
            AutoSelectionSummary.Text = Text("Проверка отменена. Выбор сервера сохранён.");
        }
        catch (ProfileException error)
        {
            AutoSelectionSummary.Text = error.Message;
        }
        catch
        {
            AutoSelectionSummary.Text = Text("Не удалось проверить серверы. Текущее соединение сохранено.");
        }
        finally
        {
            // Flags are cleared on every path; SetBusy is skipped while closing.
            actionCancellation?.Dispose();
            actionCancellation = null;
            automaticCheck = false;
            probing = false;
            if (!closing) SetBusy(false);
        }
        // The switch runs after the busy state is released and only if the connection is still up.
        if (chosen is not null && connectedAtStart && !closing && !suspended
            && engine.State == ConnectionState.Connected)
        {
            if (activeProfile?.Id != chosen.Id)
            {
                await SwitchAsync(chosen, saved.Mode, true, false);
                // If the switch did not end on the chosen server, the automatic-selection setting
                // returns to its value before this check.
                if (activeProfile?.Id != chosen.Id)
                {
                    CommitPreferences(saved with { AutomaticSelection = before.AutomaticSelection });
                    AutoSelectionSummary.Text = Text("Новый сервер не подключился. Прежний выбор сохранён.");
                }
            }
        }
    }

    private void InitializeAutomaticReports()
    {
        // Reports are attempted every minute and once when the window opens; each tick decides for
        // itself whether a report is due.
        automaticReportTimer = new(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
            async (_, _) => await SendAutomaticReportTick());
        automaticReportTimer.Start();
        Opened += async (_, _) => await SendAutomaticReportTick();
    }

    private void UpdateAutomaticReportsUi()
    {
        // The flag stops the IsChecked assignment below from being handled as a user change in
        // AutomaticReportsChanged.
        updatingAutomaticReports = true;
        try
        {
            string? endpoint = ProductIdentity.Current.ReportUrl;
            AutomaticReportsLabel.Text = Text(
                "Разрешаю автоматически отправлять отчёты об ошибках");
            AutomaticReportsHelp.Text = Text("Только версия приложения, система, режим соединения и коды ошибок. " +
                "Без ссылок подписок, ключей, адресов серверов и истории сайтов. Не чаще раза в час. Можно отключить в любой момент.");
            // Shown as checked only when consent was given for this exact endpoint; consent given
            // for another endpoint shows unchecked.
            AutomaticReportsToggle.IsChecked = endpoint is not null
                && saved.AutomaticReportConsent?.Endpoint == endpoint;
            // Stays enabled when an old consent exists but there is no endpoint, so the user can
            // still withdraw it.
            AutomaticReportsToggle.IsEnabled = endpoint is not null
                || saved.AutomaticReportConsent is not null;
            AutomaticReportsDestination.Text = endpoint is null
                ? Text("Сервер отчётов ещё не подключён. Пока можно сохранить отчёт в файл.")
                : Format("Получатель отчётов: {0}. Хранение — до 30 дней. Сервер видит IP соединения, но не сохраняет его в отчёте.",
                    new Uri(endpoint).IdnHost);
        }
        finally { updatingAutomaticReports = false; }
    }

    private void AutomaticReportsChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (loading || updatingAutomaticReports) return;
        string? endpoint = ProductIdentity.Current.ReportUrl;
        // Consent is created only when checked and an endpoint exists; any other state stores
        // null, withdrawing consent.
        ReportConsent? consent = AutomaticReportsToggle.IsChecked == true && endpoint is not null
            ? new ReportConsent(endpoint, DateTimeOffset.UtcNow) : null;
        // A send in progress is cancelled. Clearing the delivery and attempt times makes the new
        // consent state start from scratch. The UI is rebuilt from `saved` afterwards, so the
        // toggle shows what was actually stored.
        automaticReportCancellation?.Cancel();
        CommitPreferences(saved with
        {
            AutomaticReportConsent = consent,
            ReportDeliveredAt = null,
            ReportAttemptedAt = null,
        });
        UpdateAutomaticReportsUi();
    }

    internal async Task SendAutomaticReportTick()
    {
        // automaticReportSending keeps a minute tick and the Opened event from sending at the same
        // time.
        if (closing || automaticReportSending) return;
        string? endpoint = ProductIdentity.Current.ReportUrl;
        // Pending returns null when no report is due, judged from consent, endpoint and the last
        // delivery and attempt times.
        var report = AutomaticReports.Pending(
            DiagnosticJournal.Current.Create(new DiagnosticContext(saved.Mode.ToString(),
                engine.State.ToString(), saved.Servers.Count, saved.AutoRecover,
                saved.SubscriptionUpdateHours > 0)),
            saved.AutomaticReportConsent, endpoint, saved.ReportDeliveredAt,
            saved.ReportAttemptedAt, DateTimeOffset.UtcNow);
        if (report is null) return;
        // The attempt time is stored before sending, so a failed or interrupted send still counts
        // as an attempt.
        if (!CommitPreferences(saved with { ReportAttemptedAt = DateTimeOffset.UtcNow })) return;
        automaticReportSending = true;
        var consent = saved.AutomaticReportConsent;
        using var stop = new CancellationTokenSource();
        automaticReportCancellation = stop;
        try
        {
            using var client = AutomaticReportFactory();
            await client.SendAsync(endpoint!, report, stop.Token);
            // Delivery is recorded only if the consent still equals the one captured before
            // sending and nothing was cancelled.
            if (!closing && !stop.IsCancellationRequested && saved.AutomaticReportConsent == consent)
            {
                CommitPreferences(saved with { ReportDeliveredAt = report.CreatedAt });
                DiagnosticJournal.Current.Record(DiagnosticCode.AutomaticReportSent);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or JsonException or InvalidOperationException or OperationCanceledException
            or ProfileException)
        {
        }
        finally
        {
            automaticReportSending = false;
            automaticReportCancellation = null;
        }
    }

    public MainWindow() : this(new SecureStore()) { }

    /// <summary>
    /// Production wiring: a live engine and an engine factory, a check for admin rights or TUN
    /// support, active-tunnel lookup and a subscription client factory. The desktop-specific
    /// services start after the shared constructor has run.
    /// </summary>
    public MainWindow(SecureStore storage) : this(storage, new VpnEngine(), () => new VpnEngine(),
        () => VpnEngine.IsAdministrator || VpnEngine.CanUseTun, VpnEngine.FindActiveTunnel,
        () => new SubscriptionClient())
    {
        UpdateFeedAddress = () => UpdateCoordinator.FeedAddress;
        RefreshDesktopRegistrations();
        InitializeNetworkMonitoring();
        InitializeLaunchBehavior();
        InitializeNativeIntegration();
        InitializeGuard();
        InitializeAutomaticReports();
    }
}
