using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed record ServiceRequest(string Command)
{
}
