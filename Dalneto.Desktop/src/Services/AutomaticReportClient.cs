using System.Text;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Posts the daily report to the publisher's report endpoint as the same JSON the Support page
/// previews. Any 2xx answer is a delivery; a redirect is not followed, so a report never lands
/// anywhere but the endpoint the user consented to.
/// </summary>
public sealed class AutomaticReportClient : IDisposable
{
    private readonly HttpClient http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    public async Task SendAsync(string endpoint, DiagnosticReport report, CancellationToken ct)
    {
        var uri = AutomaticReports.Endpoint(endpoint);
        using var content = new StringContent(DiagnosticJournal.Preview(report), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(uri, content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(L10n.Format("Сервер отчётов ответил {0}.", (int)response.StatusCode), null, response.StatusCode);
    }

    public void Dispose() => http.Dispose();
}
