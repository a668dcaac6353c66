/*
 * Downloads, verifies and installs application updates offered in the modal, keeping the modal
 * text, the settings status line and the buttons in step. The cancellation source in
 * updateCancellation marks a running preparation and installingApplicationUpdate marks an install;
 * RefreshOfferedUpdateButtons reads both flags and preparedUpdate, and SetUpdateBusy calls it on
 * every change. An install can only start once preparation has left a preparedUpdate, and a
 * successful hand-off closes the window.
 */
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    // Downloads and checks the offered release in the background; the modal shows how far it got and
    // then offers to install it. Closing the modal during the download cancels it (DismissModal).
    private async Task PrepareOfferedUpdateAsync(string signedJson)
    {
        // Only one preparation at a time: a running check or download (non-null
        // updateCancellation), an install in progress or a closing window makes the call return
        // without doing anything.
        if (updateCancellation is not null || closing || installingApplicationUpdate) return;
        using var cancellation = new CancellationTokenSource();
        // Published before SetUpdateBusy so that RefreshOfferedUpdateButtons already sees a
        // running download and disables the download button; CancelApplicationUpdate cancels
        // through this field.
        updateCancellation = cancellation;
        SetUpdateBusy(true);
        ModalUpdateProgress.IsVisible = ModalUpdateState.IsVisible = true;
        ModalUpdateProgress.IsIndeterminate = true;
        ModalUpdateState.Text = AppUpdateStatus.Text = L10n.Text("Готовим загрузку обновления…");
        try
        {
            // A workspace of another version is no longer wanted.
            DiscardPreparedUpdate();
            // The Progress instance is created here on the UI thread, so ShowUpdateProgress
            // reports are posted back to that thread.
            preparedUpdate = await UpdatePreparer(signedJson, new Progress<UpdatePreparationProgress>(ShowUpdateProgress), cancellation.Token);
            ModalUpdateState.Text = AppUpdateStatus.Text = L10n.Format("Версия {0} загружена и проверена. Для установки приложение перезапустится.", preparedUpdate.Version);
        }
        catch (ProfileException exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateCheckFailed, exception, null, DiagnosticComponent.Updates);
            ModalUpdateState.Text = AppUpdateStatus.Text = exception.Message;
        }
        catch (OperationCanceledException)
        {
            if (!closing) ModalUpdateState.Text = AppUpdateStatus.Text = L10n.Text("Загрузка обновления отменена.");
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateCheckFailed, exception, null, DiagnosticComponent.Updates);
            if (!closing) ModalUpdateState.Text = AppUpdateStatus.Text = L10n.Text("Не удалось загрузить обновление. Проверьте подключение и повторите попытку.");
        }
        finally
        {
            // Cleared before the using declaration disposes the source at the end of the method,
            // so no later Cancel reaches a disposed source through this field.
            updateCancellation = null;
            if (!closing)
            {
                ModalUpdateProgress.IsVisible = false;
                SetUpdateBusy(false);
            }
        }
    }

    private void ShowUpdateProgress(UpdatePreparationProgress progress)
    {
        if (closing) return;
        var transfer = progress.Stage is UpdatePreparationStage.Downloading or UpdatePreparationStage.FullPackage or UpdatePreparationStage.Retrying;
        ModalUpdateProgress.IsIndeterminate = !transfer || progress.Total <= 0;
        // Percent of bytes transferred, capped at 100: 30 MB done of 120 MB gives 25.
        if (transfer && progress.Total > 0) ModalUpdateProgress.Value = Math.Min(100, progress.Done * 100.0 / progress.Total);
        // Done and total come first, then the speed only when it is positive and the time left
        // only when it is known; a SecondsLeft of 90 formats as 0:01:30 with the g format.
        var amount = L10n.Format("{0} из {1}", FormatTraffic(progress.Done), FormatTraffic(progress.Total))
            + (progress.BytesPerSecond > 0 ? L10n.Format(" · {0}/с", FormatTraffic(progress.BytesPerSecond)) : "")
            + (progress.SecondsLeft is { } left ? L10n.Format(" · осталось {0:g}", TimeSpan.FromSeconds(left)) : "");
        // Any stage not listed here gets the checksum message.
        ModalUpdateState.Text = progress.Stage switch
        {
            UpdatePreparationStage.Checking => L10n.Text("Ищем файлы, которые уже есть на компьютере…"),
            UpdatePreparationStage.Downloading => L10n.Format("Загружаем изменения: {0}", amount),
            UpdatePreparationStage.FullPackage => L10n.Format("Загружаем полный пакет: {0}", amount),
            UpdatePreparationStage.Retrying => L10n.Format("Связь прервалась, продолжаем загрузку: {0}", amount),
            UpdatePreparationStage.Extracting => L10n.Text("Собираем новую версию…"),
            _ => L10n.Text("Проверяем контрольные суммы…"),
        };
    }

    // Hands the prepared workspace to the installer (Linux: the installed package's updater; otherwise
    // the helper started from the new version), then quits so that the program's files can be replaced.
    private async Task InstallApplicationUpdateAsync()
    {
        // Needs a prepared workspace and no running preparation, install or close.
        if (preparedUpdate is not { } update || installingApplicationUpdate || updateCancellation is not null || closing) return;
        // Raised before the first await so that a second click returns at the guard above.
        installingApplicationUpdate = true;
        SetUpdateBusy(true);
        ModalUpdateState.IsVisible = true;
        ModalUpdateState.Text = AppUpdateStatus.Text = L10n.Text("Запускаем установку обновления…");
        try
        {
            // A copy run from the user's own folder (not the /opt package) updates itself like on Windows.
            if (UpdateAsyncInstaller is { } installer && LinuxUpdate.Installed) await installer(update);
            else UpdateInstallerLauncher(update);
            // Set before Close so that the finally block leaves the busy state on while the
            // program quits.
            updateHandedOff = true;
            quitRequested = true;
            Close();
        }
        catch (ProfileException exception)
        {
            ModalUpdateState.Text = AppUpdateStatus.Text = exception.Message;
        }
        catch (Exception exception)
        {
            DiagnosticJournal.Current.Record(DiagnosticCode.UpdateCheckFailed, exception, null, DiagnosticComponent.Updates);
            ModalUpdateState.Text = AppUpdateStatus.Text = L10n.Text("Не удалось запустить установку обновления. Текущая версия сохранена.");
        }
        finally
        {
            // Only a failed hand-off clears the flags; preparedUpdate is kept, so the button still
            // offers the install and the user can retry.
            if (!updateHandedOff)
            {
                installingApplicationUpdate = false;
                SetUpdateBusy(false);
            }
        }
    }

    // The modal's download button installs once the offered version is prepared; nothing can be started
    // twice while a check, a download or an install runs.
    private void RefreshOfferedUpdateButtons()
    {
        // The prepared workspace counts only for the version currently offered: a workspace for
        // 2.1 under an offer of 2.2 leaves the button on download.
        var prepared = preparedUpdate is { } update && currentUpdateOffer?.Manifest.Version == update.Version;
        ModalUpdateButton.Content = prepared ? L10n.Text("Установить и перезапустить") : L10n.Text("Скачать обновление");
        ModalUpdateButton.IsEnabled = updateCancellation is null && !installingApplicationUpdate;
        ModalSkipUpdate.IsEnabled = ModalAcknowledge.IsEnabled = !installingApplicationUpdate;
    }

    private void SetUpdateBusy(bool value)
    {
        CheckUpdateButton.IsEnabled = !value;
        AppUpdateProgress.IsVisible = value;
        AppUpdateProgress.IsIndeterminate = true;
        RefreshOfferedUpdateButtons();
    }
}
