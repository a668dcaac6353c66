/*
 * Groups six update values into one record that is passed around as a unit.
 */
namespace Dalneto.Desktop.Services
{
    /// <summary>
    /// As a positional record, it compares equal when all six values match, and its properties can
    /// only be set at creation.
    /// </summary>
    public sealed record UpdatePlan(
        string Root,
        string Version,
        int OwnerPid,
        long OwnerStarted,
        string Nonce,
        string AppId);
}
