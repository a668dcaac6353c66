/*
 * Drives the main window to exercise the Providers page and the Tools page. It covers adding
 * subscriptions from clipboard links, base64, JSON and a QR image, cancelling a stalled download,
 * and the subscription library: redirect migration, refresh history, restore, rename, switching
 * and delete. It also covers expiry notices sent through a notify-send script placed first on
 * PATH, and traffic counters and network checks while connected. Each test uses a fresh temporary
 * profile that Dispose deletes, and process-wide changes to the links file, PATH or an environment
 * variable are undone in finally blocks. The window's hooks ClipboardReader, QrPicker,
 * SubscriptionClock and OpenSupportLink replace user input, time and link opening.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Dalneto.Desktop;
using Dalneto.Tests.Engine;
using Dalneto.Tests.Subscriptions;
using static Dalneto.Tests.Window.WindowSession;

namespace Dalneto.Tests.Window;

/// <summary>The Providers page (adding, the library, notifications) and the Tools page (traffic, network check) through the window.</summary>
[Collection("Window")]
public sealed class ProviderAndToolsPageTests(WindowSession app, WindowStandIns provider) : IClassFixture<WindowStandIns>, IDisposable
{
    private readonly string profile = Directory.CreateTempSubdirectory("welvifen-window-").FullName;

    public void Dispose() => Directory.Delete(profile, true);

    /// <summary>
    /// Puts a profile-title header line in front of the provider's links file and base64-encodes
    /// the UTF-8 text. The result is a subscription body whose library entry carries that title.
    /// </summary>
    private string Base64Links(string title) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes($"#profile-title: {title}\n" + File.ReadAllText(provider.Links)));

    /// <summary>Types the text into the Providers page's field and presses Add; returns once the import has ended.</summary>
    private static async Task Add(MainWindow window, string text)
    {
        Click(window.SubscriptionNav!);
        window.SubscriptionInput!.Text = text;
        Click(window.ImportButton!);
        // The import counts as finished once the cancel button is hidden again.
        await Until(() => !window.CancelImportButton!.IsVisible);
    }

    /// <summary>
    /// Library names are sorted ordinally, so the assertions do not depend on the order of the
    /// selector's items.
    /// </summary>
    private static string[] Library(MainWindow window) =>
        [.. window.SubscriptionLibrarySelector!.Items.Select(i => i!.ToString()!).Order(StringComparer.Ordinal)];

    /// <summary>
    /// Exactly one button in the logical tree must have this text as its content, or Single throws.
    /// </summary>
    private static Button ButtonSaying(MainWindow window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == content);

    private static Task Close(MainWindow window)
    {
        window.Close();
        return Until(() => !window.IsVisible);
    }

    [Fact]
    public Task LinksBase64JsonAndAQrImageAddSubscriptionsAndADownloadCancels() => app.Run(async () =>
    {
        var window = Open(profile);
        // Keeps only the lines that hold a scheme separator, dropping headers and blank lines.
        var links = File.ReadAllLines(provider.Links).Where(l => l.Contains("://")).ToArray();
        // Share links in the clipboard: "Вставить из буфера" opens the dialog, which adds them.
        window.ClipboardReader = () => Task.FromResult<string?>(string.Join("\n", links));
        Click(window.SubscriptionNav!);
        Click(window.PagePasteButton!);
        // The modal title confirms the clipboard import before the server count is checked.
        await Until(() => window.ModalTitle!.Text == "Подписка добавлена");
        Assert.Equal(provider.LinkCount, window.ServersList!.ItemCount);
        Click(window.ModalAcknowledge!);

        await Add(window, Base64Links("База64"));
        await Add(window, """{"remarks": "JSON", "outbounds": [{"tag": "proxy", "protocol": "vless", "settings": {"vnext": [{"address": "127.0.0.1", "port": 10450}]}}]}""");
        // Each Add replaces the active subscription, so the list now shows only the JSON's single
        // outbound, named by its remarks.
        Assert.Equal("JSON", Assert.Single(window.ServersList.Items.Cast<Core.ServerProfile>()).DisplayName);

        // A QR image: its link lands in the dialog, and Add imports it.
        window.QrPicker = () => Task.FromResult<byte[]?>(BrowserImportTests.Png(links[0]));
        Click(window.ImportQrButton!);
        // The decoded link appears in the modal's input field before Add is pressed.
        await Until(() => window.ModalInput!.Text == links[0]);
        Click(window.ModalImportButton!);
        await Until(() => window.ModalTitle!.Text == "Подписка добавлена");
        Click(window.ModalAcknowledge!);
        // The base64 entry keeps its title, while the clipboard, JSON and QR entries all carry the
        // same default name, which gives four entries.
        Assert.Equal(["База64", "Подписка", "Подписка", "Подписка"], Library(window));

        // A provider that never answers: the download is cancelled and the library stays as it was.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        window.SubscriptionInput!.Text = $"https://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/sub/silent";
        Click(window.ImportButton!);
        // A short pause makes sure the download is in flight before Cancel is pressed.
        await Task.Delay(300);
        Click(window.CancelImportButton!);
        // Cancelling must end the import within three seconds.
        await Until(() => !window.CancelImportButton.IsVisible, 3);
        Assert.Equal("Загрузка отменена или истёк срок ожидания. Текущая подписка сохранена.", window.Notice!.Text);
        // The library still holds the same four entries.
        Assert.Equal(4, Library(window).Length);
        await Close(window);
    });

    [Fact]
    public Task TheLibrarySwitchesRenamesRefreshesRestoresMigratesAndDeletes() => app.Run(async () =>
    {
        var links = File.ReadAllText(provider.Links);
        var window = Open(profile);
        // An offset added to real time. Raising it moves the window's clock forward without
        // waiting.
        var clock = TimeSpan.Zero;
        // Manual refreshes are at least ten seconds apart; the window's clock steps over that wait.
        window.SubscriptionClock = () => DateTimeOffset.UtcNow + clock;
        try
        {
            await Add(window, Base64Links("Ключи"));
            // The provider moved the subscription (a permanent redirect): the library offers the new address.
            await Add(window, provider.SubscriptionUrl.Replace("/sub/", "/moved/"));
            // The redirected subscription is stored under its own title, next to the base64 one.
            Assert.Equal(["Welvifen Demo", "Ключи"], Library(window));
            Assert.True(window.MigrationOffer!.IsVisible);
            Click(ButtonSaying(window, "Отклонить"));
            Assert.False(window.MigrationOffer.IsVisible);
            // Refreshing at the old address offers it again; checked first, then confirmed.
            Click(window.SubscriptionRefreshNow!);
            await Until(() => window.SubscriptionUpdateStatus!.Text == "Подписка обновлена.");
            Assert.True(window.MigrationOffer.IsVisible);
            // Confirming stays disabled until the new address has been previewed.
            Assert.False(window.ConfirmMigrationButton!.IsEnabled);
            Click(window.PreviewMigrationButton!);
            await Until(() => window.ConfirmMigrationButton.IsEnabled);
            Assert.StartsWith("Проверено: 127.0.0.1, серверов " + provider.LinkCount, window.MigrationDescription!.Text);
            Click(window.ConfirmMigrationButton);
            Assert.False(window.MigrationOffer.IsVisible);

            // The provider drops a server: a refresh at the new address keeps the old list as the previous version.
            File.WriteAllLines(provider.Links, links.Split('\n', StringSplitOptions.RemoveEmptyEntries)[1..]);
            // One minute is well past the ten-second gap between manual refreshes, so this refresh
            // is not held back.
            clock += TimeSpan.FromMinutes(1);
            Click(window.SubscriptionRefreshNow);
            await Until(() => window.ServersList!.ItemCount == provider.LinkCount - 1);
            Assert.False(window.MigrationOffer.IsVisible);
            // One previous version is kept. Its diff against the current list shows the single
            // removed server.
            Assert.Equal(1, window.HistorySelector!.ItemCount);
            Assert.Equal("По сравнению с этой версией: добавлено 0, удалено 1, изменено 0.", window.HistoryDiffText!.Text);
            // Restoring the previous version brings the full list back and adds another history
            // entry, which makes two.
            Click(window.RestoreSubscriptionButton!);
            Assert.Equal(provider.LinkCount, window.ServersList!.ItemCount);
            Assert.Equal(2, window.HistorySelector.ItemCount);
            // In this history, index 0 holds the shortened list, so restoring it brings the count
            // back down by one.
            window.HistorySelector.SelectedIndex = 0;
            Click(window.RestoreVersionButton!);
            Assert.Equal(provider.LinkCount - 1, window.ServersList.ItemCount);

            window.SubscriptionNameInput!.Text = "Демо";
            Click(ButtonSaying(window, "Переименовать"));
            Assert.Equal(["Демо", "Ключи"], Library(window));
            // Switching on the page, then back on the home card.
            window.SubscriptionLibrarySelector!.SelectedItem = window.SubscriptionLibrarySelector.Items.Single(i => i!.ToString() == "Ключи");
            Assert.Equal(provider.LinkCount, window.ServersList.ItemCount);
            Assert.Equal("Ключи", window.ProviderNameLabel!.Text);
            Click(window.ProviderPickerButton!);
            // Waits until the popup is open and its buttons exist in the visual tree.
            await Until(() => window.ProviderPopup!.IsOpen && window.HomeProviders!.GetVisualDescendants().OfType<Button>().Any());
            // Picks the home-card button whose automation name is the renamed subscription.
            Click(window.HomeProviders!.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("subscription-choice") && AutomationProperties.GetName(b) == "Демо"));
            await Until(() => window.ServersList.ItemCount == provider.LinkCount - 1);
            Assert.Equal("Демо", window.SubscriptionLibrarySelector.SelectedItem!.ToString());

            // Deleting the other subscription asks first.
            window.InactiveSubscriptions!.SelectedIndex = 0;
            Click(ButtonSaying(window, "Удалить выбранную подписку"));
            Assert.True(window.ModalDeleteButton!.IsVisible);
            Click(window.ModalDeleteButton);
            // Deletion finishes after the confirmation, so the test waits for the library to
            // shrink.
            await Until(() => Library(window).Length == 1);
            Assert.Equal(["Демо"], Library(window));
            await Close(window);
        }
        finally { File.WriteAllText(provider.Links, links); }
    });

    [Fact]
    public Task ASubscriptionNearItsEndIsAnnouncedOnceThroughNotifySend() => app.Run(async () =>
    {
        // Starts a subscription server with the token "near", an expiry 1.5 days away and 95 GB
        // used. The call returns its port.
        var port = provider.Start(Path.Combine(ProviderFixture.Repository, "stubs", "provider", "subscription.py"),
            "--links", provider.Links, "--token", "near", "--expire-days", "1.5", "--used-gb", "95");
        // notify-send first on PATH: it writes down what it was asked to show, or, while "off" exists, marks it and fails.
        var bin = Directory.CreateDirectory(Path.Combine(profile, "bin")).FullName;
        // The script appends a line to "off" and exits with status 1 while "off" exists. Otherwise
        // it appends its arguments, each followed by "|", as one line to "sent".
        var (sent, off) = (Path.Combine(bin, "sent"), Path.Combine(bin, "off"));
        File.WriteAllText(off, "");
        File.WriteAllText(Path.Combine(bin, "notify-send"), $"#!/bin/sh\n[ -e '{off}' ] && echo >> '{off}' && exit 1\nprintf '%s|' \"$@\" >> '{sent}'\necho >> '{sent}'\n");
        // 0b111_101_101 is mode 0755, so the script can be executed.
        File.SetUnixFileMode(Path.Combine(bin, "notify-send"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending bin makes this script the notify-send that is found first. The old PATH is
        // restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // Opening with the subscription runs the first check while "off" exists, so that
            // delivery fails.
            var window = await OpenWithSubscription(profile, $"https://127.0.0.1:{port}/sub/near");
            // A notice the desktop did not take is not counted as shown: the next check tries again.
            Assert.True(new FileInfo(off).Length > 0 && !File.Exists(sent));
            // With "off" gone, saving the notification preferences runs the check again, and
            // delivery now succeeds.
            File.Delete(off);
            Click(window.SettingsNav!);
            Click(window.SaveNotificationsButton!);
            // Two notices are sent, one for the expiry (1.5 days shows as 2 days) and one for the
            // remaining traffic. Each line is the app name, the title and the body.
            Assert.Equal([
                "--app-name=Welvifen|Dalneto · Подписка|Подписка заканчивается через 2 дн.|",
                "--app-name=Welvifen|Dalneto · Подписка|Остаток трафика подписки — меньше 10%.|"], File.ReadAllLines(sent));
            // Later checks (saving the preferences, the next start) stay quiet.
            Click(window.SaveNotificationsButton!);
            await Close(window);
            window = Open(profile);
            Click(window.SaveNotificationsButton!);
            // Neither the second save nor the reopened window added a line, so there are still
            // exactly two.
            Assert.Equal(2, File.ReadAllLines(sent).Length);
            await Close(window);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    });

    /// <summary>
    /// Subscribes, switches to proxy mode, connects and returns once the window reports the
    /// connected state.
    /// </summary>
    private async Task<MainWindow> Connected()
    {
        var window = await OpenWithSubscription(profile, provider.SubscriptionUrl);
        Click(window.ProxyModeButton!);
        Click(window.PowerButton!);
        await Until(() => window.TopState!.Text == "Подключено", 60);
        return window;
    }

    [Fact]
    public Task TrafficThroughTheConnectionShowsOnTheToolsPage() => app.Run(async () =>
    {
        var window = await Connected();
        Click(window.ToolsNav!);
        // Traffic through the system proxy the connection set (a browser's path).
        var port = int.Parse(ProviderFixture.Gsettings("org.gnome.system.proxy.http port"));
        // This client sends its requests through the system proxy port that the connection
        // configured.
        using var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{port}"), UseProxy = true });
        // Three fetches through the proxy produce traffic for the counters to show.
        for (var i = 0; i < 3; i++) await client.GetStringAsync(provider.SubscriptionUrl);
        await Until(() => window.TrafficTotals!.Text is { } totals && totals.StartsWith("Получено") && !totals.StartsWith("Получено 0 Б"));
        await Until(() => window.TrafficSpeed!.Text!.StartsWith("↓ "));
        Click(window.PowerButton!);
        // After disconnecting, the totals show the no-connection text and the speed shows a dash.
        await Until(() => window.TrafficTotals!.Text == "Нет активного соединения");
        Assert.Equal("—", window.TrafficSpeed!.Text);
        await Close(window);
    });

    private static bool HasIpv6Loopback()
    {
        // Binding a TCP socket to ::1 on port 0 succeeds only where an IPv6 loopback exists. This
        // decides the expected IPv6 answer.
        try { using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp); socket.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0)); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public Task TheNetworkCheckShowsAddressesDirectlyAndThroughTheVpnAndFindsAPortal() => app.Run(async () =>
    {
        // Two instances of the inspection script run: one answers address queries, and the second
        // runs with --portal.
        var addresses = provider.Start(Path.Combine(ProviderFixture.Repository, "stubs", "network", "inspection.py"));
        var portal = provider.Start(Path.Combine(ProviderFixture.Repository, "stubs", "network", "inspection.py"), "--portal");
        // Points the window's network inspection at these local endpoints for IPv4, IPv6 and the
        // portal check. The variable is cleared again in finally.
        Environment.SetEnvironmentVariable("WELVIFEN_NETWORK_INSPECTION",
            $"ipv4=http://127.0.0.1:{addresses}/ ipv6=http://[::1]:{addresses}/ portal=http://127.0.0.1:{portal}/generate_204");
        try
        {
            var window = await Connected();
            Click(window.ToolsNav!);
            Click(window.NetworkCheckButton!);
            // The check is over once the button shows its idle caption again.
            await Until(() => window.NetworkCheckButton!.Content as string == "Проверить IPv4 и IPv6");
            // Lines: the system's route over IPv4 and IPv6, then through the VPN's local proxy.
            var ipv6 = HasIpv6Loopback() ? "::1" : "нет ответа";
            // Compares only the text after each line's ": ". The expected order is the direct IPv4
            // and IPv6 results first, then the same two through the VPN.
            Assert.Equal(["127.0.0.1", ipv6, "127.0.0.1", ipv6], window.NetworkCheckResult!.Text!.Split('\n').Select(l => l[(l.IndexOf(": ") + 2)..]));

            Uri? opened = null;
            // Captures the URI that the open button passes, so the test can assert on it.
            window.OpenSupportLink = uri => opened = uri;
            Click(window.PortalCheckButton!);
            await Until(() => window.PortalCheckButton!.IsEnabled);
            Assert.Equal($"Сеть может требовать входа. Адрес страницы: http://127.0.0.1:{portal}", window.PortalResultText!.Text);
            Click(window.PortalOpenButton!);
            // The portal open button passes the portal server's /login address.
            Assert.Equal(new Uri($"http://127.0.0.1:{portal}/login"), opened);
            await Close(window);
        }
        finally { Environment.SetEnvironmentVariable("WELVIFEN_NETWORK_INSPECTION", null); }
    });
}
