/*
 * Builds the diagnostics page from a journal snapshot, lets the user save it as a ZIP and clears
 * the journal. It also explains how to get TUN access. ShowDiagnostics stores the snapshot in
 * diagnosticPreview, and SaveDiagnostics exports that stored snapshot, so the page must be shown
 * before a save can do anything. The bytes go through ReportSaver when it is set, otherwise
 * through a save-file picker, and the journal records whether the save worked. The elevation
 * prompt on Linux is only a message; on other systems it turns the shared modal into an install
 * prompt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using Dalneto.Desktop.Services;
using Dalneto.Core;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When set, this replaces the file picker in SaveDiagnostics: it gets the suggested file name
    /// and the report bytes and returns whether they were written.
    /// </summary>
    internal Func<string, byte[], Task<bool>>? ReportSaver { get; set; }

    private void ShowDiagnostics(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
        // The snapshot is kept so that a later save exports exactly the events shown here, not
        // whatever the journal holds by then.
        diagnosticPreview = DiagnosticJournal.Current.Create(new DiagnosticContext(
            saved.Mode.ToString(), engine.State.ToString(), saved.Servers.Count,
            saved.AutoRecover, saved.SubscriptionUpdateHours > 0));
        DiagnosticsPreview.Text = DiagnosticJournal.Preview(diagnosticPreview);
        DiagnosticsSummary.Text = L10n.Format("{0} событий · последние 7 дней · без личных ключей",
            diagnosticPreview.Events.Count);
        // The automatic-report text appears only when consent was given for the current report URL
        // and that URL is not null; consent for any other endpoint falls back to the local-only
        // text.
        DiagnosticsStatus.Text = saved.AutomaticReportConsent?.Endpoint == ProductIdentity.Current.ReportUrl &&
                                 ProductIdentity.Current.ReportUrl != null
            ? L10n.Text("Только версия приложения, система, режим соединения и коды ошибок. Без ссылок подписок, ключей, адресов серверов и истории сайтов. Не чаще раза в час. Можно отключить в любой момент.")
            : L10n.Text("Отчёт остаётся на вашем устройстве, пока вы сами его не отправите.");
        // This replaces the consent text, since a journal that cannot be written to disk is lost
        // when the app closes.
        if (!DiagnosticJournal.Current.StorageAvailable)
            DiagnosticsStatus.Text = L10n.Text("Не удалось записать журнал на диск. Сохраните отчёт до закрытия приложения.");
        UpdateAutomaticReportsUi();
        UpdateDeliveryUi();
        SetPage("diagnostics");
    }

    private async void SaveDiagnostics(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
        if (diagnosticPreview is null) return;
        // The button stays disabled for the whole await so a second click cannot start a parallel
        // save; finally enables it again even after a failure.
        SaveDiagnosticsButton.IsEnabled = false;
        try {
            byte[] bytes = DiagnosticJournal.Export(diagnosticPreview);
            // The name is built from the UTC time down to the second.
            string name = $"Dalneto-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip";
            bool written;
            if (ReportSaver != null) written = await ReportSaver(name, bytes);
            else {
                var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions {
                    Title = L10n.Text("Сохранить отчёт Dalneto"),
                    SuggestedFileName = name,
                    DefaultExtension = "zip",
                    FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType(L10n.Text("Архив отчёта")) {
                        Patterns = ["*.zip"]
                    }],
                    ShowOverwritePrompt = true
                });
                // A null file means the picker was cancelled; that is neither recorded nor
                // reported as a failure, and the status text stays as it was.
                written = file != null;
                if (file != null) {
                    await using var stream = await file.OpenWriteAsync();
                    await stream.WriteAsync(bytes);
                }
            }
            if (written) {
                DiagnosticJournal.Current.Record(DiagnosticCode.ReportSaved);
                DiagnosticsStatus.Text = L10n.Text("Отчёт сохранён. Прикрепите ZIP-файл к обращению в поддержку.");
            }
        } catch (Exception error) {
            // Export, picker and write errors all end here and are recorded with the exception.
            DiagnosticJournal.Current.Record(DiagnosticCode.ReportFailed, error);
            DiagnosticsStatus.Text = L10n.Text("Не удалось сохранить отчёт. Выберите другую папку.");
        } finally { SaveDiagnosticsButton.IsEnabled = true; }
    }

    private void ClearDiagnostics(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
        DiagnosticJournal.Current.Clear();
        // This rebuilds the preview from the emptied journal; the status text that ShowDiagnostics
        // sets is then overwritten with the result of the clear.
        ShowDiagnostics(sender, e);
        DiagnosticsStatus.Text = DiagnosticJournal.Current.StorageAvailable
            ? L10n.Text("История технических событий очищена.")
            : L10n.Text("Не удалось очистить журнал на диске. Проверьте права доступа.");
    }

    private void ShowElevationPrompt() {
        // On Linux no install button is offered: the message only lists the manual steps, and the
        // modal keeps the layout ShowMessage gave it.
        if (OperatingSystem.IsLinux()) {
            ShowMessage("Доступ к TUN",
                "Для TUN нужны /dev/net/tun и разрешение CAP_NET_ADMIN для engines/sing-box/sing-box. " +
                "Выполните инструкцию из LINUX.md, затем повторите подключение. Прокси работает без прав администратора.");
            return;
        }
        // ShowMessage resets the modal through PresentModal, so the button changes below must
        // follow it or they would be undone.
        ShowMessage(L10n.Text("Установка сетевой службы"), L10n.Text("Для TUN установите сетевую службу Welvifen. Windows запросит разрешение администратора. Окно приложения останется открытым."));
        ModalRestartButton.Content = L10n.Text("Установить");
        ModalIcon.Kind = "refresh";
        ModalAcknowledge.Classes.Set("primary", false);
        ModalRestartButton.IsVisible = true;
        ModalAcknowledge.Content = L10n.Text("Позже");
        ModalRestartButton.Focus();
    }

    private async void ConfirmElevation(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await RestartElevatedAsync(true);
    /// <summary>
    /// On Linux this shows the prompt instead of restarting; ConfirmElevation passes true and this
    /// handler passes false to RestartElevatedAsync.
    /// </summary>
    private async void RestartAsAdmin(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { if (OperatingSystem.IsLinux()) ShowElevationPrompt(); else await RestartElevatedAsync(false); }
}
