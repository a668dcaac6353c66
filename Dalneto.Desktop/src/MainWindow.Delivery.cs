using Dalneto.Core;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Shows where a support report goes: the support agent this device is paired with
    /// (SavedState.Control*, checked by SecureStore on load), or, unpaired, the file the user saves.
    /// The pairing inputs and buttons stay hidden: no code pairs a device with support.
    /// </summary>
    private void UpdateDeliveryUi()
    {
        bool linked = saved.ControlEndpoint is { Length: > 0 };
        ReportDestination.Text = linked
            ? L10n.Text("Устройство привязано к службе поддержки: она получает отчёт, который вы отправите.")
            : L10n.Text("Устройство не привязано к службе поддержки. Сохраните отчёт в файл и приложите его к обращению.");
        ReportEndpoint.Text = linked ? L10n.Format("Служба поддержки: {0}", new Uri(saved.ControlEndpoint).Authority) : "";
        ReportEndpoint.IsVisible = linked;
    }
}
