using System.Diagnostics;
using Avalonia.Controls;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class UpdateCoordinator
{
    public static Task RecoverFromHelperAsync(string argument) => throw new NotImplementedException();
    public static bool ResumePendingRecovery(string baseDirectory) => throw new NotImplementedException();
    public static Task ApplyFromHelperAsync(string argument) => throw new NotImplementedException();
    public static void PruneAtStartup() => throw new NotImplementedException();
    public static string CurrentVersion => throw new NotImplementedException();
    public static string? FeedAddress => throw new NotImplementedException();
    public static Task<string?> FetchManifestAsync(string address, CancellationToken ct) => throw new NotImplementedException();
    public static Task<PreparedUpdate> PrepareAsync(string envelope, IProgress<UpdatePreparationProgress>? progress = null, CancellationToken cancellationToken = default(CancellationToken)) => throw new NotImplementedException();
    public static void LaunchHelper(PreparedUpdate update) => throw new NotImplementedException();
    public static string Architecture => throw new NotImplementedException();
}
