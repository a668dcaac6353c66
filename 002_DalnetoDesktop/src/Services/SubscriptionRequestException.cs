using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public class SubscriptionRequestException : Exception
{
    public DateTimeOffset? RetryAt => throw new NotImplementedException();
}
