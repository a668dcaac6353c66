using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dalneto.Desktop;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Window;

/// <summary>The application on Avalonia's headless platform (Skia drawing), shared by the window tests.</summary>
public sealed class WindowSession : IDisposable
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private readonly HeadlessUnitTestSession session = HeadlessUnitTestSession.StartNew(typeof(WindowSession));

    public Task Run(Func<Task> test) => session.Dispatch(async () => { await test(); return 0; }, CancellationToken.None);

    public void Dispose() => session.Dispose();

    /// <summary>The window as App makes it (the public constructor with the real services), over a profile folder of its own.</summary>
    public static MainWindow Open(string profile)
    {
        var window = new MainWindow(new SecureStore(profile));
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Opens the window, pastes a subscription link on the Providers page and presses Add, as a user does.</summary>
    public static Task<MainWindow> OpenWithSubscription(string profile, string url) => Subscribe(Open(profile), url);

    /// <summary>Pastes a subscription link on the Providers page of an open window and presses Add.</summary>
    public static async Task<MainWindow> Subscribe(MainWindow window, string url)
    {
        Click(window.SubscriptionNav!);
        window.SubscriptionInput!.Text = url;
        Click(window.ImportButton!);
        await Until(() => window.ServersList!.ItemCount > 0);
        return window;
    }

    public static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Lets the UI thread run until the condition holds (async handlers, timers), or fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The window did not reach the expected state.");
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }
    }
}

[CollectionDefinition("Window")]
public sealed class WindowCollection : ICollectionFixture<WindowSession>;
