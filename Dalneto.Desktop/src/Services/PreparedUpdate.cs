/*
 * Carries an update's workspace, install root and version as one immutable value with value
 * equality.
 */
namespace Dalneto.Desktop.Services;

public sealed record PreparedUpdate(string Workspace, string InstallRoot, string Version);
