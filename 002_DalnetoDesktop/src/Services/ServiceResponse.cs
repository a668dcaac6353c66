using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public record ServiceResponse
{
    public bool Ready { get; init; }
}
