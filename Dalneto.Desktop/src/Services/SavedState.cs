using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>Persisted client state — subscription, selection and preferences.</summary>
public sealed record SavedState
{
    /// <summary>The user's standing choice for sending Daily JSON reports automatically.</summary>
    public ReportConsent AutomaticReportConsent { get; init; }

    /// <summary>When the latest Daily JSON report was acknowledged by the configured endpoint.</summary>
    public DateTimeOffset? ReportDeliveredAt { get; init; }

    /// <summary>The local day on which the client last tried to deliver the Daily JSON report.</summary>
    public DateTimeOffset? ReportAttemptedAt { get; init; }

    /// <summary>
    /// Unsaved state starts on the subscription identified as "primary".
    /// </summary>
    public string ActiveSubscriptionId { get; init; } = "primary";

    public string? SubscriptionLabel { get; init; }

    /// <summary>
    /// A with-expression copy shares this list with the original record, so adding to it changes
    /// both; assign a new list when the original must stay as it was. The other list and dictionary
    /// properties behave the same way.
    /// </summary>
    public List<LibrarySubscription> OtherSubscriptions { get; init; } = [];

    public List<SubscriptionSnapshot> SubscriptionHistory { get; init; } = [];

    /// <summary>The subscription URL fallback pool.</summary>
    public List<string> FallbackUrls { get; init; } = [];

    /// <summary>A previous subscription URL retained while a migration is pending.</summary>
    public string? PendingMigrationUrl { get; init; }

    public List<ConnectionPreset> Presets { get; init; } = [];

    public NetworkPolicy NetworkPolicy { get; init; } = new();

    public bool ProtocolFallback { get; init; }

    /// <summary>Recently shown notifications, with the timestamp of the last notification.</summary>
    public Dictionary<string, DateTimeOffset> NotificationHistory { get; init; } = [];

    public bool NotifySubscription { get; init; } = true;

    public int NotifyDays { get; init; } = 3;

    public int NotifyTrafficPercent { get; init; } = 10;

    public string Language { get; init; } = "system";

    public bool GlobalHotkey { get; init; }

    public bool BrowserImport { get; init; }

    /// <summary>Base URL of the optional control agent. Empty disables the integration.</summary>
    public string ControlEndpoint { get; init; } = "";

    /// <summary>Device token used for the paired local control-agent event stream.</summary>
    public string ControlToken { get; init; } = "";

    /// <summary>Control-agent device identifier paired with <see cref="ControlToken"/>.</summary>
    public string ControlDeviceId { get; init; } = "";

    /// <summary>
    /// Saved state without this field reads as version 1, because the initializer supplies the
    /// value.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string? SubscriptionUrl { get; init; }

    public string? ProviderName { get; init; }

    public string? ProviderSupportUrl { get; init; }

    public string? ProviderChannelUrl { get; init; }

    public string? ProviderWebsiteUrl { get; init; }

    public string? ProviderMessage { get; init; }

    /// <summary>
    /// Held as a string, so the logo travels inside the saved state rather than as a separate file.
    /// </summary>
    public string? ProviderLogoPng { get; init; }

    public List<ServerProfile> Servers { get; init; } = [];

    public string? SelectedId { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }

    /// <summary>The provider's subscription expiry; null for non-expiring providers.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Traffic actually consumed, in bytes. Null until the provider sends usage data.</summary>
    public long? UsedBytes { get; init; }

    /// <summary>The provider's traffic quota, in bytes. Null while unknown.</summary>
    public long? TotalBytes { get; init; }

    public bool BypassLan { get; init; }

    /// <summary>
    /// Mode and Palette have no initializer, so unsaved state gets each enum's zero value, while
    /// Theme starts as Dark.
    /// </summary>
    public ConnectionMode Mode { get; init; }

    public AppTheme Theme { get; init; } = AppTheme.Dark;

    public AppPalette Palette { get; init; }

    /// <summary>A version the user has chosen to skip when it is first reported as available.</summary>
    public string SuppressedUpdateVersion { get; init; } = "";

    public bool StartWithWindows { get; init; }

    public bool AutoConnectOnLaunch { get; init; }

    public bool CloseToTray { get; init; }

    public bool HighContrast { get; init; }

    public bool ReducedMotion { get; init; }

    /// <summary>
    /// AutoRecover, NotifySubscription and UpdateSubscriptionOnConnect start as true; every other
    /// flag here starts as false until saved otherwise.
    /// </summary>
    public bool AutoRecover { get; init; } = true;

    /// <summary>True while the active profile is chosen by the app; false when the user has pinned
    /// a specific profile.</summary>
    public bool AutomaticSelection { get; init; }

    /// <summary>Profiles the user has marked as favourites, in no particular order.</summary>
    public List<string> FavoriteIds { get; init; } = [];

    /// <summary>Hours between client-driven background refreshes of the subscription.</summary>
    public int SubscriptionUpdateHours { get; init; } = 24;

    /// <summary>When true, a connect attempt checks the subscription first and refreshes it
    /// before applying the provider's config.</summary>
    public bool UpdateSubscriptionOnConnect { get; init; } = true;

    /// <summary>When the background subscription refresh last fired — success or failure.</summary>
    public DateTimeOffset? SubscriptionLastAttemptAt { get; init; }

    /// <summary>Earliest time a retry is allowed, applied after consecutive refresh failures.
    /// Null when the subscription is healthy.</summary>
    public DateTimeOffset? SubscriptionRetryAt { get; init; }

    /// <summary>Consecutive failure count — reset on success. Drives the backoff above.</summary>
    public int SubscriptionRefreshFailures { get; init; }

    /// <summary>The previously stored subscription snapshot, if any.</summary>
    public SubscriptionSnapshot? PreviousSubscription { get; init; }
}
