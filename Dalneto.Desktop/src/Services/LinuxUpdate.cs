/*
 * Hands a prepared update to an external Python helper at a fixed install path and marks per-user
 * update workspaces as ready. LaunchAsync accepts only a GUID-named folder directly under Bucket,
 * starts the helper and waits up to three minutes for it to print READY. MarkReady writes a
 * "ready" file holding the nonce into the matching workspace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public static class LinuxUpdate
{
    public static string Bucket => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        ProductIdentity.StorageName, "updates-linux");

    /// <summary>
    /// The trailing slash is trimmed because the base directory normally ends with one.
    /// </summary>
    public static bool Installed => Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('/') == "/opt/welvifen"
        && File.Exists("/opt/welvifen/welvifen-update");

    public static async Task LaunchAsync(PreparedUpdate update)
    {
        // Only a 32-hex-digit GUID folder directly under Bucket passes; nested or differently
        // named paths throw.
        if (!Installed || Path.GetDirectoryName(update.Workspace) != Bucket
            || !Guid.TryParseExact(Path.GetFileName(update.Workspace), "N", out _)) throw new InvalidDataException();
        var startInfo = new ProcessStartInfo("/usr/bin/python3")
        {
            UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = "/"
        };
        // -I runs Python in isolated mode; the current process id goes last.
        foreach (string argument in new[] { "-I", "/opt/welvifen/welvifen-update", "--user", update.Workspace,
                     Environment.ProcessId.ToString() }) startInfo.ArgumentList.Add(argument);
        using (Process worker = Process.Start(startInfo) ?? throw new IOException("Unable to start Linux update"))
        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
        {
            // Any other first line, including null at end of stream, raises ProfileException; an
            // expired timeout throws cancellation instead.
            if (await worker.StandardOutput.ReadLineAsync(timeout.Token) != "READY")
                throw new ProfileException(L10n.Text("Установка не разрешена или пакет не прошёл проверку. Текущая версия сохранена."));
        }
    }


    public static void MarkReady(string nonce)
    {
        // Rejecting non-GUID nonces keeps separators and ".." out of the combined path.
        if (!Guid.TryParseExact(nonce, "N", out _)) return;
        string workspace = Path.Combine(Bucket, nonce);
        UpdateChunks.EnsureRegularPath(workspace);
        // A missing workspace is silently skipped.
        if (Directory.Exists(workspace)) File.WriteAllText(Path.Combine(workspace, "ready"), nonce);
    }
}
