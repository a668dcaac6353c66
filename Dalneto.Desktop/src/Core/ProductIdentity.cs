namespace Dalneto.Core;

/// <summary>
/// Who the program presents itself as: the built-in Welvifen identity, or the one a brand file
/// gives (see Branding.Load). The static names are fixed for every brand.
/// </summary>
public sealed record ProductIdentity
{
    public const string BuiltInAppId = "example.client.app";

    /// <summary>The folder name under the user's data folders, and the prefix of per-user names.</summary>
    public static string StorageName => "Welvifen";
    /// <summary>The name of the TUN interface.</summary>
    public static string TunnelName => "Welvifen";
    /// <summary>The link scheme of browser imports (welvifen://…).</summary>
    public static string Protocol => "welvifen";

    public static ProductIdentity Current { get; internal set; } = new();

    public string Name { get; init; } = "Welvifen";
    public string AppId { get; init; } = BuiltInAppId;
    /// <summary>The accent colour, #RRGGBB.</summary>
    public string Accent { get; init; } = "#28E9F5";
    /// <summary>The brand logo as base64 PNG, or null for the built-in mark.</summary>
    public string? LogoPng { get; init; }
    public string? SupportUrl { get; init; }
    /// <summary>Where automatic diagnostic reports go, or null when the brand takes none.</summary>
    public string? ReportUrl { get; init; }
    /// <summary>The HTTPS address of the signed release manifest, or null when the brand has no updates.</summary>
    public string? UpdateUrl { get; init; }
    /// <summary>The publisher's public key (base64 SubjectPublicKeyInfo, ECDSA P-256) that signs release manifests.</summary>
    public string PublicKey { get; init; } = "";
}
