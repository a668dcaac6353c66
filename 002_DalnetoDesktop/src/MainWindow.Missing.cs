using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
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

    private IElevator elevator => throw new NotImplementedException();
    private string profileHash(ServerProfile profile) => throw new NotImplementedException();
    private bool CommitPreferences(SavedState next) => throw new NotImplementedException();
    private void AlignHomeNotice() => throw new NotImplementedException();
    private void ApplyPaletteResources() => throw new NotImplementedException();
    private IBrush ParseColor(string value) => throw new NotImplementedException();
    private void HandleProbeProgress(int done) => throw new NotImplementedException();
    private void InitializeNetworkMonitoring() => throw new NotImplementedException();
    private void InitializeRouting() => throw new NotImplementedException();
    private static string ResultLabels(string value) => throw new NotImplementedException();
    private void UpdateCompactHome() => throw new NotImplementedException();
    private void UpdateConnectionFlag() => throw new NotImplementedException();
    private void UpdateWelvifenHome() => throw new NotImplementedException();
    private void ToggleRowFavorite(object? sender, RoutedEventArgs e) => throw new NotImplementedException();
}
