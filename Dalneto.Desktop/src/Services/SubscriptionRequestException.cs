using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>The provider refused the request; RetryAt is the time its Retry-After header named, if any.</summary>
public class SubscriptionRequestException(string message, DateTimeOffset? retryAt = null) : ProfileException(message)
{
    public DateTimeOffset? RetryAt { get; } = retryAt;
}
