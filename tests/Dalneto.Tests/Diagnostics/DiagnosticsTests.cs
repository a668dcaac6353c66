using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Tests.Diagnostics;

/// <summary>stubs/report/server.py, the publisher's report endpoint, keeping what it receives in Folder.</summary>
public sealed class ReportStandIn : IDisposable
{
    private readonly Process process;
    public string Folder { get; } = Directory.CreateTempSubdirectory().FullName;
    public int Port { get; }

    public ReportStandIn()
    {
        var stubs = Environment.GetEnvironmentVariable("WELVIFEN_STUBS") ?? throw new InvalidOperationException("Run the tests through tests/run.sh.");
        process = Process.Start(new ProcessStartInfo("python3", [Path.Combine(stubs, "report", "server.py"), Folder]) { RedirectStandardOutput = true })!;
        Port = int.Parse(process.StandardOutput.ReadLine()!.Split(' ')[1]);
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

public class DiagnosticsTests(ReportStandIn stand) : IClassFixture<ReportStandIn>
{
    private const string Secret = "vless://0f1e2d3c@198.51.100.7:443?sni=hidden.example#Home";
    private static readonly DiagnosticContext Context = new("Proxy", "Connected", 3, true, true);

    private static string NewJournal()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        DiagnosticJournal.Initialize(directory, DiagnosticLaunch.Normal);
        return directory;
    }

    [Fact]
    public void AReportPreviewsAndExportsWithoutSecretsAndClearEmptiesIt()
    {
        var directory = NewJournal();
        var journal = DiagnosticJournal.Current;
        DiagnosticJournal.RecordLaunch(directory, DiagnosticLaunch.Normal, DiagnosticCode.Success);
        journal.Record(DiagnosticCode.ConnectionReady, component: DiagnosticComponent.Desktop);
        journal.Record(DiagnosticCode.SubscriptionFailed, new HttpRequestException(Secret), Secret, DiagnosticComponent.General);

        var report = journal.Create(Context);
        Assert.Equal(new[] { DiagnosticCode.ConnectionReady, DiagnosticCode.SubscriptionFailed, DiagnosticCode.Success }.Order(),
            report.Events.Select(e => e.Code).Order());
        var preview = DiagnosticJournal.Preview(report);
        using var zip = new ZipArchive(new MemoryStream(DiagnosticJournal.Export(report)));
        Assert.Equal(preview, new StreamReader(zip.GetEntry("report.json")!.Open()).ReadToEnd());
        Assert.Contains("HttpRequestException", preview);
        foreach (var part in new[] { "vless", "0f1e2d3c", "198.51.100.7", "hidden.example" })
            Assert.DoesNotContain(part, preview);
        Assert.True(journal.StorageAvailable);

        journal.Clear();
        Assert.Empty(journal.Create(Context).Events);
        Assert.Empty(Directory.GetFiles(directory));
        Assert.True(journal.StorageAvailable);
    }

    [Fact]
    public void TheNewestEventsSurviveARestartAndAReportReachesBackAWeek()
    {
        var directory = NewJournal();
        for (var i = 0; i < DiagnosticJournal.MaxEvents + 5; i++)
            DiagnosticJournal.Current.Record(DiagnosticCode.RecoveryAttempt, exitCode: i);
        var old = DateTimeOffset.UtcNow.AddDays(-8).ToString("O");
        // An event of last week's run, then a line torn by a crash mid-write.
        File.AppendAllText(Path.Combine(directory, "journal.jsonl"), $"{{\"At\":\"{old}\",\"Code\":\"ConnectionFailed\"}}\n{{\"At\":\"{old}\",\"Co");

        DiagnosticJournal.Initialize(directory, DiagnosticLaunch.Startup);
        var events = DiagnosticJournal.Current.Events;
        Assert.Equal(DiagnosticJournal.MaxEvents, events.Count);
        Assert.Equal((6, DiagnosticLaunch.Normal), (events[0].ExitCode, events[0].Launch));
        Assert.Equal(DiagnosticCode.ConnectionFailed, events[^1].Code);
        var report = DiagnosticJournal.Current.Create(Context);
        Assert.Equal(DiagnosticJournal.MaxEvents - 1, report.Events.Count);
        Assert.DoesNotContain(report.Events, e => e.Code == DiagnosticCode.ConnectionFailed);
    }

    [Fact]
    public void AJournalThatCannotReachTheDiskSaysSoAndKeepsEventsInMemory()
    {
        DiagnosticJournal.Initialize(Path.Combine(Path.GetTempFileName(), "diagnostics"), DiagnosticLaunch.Normal);
        DiagnosticJournal.Current.Record(DiagnosticCode.CleanStartup);
        Assert.False(DiagnosticJournal.Current.StorageAvailable);
        Assert.Single(DiagnosticJournal.Current.Create(Context).Events);
    }

    [Fact]
    public async Task ADueReportIsSentOnceADayOnlyWithConsent()
    {
        var brand = Path.GetTempFileName();
        File.WriteAllText(brand, $$"""{"name":"Welvifen","appId":"example.client.app","reportUrl":"https://127.0.0.1:{{stand.Port}}/reports"}""");
        Environment.SetEnvironmentVariable(Branding.FileVariable, brand);
        try
        {
            Branding.Load();
            var endpoint = ProductIdentity.Current.ReportUrl!;
            NewJournal();
            DiagnosticJournal.Current.Record(DiagnosticCode.ConnectionFailed, new TimeoutException());
            var report = DiagnosticJournal.Current.Create(Context);
            var noon = new DateTimeOffset(DateTime.Today.AddHours(12));
            var consent = new ReportConsent(endpoint, noon.AddDays(-1));

            Assert.Null(AutomaticReports.Pending(report, null, endpoint, null, null, noon));
            Assert.Null(AutomaticReports.Pending(report, consent with { Endpoint = "https://127.0.0.1:9/reports" }, endpoint, null, null, noon));
            var due = AutomaticReports.Pending(report, consent, endpoint, noon.AddDays(-1), noon.AddHours(-2), noon);
            Assert.Same(report, due);
            using (var client = new AutomaticReportClient())
                await client.SendAsync(endpoint, due, CancellationToken.None);
            var received = JsonNode.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(stand.Folder))))!;
            Assert.Equal("ConnectionFailed", (string?)received["events"]![0]!["code"]);
            Assert.Equal("Proxy", (string?)received["context"]!["mode"]);

