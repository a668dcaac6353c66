using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    private struct Accent
    {
        internal Color accent;
    }

    internal interface IElevator
    {
        bool TryElevate();
    }

    /// <summary>Runs ElevationLauncher (the network-service install) for the mode just committed.</summary>
    private sealed class LauncherElevator(Func<bool> launch) : IElevator
    {
        public bool TryElevate() => launch();
    }

    private IElevator Elevator => new LauncherElevator(() => ElevationLauncher(saved.Mode == ConnectionMode.Tun));

    /// <summary>The item templates built in code (see WindowTemplateExtension), rooted at the window that loads the XAML.</summary>
    internal static IDataTemplate ItemTemplate(string name, IServiceProvider serviceProvider)
    {
        var window = (MainWindow)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;
        var root = new RootProvider(window);
        return name switch
        {
            "ServerRow" => new FuncDataTemplate<ServerProfile>((_, _) => (Control)ServerRowTemplate.Build(root), supportsRecycling: true),
            "PaletteOption" => new FuncDataTemplate<PaletteChoice>((_, _) => window.BuildQuickPaletteOption()),
            _ => throw new ArgumentException("Unknown template " + name, nameof(name)),
        };
    }

    private sealed class RootProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    /// <summary>
    /// The hash (ServerMeasurement.Hash) of the current saved copy of a profile, found by Id with
    /// automatic groups included, so a measurement taken before the provider changed the server no
    /// longer counts as fresh. A profile that is gone hashes to "".
    /// </summary>
    private string CurrentProfileHash(ServerProfile profile)
    {
        var current = saved.Servers.SelectMany(p => p.IsAutomatic ? p.Members.Prepend(p) : [p]).FirstOrDefault(p => p.Id == profile.Id);
        return current is null ? "" : ServerMeasurement.Hash(current);
    }

    /// <summary>Saves the state and adopts it; a failed save keeps the previous state and says so.</summary>
    private bool CommitPreferences(SavedState next)
    {
        try
        {
            store.Save(next);
            saved = next;
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.ProfileFailure, ex);
            Notice.Text = L10n.Text("Не удалось сохранить настройки в профиле Windows.");
            return false;
        }
    }

    /// <summary>On the connection page the notice sits under the connection column; elsewhere it spans the page.</summary>
    private void AlignHomeNotice()
    {
        bool home = ConnectionPage.IsVisible;
        Grid.SetColumnSpan(Notice, home ? 1 : 2);
        Notice.TextAlignment = home ? TextAlignment.Center : TextAlignment.Left;
        Notice.IsVisible = !string.IsNullOrWhiteSpace(Notice.Text);
    }

    /// <summary>
    /// Puts the chosen palette's colours for the actual light or dark variant into the window's
    /// resources, replacing the previous palette's; the app dictionaries hold the default (Cyan) ones.
    /// </summary>
    private void ApplyPaletteResources()
    {
        foreach (var key in paletteResources) Resources.Remove(key);
        paletteResources.Clear();
        var palette = Palettes[Enum.IsDefined(saved.Palette) ? (int)saved.Palette : 0];
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        var a = new Accent { accent = Color.Parse(dark ? palette.Accent : palette.LightAccent) };
        void Set(string name, Color color) => RegisterSolid(name, color, ref a);
        Color Toward(Color basis, double weight) => Mix(basis, weight, ref a);
        Color Parse(string value) => Color.Parse(value);
        var bright = Parse(palette.Accent);
        foreach (var name in new[] { "Accent", "BrandDot", "SupportIcon" }) Set(name, a.accent);
        Set("PowerConnected", bright);
        Set("PowerConnectedBorder", Interpolate(bright, Colors.White, 0.45));
        if (dark)
        {
            Color canvas = Parse(palette.Canvas), surface = Parse(palette.Surface), border = Parse(palette.Border), selected = Parse(palette.Selected);
            Set("AccentHover", Interpolate(a.accent, Colors.White, 0.3));
            Set("OnAccent", canvas);
            Set("Canvas", canvas);
            Set("Sidebar", Interpolate(canvas, surface, 0.4));
            foreach (var name in new[] { "Surface", "Panel", "Support" }) Set(name, surface);
            Set("Inset", Parse(palette.Inset));
            foreach (var name in new[] { "Border", "SupportBorder", "ProgressTrack", "ProviderRule", "NavyLine" }) Set(name, border);
            Set("FieldBorder", Toward(border, 0.15));
            foreach (var name in new[] { "Hover", "NavHover" }) Set(name, Parse(palette.Hover));
            foreach (var name in new[] { "Selected", "NavActive" }) Set(name, selected);
            Set("SelectedHover", Toward(selected, 0.12));
            Set("ProviderNotice", Toward(surface, 0.06));
            Set("HeroRing", Toward(canvas, 0.22));
            Set("HeroRingInner", Toward(canvas, 0.32));
            Set("PowerBorder", Toward(canvas, 0.32));
            RegisterPaletteResource("GridLine", new SolidColorBrush(Tint(0x14, ref a)), ref a);
        }
        else
        {
            Color canvas = Parse(palette.LightCanvas), inset = Parse(palette.LightInset);
            Color border = Toward(Interpolate(canvas, Colors.Black, 0.1), 0.12);
            Set("AccentHover", Interpolate(a.accent, Colors.Black, 0.18));
            Set("OnAccent", Colors.White);
            Set("Canvas", canvas);
            Set("Sidebar", Interpolate(canvas, Colors.White, 0.6));
            foreach (var name in new[] { "Surface", "Panel" }) Set(name, Colors.White);
            foreach (var name in new[] { "Inset", "Support" }) Set(name, inset);
            foreach (var name in new[] { "Border", "SupportBorder", "ProgressTrack", "ProviderRule" }) Set(name, border);
            Set("FieldBorder", Toward(Interpolate(canvas, Colors.Black, 0.2), 0.15));
            foreach (var name in new[] { "Hover", "NavHover" }) Set(name, Toward(inset, 0.06));
            foreach (var name in new[] { "Selected", "NavActive" }) Set(name, Toward(Colors.White, 0.14));
            Set("SelectedHover", Toward(Colors.White, 0.22));
            Set("ProviderNotice", Toward(Colors.White, 0.07));
        }
    }

    private IBrush ParseBrush(string value) => Brush(value);

    /// <summary>Progress of "check all": the count so far against the servers of the list.</summary>
    private void HandleProbeProgress(int done) => ReportManualProgress(done, Math.Max(done, saved.Servers.Count));

    /// <summary>
    /// Watches the physical network (adapters, addresses, gateways) every five seconds. A change
    /// while a wanted connection is up reconnects it through the recovery path, once the window is idle.
    /// </summary>
    private void InitializeNetworkMonitoring()
    {
        physicalNetwork = PhysicalNetworkMonitor.Fingerprint() ?? "";
        networkTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, async (_, _) =>
        {
            if (closing || suspended) return;
            var current = await Task.Run(PhysicalNetworkMonitor.Fingerprint);
            if (!closing) PhysicalNetworkObserved(current);
        });
        networkTimer.Start();
    }

    /// <summary>What the monitor does with each fingerprint it reads (null: the network could not be read).</summary>
    internal void PhysicalNetworkObserved(string? current)
    {
        if (current is not null && current != physicalNetwork)
        {
            physicalNetwork = current;
            if (wantsConnection && engine.State is ConnectionState.Connected or ConnectionState.Error) pendingNetworkChange = true;
        }
        if (!pendingNetworkChange || busy || resuming || suspended || switching) return;
        pendingNetworkChange = false;
        if (!wantsConnection || !saved.AutoRecover || engine.State is not (ConnectionState.Connected or ConnectionState.Error)) return;
        DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryAttempt, component: DiagnosticComponent.Desktop);
        powerOperation = ResumeAsync(DropForNetworkChangeAsync(powerOperation), L10n.Text("смены сети"));
    }

    /// <summary>The route of the old network is torn down before the recovery connects again.</summary>
    private async Task DropForNetworkChangeAsync(Task? previous)
    {
        if (previous is not null) { try { await previous; } catch { } }
        if (!closing) await engine.DisconnectAsync();
    }

    /// <summary>Fills the rule-action and DNS lists, then shows the saved routing policy.</summary>
    private void InitializeRouting()
    {
        var actions = Enum.GetValues<RouteAction>().Select(ActionName).ToArray();
        DomainAction.ItemsSource = actions;
        ApplicationAction.ItemsSource = actions;
        DomainAction.SelectedIndex = ApplicationAction.SelectedIndex = 0;
        DnsSelector.ItemsSource = Enum.GetValues<DnsProfile>().Select(DnsName).ToArray();
        UpdateRoutingUi();
    }

    private static string DnsName(DnsProfile profile) => profile switch
    {
        DnsProfile.System => L10n.Text("Как у провайдера или системы"),
        DnsProfile.Custom => L10n.Text("Свой DNS"),
        _ => profile.ToString(),
    };

    private static string ResultLabel(string value) => string.IsNullOrWhiteSpace(value) ? L10n.Text("нет ответа") : value;

    /// <summary>A window lower than 760 or narrower than 1180 pixels gets the smaller power stage and location column.</summary>
    private void UpdateCompactHome()
    {
        bool compact = ClientSize.Height < 760 || ClientSize.Width < 1180;
        ConnectionPage.Classes.Set("compact", compact);
        double stage = compact ? 136 : 172, button = compact ? 96 : 118;
        PowerStage.Width = PowerStage.Height = stage;
        PowerButton.Width = PowerButton.Height = button;
        PowerButton.CornerRadius = PowerGlow.CornerRadius = new CornerRadius(button / 2);
        PowerGlow.Width = PowerGlow.Height = button;
        ConnectionStack.Spacing = compact ? 10 : 16;
        var column = new GridLength(compact ? 320 : 372);
        WorkspaceGrid.ColumnDefinitions[1].Width = column;
        ConnectionPage.ColumnDefinitions[1].Width = column;
    }

    /// <summary>The flag of the country in use while connected, else of the selected one.</summary>
    private void UpdateConnectionFlag()
    {
        var code = (engine.State == ConnectionState.Connected ? activeProfile : Selected)?.CountryCode;
        var converter = this.FindResource("CountryFlag") as IValueConverter ?? CreateFlagConverter();
        ConnectionFlag.Source = converter.Convert(code, typeof(IImage), null, CultureInfo.CurrentCulture) as IImage;
        ConnectionFlag.IsVisible = ConnectionFlag.Source is not null;
    }

    /// <summary>The provider card of the connection page and the location header, from the active subscription.</summary>
    private void UpdateWelvifenHome()
    {
        var now = SubscriptionClock();
        bool any = saved.Servers.Count > 0 || saved.SubscriptionUrl is not null;
        var name = saved.SubscriptionLabel ?? saved.ProviderName ?? (saved.SubscriptionUrl is { } url ? new Uri(url).IdnHost : null);
        HomeProviderName.SourceText = any ? name ?? L10n.Text("Импорт ключей") : L10n.Text("Добавьте подписку");
        HomeProviderLogo.Png = SubscriptionProviderLogo.Png = saved.ProviderLogoPng;
        HomeProviderLogo.IsVisible = SubscriptionProviderLogo.IsVisible = saved.ProviderLogoPng is not null;
        bool expired = saved.ExpiresAt is { } expires && expires <= now;
        bool exhausted = saved.TotalBytes is > 0 && saved.UsedBytes >= saved.TotalBytes;
        HomeProviderStatus.Text = !any ? L10n.Text("Нет подписки") : refreshingSubscription ? L10n.Text("Обновляется…")
            : expired ? L10n.Text("Истекла") : exhausted ? L10n.Text("Трафик исчерпан") : L10n.Text("Активна");
        HomeProviderDot.Classes.Set("connected", any && !expired && !exhausted);
        HomeProviderDot.Classes.Set("connecting", refreshingSubscription);
        HomeProviderGlow.IsVisible = any;
        HomeProviderAddIcon.IsVisible = !any;
        HomeSubscriptionSummary.IsVisible = any;
        bool quota = saved.TotalBytes is > 0 && saved.UsedBytes is >= 0;
        HomeTrafficFrame.IsVisible = quota;
        HomeTrafficAmount.Text = quota ? SubscriptionUpdates.RemainingTraffic(saved.UsedBytes, saved.TotalBytes) : "";
        HomeTrafficBar.Value = quota ? Math.Clamp(100.0 * (1.0 - (double)saved.UsedBytes!.Value / saved.TotalBytes!.Value), 0, 100) : 0;
        HomeSubscriptionTerm.IsVisible = saved.ExpiresAt is not null;
        HomeSubscriptionExpires.Text = saved.ExpiresAt is { } until ? L10n.Format("Действует до {0:dd.MM.yyyy}", until.ToLocalTime()) : "";
        HomeSubscriptionDays.Text = saved.ExpiresAt is null ? "" : SubscriptionUpdates.RemainingTime(saved.ExpiresAt, now);
        HomeProviderMessage.Text = saved.ProviderMessage;
        HomeProviderInfo.IsVisible = !string.IsNullOrWhiteSpace(saved.ProviderMessage);
        SetProviderLink(HomeProviderChannel, saved.ProviderChannelUrl);
        SetProviderLink(HomeProviderLink, saved.ProviderSupportUrl);
        SetProviderLink(HomeProviderWebsite, saved.ProviderWebsiteUrl);
        HomeProviderLinks.IsVisible = HomeProviderChannel.IsVisible || HomeProviderLink.IsVisible || HomeProviderWebsite.IsVisible;
        HomeProviderRule.IsVisible = HomeProviderInfo.IsVisible || HomeProviderLinks.IsVisible;
        HomeProviderUpdated.Text = saved.UpdatedAt is { } updated ? L10n.Format("Обновлено {0:dd.MM HH:mm}", updated.ToLocalTime()) : "";
        HomeRefreshSubscription.IsVisible = saved.SubscriptionUrl is not null;
        HomeRefreshSubscription.IsEnabled = refreshingSubscription || (!busy && !closing);
        HomeRefreshLabel.Text = refreshingSubscription ? L10n.Text("Отменить") : L10n.Text("Обновить");
        ServerCount.Text = saved.Servers.Count.ToString(L10n.Culture);
        LocationCountBadge.IsVisible = saved.Servers.Count > 0;
    }

    /// <summary>The star of a location row: adds the row's server to the favourites or removes it.</summary>
    private void ToggleRowFavorite(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id } || closing) return;
        e.Handled = true;
        var favorites = saved.FavoriteIds.ToHashSet();
        if (!favorites.Add(id)) favorites.Remove(id);
        if (CommitPreferences(saved with { FavoriteIds = favorites.ToList() })) FilterServers();
    }

    private void FavoritesOnlyChanged(object? sender, RoutedEventArgs e)
    {
        if (!loading) FilterServers();
    }

    /// <summary>The provider picker of the connection page: the library with switch, refresh and delete.</summary>
    private void ToggleProviderPopup(object? sender, RoutedEventArgs e)
    {
        if (closing) return;
        UpdateHomeProviders();
        ProviderPopup.IsOpen = !ProviderPopup.IsOpen;
    }

    /// <summary>The offered release's change list, on the publisher's site (HTTPS only).</summary>
    private void OpenUpdateChanges(object? sender, RoutedEventArgs e)
    {
        if (currentUpdateOffer?.Manifest.ChangelogUrl is { } url) OpenSupport(url);
    }

    /// <summary>Stops the running update check or download; the installed version stays.</summary>
    private void CancelApplicationUpdate(object? sender, RoutedEventArgs e) => updateCancellation?.Cancel();

    /// <summary>Index 0 follows the device; a change is saved and applies fully after a restart.</summary>
    private void LanguageChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (loading || LanguageSelector.SelectedIndex < 0) return;
        var language = LanguageSelector.SelectedIndex == 0 ? L10n.System : L10n.Languages[LanguageSelector.SelectedIndex - 1].Code;
        if (language == saved.Language) return;
        if (!CommitPreferences(saved with { Language = language }))
        {
            loading = true;
            LanguageSelector.SelectedIndex = saved.Language == L10n.System ? 0 : L10n.Languages.ToList().FindIndex(l => l.Code == saved.Language) + 1;
            loading = false;
            return;
        }
        L10n.Configure(language);
        UpdateLanguageResources();
        Notice.Text = L10n.Text("Язык сохранён. Все надписи сменятся после перезапуска приложения.");
    }
}
