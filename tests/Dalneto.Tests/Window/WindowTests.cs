/*
 * Opens the window over an empty profile and clicks each navigation button in turn. It checks the
 * page title and that the button's page is the only visible one, then that the empty-server offer
 * and the disconnected state show.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Dalneto.Desktop;
using static Dalneto.Tests.Window.WindowSession;

namespace Dalneto.Tests.Window;

[Collection("Window")]
public sealed class WindowTests(WindowSession app) : IDisposable
{
    private readonly string profile = Directory.CreateTempSubdirectory("welvifen-window-").FullName;

    public void Dispose() => Directory.Delete(profile, true);

    [Fact]
    public Task EachPageOpensFromItsNavigation() => app.Run(async () =>
    {
        var window = Open(profile);
        var pages = new (Button Nav, Control Page, string Title)[]
        {
            (window.SubscriptionNav!, window.SubscriptionPage!, "Провайдеры"),
            (window.RoutingNav!, window.RoutingPage!, "Маршруты"),
            (window.ToolsNav!, window.ToolsPage!, "Инструменты"),
            (window.SettingsNav!, window.SettingsPage!, "Настройки"),
            (window.ApplicationSupportButton!, window.DiagnosticsPage!, "Поддержка"),
            (window.ConnectionNav!, window.ConnectionPage!, "Подключение"),
        };
        // All six pages, so each click can check that every other page is hidden.
        Control[] all = [.. pages.Select(p => p.Page)];
        foreach (var (nav, page, title) in pages)
        {
            Click(nav);
            Assert.Equal(title, window.PageTitle!.Text);
            Assert.Equal([page], all.Where(p => p.IsVisible));
            // A shown page must have been laid out with some height, unless its arrange pass is
            // still pending after the click.
            Assert.True(page.Bounds.Height > 0 || !page.IsArrangeValid);
        }
        // A fresh profile has no servers: the list is replaced by the add-subscription offer.
        Assert.True(window.EmptyServers!.IsVisible);
        Assert.Equal("Не подключено", window.TopState!.Text);
        window.Close();
        await Until(() => !window.IsVisible);
    });
}
