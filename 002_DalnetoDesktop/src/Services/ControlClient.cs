using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class ControlClient
{
    public static void ValidateEndpoint(string endpoint) => throw new NotImplementedException();
    public static bool IsToken(string token) => throw new NotImplementedException();
}
