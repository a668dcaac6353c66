using Avalonia.Controls;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    private Task InstallApplicationUpdateAsync() => throw new NotImplementedException();
    private Task PrepareOfferedUpdateAsync(string signedJson) => throw new NotImplementedException();
    private void RefreshOfferedUpdateButtons() => throw new NotImplementedException();
    private void SetUpdateBusy(bool value) => throw new NotImplementedException();
}
