/*
 * Lists what can start a subscription refresh: schedule, connection, or user.
 */
namespace Dalneto.Desktop.Services;

public enum SubscriptionRefreshReason
{
    Scheduled,
    Connected,
    Manual,
}
