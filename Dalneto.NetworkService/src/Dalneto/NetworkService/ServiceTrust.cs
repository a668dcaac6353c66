using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalneto.NetworkService;

/// <summary>
/// Where the network service lives and what it trusts. It runs as SYSTEM, so it installs and runs
/// only files whose SHA-256 its own build pinned, keeps its files in folders only administrators
/// can change, and refuses paths that pass through links.
/// </summary>
internal static partial class ServiceTrust
{
    private const string Folder = "Welvifen Network Service";

    /// <summary>The installed service and its engines, under Program Files.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Folder);

    /// <summary>The guard owner record and the last error, under ProgramData, where ordinary users
    /// may create folders; ProtectDirectory takes it over before use.</summary>
    public static string StateRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Folder);

    /// <summary>Client: files of the desktop program's folder the service relies on (its xray);
    /// Engines: the files the service copies into Root and runs. Compiled in from
    /// service-pins.json, which the build writes from the release's engines.</summary>
    public static ServicePins Pins => pins.Value;

    private static readonly Lazy<ServicePins> pins = new(() =>
    {
        using var stream = typeof(ServiceTrust).Assembly.GetManifestResourceStream("service-pins.json")
            ?? throw new InvalidOperationException("This build of the network service pins no files; build it with -p:EnginesDirectory=<engines>.");
        return Checked(JsonSerializer.Deserialize<ServicePins>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    });

    internal static ServicePins Checked(ServicePins? loaded)
    {
        if (loaded?.Client is not { Count: > 0 } || loaded.Engines is not { Count: > 0 }) throw new InvalidDataException("The pin list is incomplete.");
        foreach (var (relative, hash) in loaded.Client.Concat(loaded.Engines))
            if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(part => part is "" or "." or "..")
                || hash is not { Length: 64 } || !hash.All(Uri.IsHexDigit))
                throw new InvalidDataException("A pinned file entry is malformed.");
        return loaded;
    }

    /// <summary>Every pinned file exists below root, reached through no link, with its pinned SHA-256.</summary>
    public static void Verify(string root, IReadOnlyDictionary<string, string> pins)
    {
        if (pins.Count == 0) throw new UnauthorizedAccessException("Nothing is pinned.");
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        foreach (var (relative, expected) in pins)
        {
            var path = Path.GetFullPath(Path.Combine(folder, relative));
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("A pinned path leaves its folder.");
            NoLinks(path);
            if (!File.Exists(path)) throw new UnauthorizedAccessException($"{relative} is missing.");
            // Sharing only reads keeps the file from being rewritten while it is hashed.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"{relative} does not match its pin.");
        }
    }

    /// <summary>Refuses a path when it or any folder above it that exists is a link (symbolic link,
    /// junction or other reparse point): a privileged copy, delete or run must not be redirected.</summary>
    public static void NoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (!entry.Exists && entry.LinkTarget is null) continue;
            if (entry.LinkTarget is not null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException("The path passes through a link: " + current);
        }
    }

    /// <summary>Creates the folder, or takes over an existing one, with only SYSTEM and
    /// administrators allowed in, owned by administrators and inheriting nothing from above.</summary>
    public static void ProtectDirectory(string path)
    {
        NoLinks(path);
        var security = new DirectorySecurity();
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        var directory = new DirectoryInfo(path);
        if (directory.Exists) directory.SetAccessControl(security);
        else directory.Create(security);
        NoLinks(path);
    }

    /// <summary>An app id as brand files write it (Branding's rule); what a client states and the
    /// owner record holds is checked before the service acts on it.</summary>
    public static string Identity(string appId)
        => appId is { Length: <= 100 } && AppIdPattern().IsMatch(appId) ? appId : throw new InvalidDataException("The app id is malformed.");

    [GeneratedRegex("^[a-z0-9]+(\\.[a-z0-9-]+)+$")]
    private static partial Regex AppIdPattern();
}
