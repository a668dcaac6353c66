using Avalonia.Controls;
using Dalneto.Core;
using Dalneto.Desktop.Services;

namespace Dalneto.Desktop;

public partial class MainWindow
{
    private void UpdateDeliveryUi() => throw new NotImplementedException();
}
