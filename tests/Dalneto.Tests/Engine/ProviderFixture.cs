/*
 * Builds the shared environment for the engine tests. The constructor runs stubs/engines.sh to lay
 * out an engines folder inside a fresh temporary folder, starts stubs/provider/proxy.py with a
 * links file, forms the health URL from the port on the script's first output line, and turns each
 * line of the links file into a ServerProfile keyed by protocol. The health URL is also published
 * through ConnectivityCheck.DefaultsVariable, so checks made later in this process use it. Dispose
 * kills the proxy.py process tree and then deletes the temporary folder. xUnit shares one instance
 * across every class in the "engine" collection.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Tests.Engine;

/// <summary>
/// engines/ laid out by stubs/engines.sh in a temporary folder, and the provider stand-in
/// (stubs/provider/proxy.py) with its share links read into profiles. Needs tests/run.sh's
/// environment (stubs/env.sh) for the local CA.
/// </summary>
public sealed class ProviderFixture : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this folder already exists when
    /// Engines and links.txt are placed inside it; Dispose deletes it recursively.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("welvifen-engine-").FullName;
    public readonly string Engines;
    public readonly string HealthUrl;
    /// <summary>
    /// ToDictionary throws on a repeated key, so the links file may hold at most one link per
    /// protocol.
    /// </summary>
    public readonly IReadOnlyDictionary<string, ServerProfile> Profiles;
    private readonly Process provider;

    public ProviderFixture()
    {
        var stubs = Path.Combine(Repository, "stubs");
        // Child processes started after this line inherit the variable, so every gsettings call
        // from Gsettings or Run reads and writes the keyfile backend.
        Environment.SetEnvironmentVariable("GSETTINGS_BACKEND", "keyfile");
        Engines = Path.Combine(Folder, "engines");
        // Run throws if engines.sh exits with a non-zero code, so a failed layout stops the
        // fixture before proxy.py starts.
        Run("bash", Path.Combine(stubs, "engines.sh"), Engines);
        var links = Path.Combine(Folder, "links.txt");
        provider = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(stubs, "provider", "proxy.py"), "--links", links }, RedirectStandardOutput = true })!;
        // ReadLine blocks until proxy.py prints its first line. It returns null if the script
        // closes its output first, which becomes an exception here.
        var first = provider.StandardOutput.ReadLine() ?? throw new InvalidOperationException("proxy.py did not start");
        HealthUrl = $"https://127.0.0.1:{first.Split(' ')[1]}/generate_204";
        // The default probes point at the stand-in too, as the README's run command sets them.
        Environment.SetEnvironmentVariable(ConnectivityCheck.DefaultsVariable, HealthUrl);
        // The links file is read only after the first output line has arrived, which relies on
        // proxy.py having written the file by then.
        Profiles = File.ReadAllLines(links).Select(FromLink).ToDictionary(p => p.Protocol);
    }

    public static string Repository { get; } = FindRepository();

    /// <summary>
    /// The key is "schema key" separated by one space, e.g. "org.gnome.system.proxy mode" runs
    /// gsettings get org.gnome.system.proxy mode. The trimmed output keeps gsettings' quoting, so
    /// string values come back as "'manual'". The exit code is not checked.
    /// </summary>
    public static string Gsettings(string key)
    {
        var parts = key.Split(' ');
        var start = new ProcessStartInfo("gsettings") { ArgumentList = { "get", parts[0], parts[1] }, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full pipe cannot leave the two
        // processes waiting on each other.
        var value = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return value;
    }

    public static void Run(string file, params string[] arguments)
    {
        // Output is not redirected; only the exit code is checked, and any non-zero code throws.
        using var process = Process.Start(new ProcessStartInfo(file, arguments))!;
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + process.ExitCode);
    }

    /// <summary>A loopback port with no listener.</summary>
    public static int DeadPort()
    {
        // Port 0 lets the OS pick a free port. The using disposes the listener when the method
        // returns, so nothing listens on the returned port.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // The process tree is stopped before the folder holding links.txt is deleted.
        provider.Kill(entireProcessTree: true);
        provider.WaitForExit();
        Directory.Delete(Folder, true);
    }

    private static string FindRepository()
    {
        // Walks up from the test binaries' folder to the first folder containing stubs/engines.sh,
        // and throws if the file-system root is passed without finding it.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs", "engines.sh"))) return dir.FullName;
        throw new DirectoryNotFoundException("stubs/engines.sh");
    }

    /// <summary>The profile a share link of proxy.py stands for, as the subscription parser fills it.</summary>
    private static ServerProfile FromLink(string link)
    {
        if (link.StartsWith("vmess://"))
        {
            var json = JsonDocument.Parse(Convert.FromBase64String(link[8..])).RootElement;
            string Field(string name) => json.GetProperty(name).GetString()!;
            return new() { Id = "vmess", Protocol = "vmess", Name = Field("ps"), Host = Field("add"), Port = int.Parse(Field("port")), Credential = Field("id"), Method = Field("scy") };
        }
        var uri = new Uri(link);
        // Each parameter is split at its first '=' and its value unescaped, so "path=%2Fws" gives
        // "/ws". A parameter without '=' fails at p[1], and a repeated name fails in ToDictionary.
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        var profile = new ServerProfile
        {
            Id = uri.Scheme, Name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')), Host = uri.Host, Port = uri.Port,
            Credential = Uri.UnescapeDataString(uri.UserInfo), Network = query.GetValueOrDefault("type", "tcp"),
            Security = query.GetValueOrDefault("security", "none"), ServerName = query.GetValueOrDefault("sni", ""),
            Path = query.GetValueOrDefault("path", ""), HostHeader = query.GetValueOrDefault("host", ""),
            Method = query.GetValueOrDefault("encryption", ""), Protocol = uri.Scheme
        };
        // For ss links the user info is unpadded base64url. The Replace calls restore the standard
        // alphabet, and the length is padded to a multiple of four: 10 characters give (10 + 3) /
        // 4 * 4 = 12, so two '='. The decoded text is split at its first colon into method and
        // password. Id and Protocol become "shadowsocks", the key the tests look up.
        if (uri.Scheme != "ss") return profile;
        var info = Encoding.UTF8.GetString(Convert.FromBase64String(profile.Credential.Replace('-', '+').Replace('_', '/').PadRight((profile.Credential.Length + 3) / 4 * 4, '='))).Split(':', 2);
        return profile with { Id = "shadowsocks", Protocol = "shadowsocks", Method = info[0], Credential = info[1] };
    }
}

/// <summary>
/// Test classes marked [Collection("engine")] share the single ProviderFixture and do not run in
/// parallel with each other. This matters because they all change the same proxy settings.
/// </summary>
[CollectionDefinition("engine")]
public sealed class EngineCollection : ICollectionFixture<ProviderFixture>;
