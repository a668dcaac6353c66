/*
 * Covers the ways a subscription address reaches the app from outside. These are browser links
 * parsed by BrowserImport, a link handed from a second launch to the running instance, a launch
 * from another session, and QR images decoded by QrImport. Launch and Png are internal so other
 * test classes can reuse them. Parsing rejects an http subscription address, unknown schemes and
 * links without an import target, all with ProfileException.
 */
using System.Diagnostics;
using Dalneto.Core;
using Dalneto.Desktop;
using Dalneto.Desktop.Services;
using SkiaSharp;
using ZXing;
using ZXing.QrCode;

namespace Dalneto.Tests.Subscriptions;

public class BrowserImportTests
{
    const string Target = "https://127.0.0.1:8443/sub/demo";

    [Fact]
    public void BrowserLinksYieldOnlyAnHttpsSubscription()
    {
        var encoded = Uri.EscapeDataString(Target);
        // The address may sit escaped in the path, or in a url query parameter with an upper-case
        // scheme.
        Assert.Equal(Target, BrowserImport.Parse("welvifen://import/" + encoded));
        Assert.Equal(Target, BrowserImport.Parse("WELVIFEN://import?url=" + encoded));
        // The second accepted scheme carries the address unescaped in its path.
        Assert.Equal(Target, BrowserImport.Parse("luma://add/" + Target));
        Assert.Throws<ProfileException>(() => BrowserImport.Parse("welvifen://import/" + Uri.EscapeDataString("http://127.0.0.1/sub")));
        Assert.Throws<ProfileException>(() => BrowserImport.Parse("other://import/" + encoded));
        Assert.Throws<ProfileException>(() => BrowserImport.Parse("welvifen://settings"));
        // Pasted browser links reach the import as their subscription address.
        Assert.Equal(Target, SubscriptionInputNormalizer.Normalize(" <welvifen://import/" + encoded + ">\u200B"));
    }

    [Fact]
    public async Task ASecondLaunchHandsItsLinkToTheRunningInstance()
    {
        // The second listener takes the name over after the first one stopped, as after a restart.
        for (var launch = 0; launch < 2; launch++)
        {
            using var stop = new CancellationTokenSource();
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var listener = BrowserImport.ListenAsync(link => received.TrySetResult(link), stop.Token);
            // An http link is sent first. Only the first link passed to TrySetResult counts, so
            // the assertion below fails if the listener hands this one on.
            await BrowserImport.SendAsync("welvifen://import/" + Uri.EscapeDataString("http://127.0.0.1/plain"), CancellationToken.None);
            // The pass index is appended so each pass's link differs.
            var link = $"welvifen://import/{Uri.EscapeDataString(Target)}{launch}";
            await BrowserImport.SendAsync(link, CancellationToken.None);
            Assert.Equal(link, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            stop.Cancel();
            // The listener must finish after cancellation before the next pass starts its own.
            await listener.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>
    /// Runs the built program (the Welvifen beside the tests) from another Unix session, as another
    /// terminal or autostart does, with its xdg folders under home and no display.
    /// </summary>
    internal static Process Launch(string home, params string[] arguments)
    {
        // setsid starts the program in a new session. --wait makes setsid wait for it and return
        // its exit status.
        var start = new ProcessStartInfo("setsid") { ArgumentList = { "--wait", Path.Combine(AppContext.BaseDirectory, "Welvifen") } };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        // Without DISPLAY the launched program has no display to open.
        start.Environment.Remove("DISPLAY");
        return Process.Start(start)!;
    }

    [Fact]
    public void ALaunchFromAnotherSessionHandsItsLinkToTheInstanceRunningForThisUser()
    {
        var home = Directory.CreateTempSubdirectory("welvifen-launch-").FullName;
        using var instance = Program.InstanceMutex();
        // WaitOne(0) must succeed at once: the test holds the instance mutex, so the launched
        // program finds an instance running.
        Assert.True(instance.WaitOne(0));
        try
        {
            using var stop = new CancellationTokenSource();
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var listener = BrowserImport.ListenAsync(link => received.TrySetResult(link), stop.Token);
            var link = "welvifen://import/" + Uri.EscapeDataString(Target + "/other-session");
            using var launch = Launch(home, "--import", link);
            Assert.True(launch.WaitForExit(30000));
            Assert.Equal(0, launch.ExitCode);
            // Waits synchronously because this test method returns void.
            Assert.Equal(link, received.Task.WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult());
            stop.Cancel();
            listener.Wait(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // The mutex is released in finally so a failure does not leave it held.
            instance.ReleaseMutex();
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void AQrImageIsDecodedLocallyIntoASubscription()
    {
        var link = $"vless://{ProviderStandIn.Uuid}@127.0.0.1:10443?security=none#QR";
        Assert.Equal(link, QrImport.Decode(Png(link)));
        Assert.Equal(Target, QrImport.Decode(Png("welvifen://import/" + Uri.EscapeDataString(Target))));
        Assert.Throws<ProfileException>(() => QrImport.Decode(Png("no subscription here")));
        // Bytes that are not an image are refused, not only images without a subscription.
        Assert.Throws<ProfileException>(() => QrImport.Decode([1, 2, 3]));
    }

    internal static byte[] Png(string text)
    {
        // A 240 by 240 module matrix. Set modules become black pixels and the rest stay
        // transparent.
        var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 240, 240);
        using var bitmap = new SKBitmap(matrix.Width, matrix.Height);
        for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                bitmap.SetPixel(x, y, matrix[x, y] ? SKColors.Black : SKColors.Transparent);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