            // Delivered at noon: not again today, again tomorrow; a try half an hour ago holds the next one.
            Assert.Null(AutomaticReports.Pending(report, consent, endpoint, noon, noon, noon.AddHours(5)));
            Assert.Same(report, AutomaticReports.Pending(report, consent, endpoint, noon, noon, noon.AddDays(1)));
            Assert.Null(AutomaticReports.Pending(report, consent, endpoint, noon.AddDays(-1), noon.AddMinutes(-30), noon));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Branding.FileVariable, null);
            ProductIdentity.Current = new();
        }
    }

    [Fact]
    public async Task AReportTheEndpointRefusesIsNotDelivered()
    {
        using var client = new AutomaticReportClient();
        var report = new DiagnosticReport(DateTimeOffset.UtcNow, "1.0.0", "Linux", Context, []);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.SendAsync($"https://127.0.0.1:{stand.Port}/elsewhere", report, default));
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
    }

    [Theory]
    [InlineData("http://127.0.0.1/reports")]
    [InlineData("https://user:secret@127.0.0.1/reports")]
    [InlineData("https://127.0.0.1/reports#anchor")]
    [InlineData("/reports")]
    public void ABadReportEndpointIsRefusedAndNeverDue(string endpoint)
    {
        Assert.Throws<ProfileException>(() => AutomaticReports.Endpoint(endpoint));
        var report = new DiagnosticReport(DateTimeOffset.UtcNow, "1.0.0", "Linux", Context, []);
        Assert.Null(AutomaticReports.Pending(report, new ReportConsent(endpoint, DateTimeOffset.UtcNow), endpoint, null, null, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void TheSupportAgentPairingIsCheckedOnLoad()
    {
        ControlClient.ValidateEndpoint("https://support.example/agent");
        ControlClient.ValidateEndpoint("http://127.0.0.1:8421/");
        foreach (var bad in new[] { "http://support.example/agent", "https://support.example/agent?token=x", "https://a:b@support.example/" })
            Assert.Throws<ProfileException>(() => ControlClient.ValidateEndpoint(bad));
        var token = new string('A', 43);
        Assert.True(ControlClient.IsToken(token));
        Assert.False(ControlClient.IsToken(token + "\n"));
        Assert.False(ControlClient.IsToken("short"));
    }
}
