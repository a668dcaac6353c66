/*
 * Loads and saves the app's SavedState as one protected file, profiles.dpapi, in the per-user
 * local application data folder or in a given directory. Load reads the bytes, passes them to
 * ProfileProtection.Unprotect, deserializes the JSON and runs Validate. Save runs the same
 * Validate, then serializes, protects and writes through a temporary file. Validate and
 * ValidateExtensions reject bad settings with ProfileException and return a normalized copy.
 * NormalizeSnapshot sends each stored snapshot back through Validate, so saved subscriptions meet
 * the same rules as the current one. Plaintext JSON buffers are zeroed after use.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

public sealed class SecureStore
{
    /// <summary>
    /// The store directory, also passed to ProfileProtection in PrepareDirectory, Protect and
    /// Unprotect.
    /// </summary>
    private readonly string folder;
    public SecureStore(string? directory = null)
    {
        // With DoNotVerify the path is returned even if the folder does not exist yet. Save
        // creates it through PrepareDirectory.
        folder = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            ProductIdentity.StorageName);
    }
    private string FilePath => Path.Combine(folder, "profiles.dpapi");

    public SavedState Load()
    {
        // With no file yet, a default SavedState is returned instead of an error.
        if (!File.Exists(FilePath)) return new();
        try
        {
            // Files over 16 MiB (16,777,216 bytes) are rejected before anything is read into
            // memory.
            if (new FileInfo(FilePath).Length > 16 * 1024 * 1024)
                throw new ProfileException(L10n.Text("Повреждён файл профиля."));
            var plain = ProfileProtection.Unprotect(File.ReadAllBytes(FilePath), folder);
            try
            {
                // A JSON null literal deserializes to null. Turning it into JsonException lets the
                // catch below report it like any other unreadable file.
                return Validate(JsonSerializer.Deserialize<SavedState>(plain) ?? throw new JsonException());
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException
            or UnauthorizedAccessException or ProfileException or ArgumentException or InvalidOperationException)
        {
            // Every listed failure, including ProfileException from the size check or Validate,
            // becomes one generic message. The file on disk is left untouched. Other exception
            // types propagate unchanged.
            throw new ProfileException(L10n.Text("Не удалось открыть сохранённую подписку. Файл сохранён; импортируйте ссылку повторно."));
        }
    }

    /// <summary>
    /// Checks ranges and shapes, throwing ProfileException on the first violation, and returns a
    /// normalized copy. Save and Load both use it, and NormalizeSnapshot calls it for nested
    /// snapshots.
    /// </summary>
    private static SavedState Validate(SavedState state)
    {
        // Runs first, so library, preset and notification settings are checked before the
        // top-level fields.
        state = ValidateExtensions(state);
        if (state.SuppressedUpdateVersion is { Length: > 0 } suppressed &&
            (suppressed.Length > 32 || !Version.TryParse(suppressed, out _)))
            throw new ProfileException(L10n.Text("Неподдерживаемый или повреждённый профиль."));
        if (state.AutomaticReportConsent is { } consent)
            _ = AutomaticReports.Endpoint(consent.Endpoint);
        if (!Enum.IsDefined(state.Theme) || !Enum.IsDefined(state.Palette) || !Enum.IsDefined(state.Mode) ||
            state.SchemaVersion != 1 || state.Servers is null || state.Servers.Count > SubscriptionParser.MaxServers)
            throw new ProfileException(L10n.Text("Неподдерживаемый или повреждённый профиль."));
        if (state.ControlEndpoint is { Length: > 0 })
        {
            ControlClient.ValidateEndpoint(state.ControlEndpoint);
            // A configured control endpoint needs a token and a device id of 32 hex digits (Guid
            // format N). Without an endpoint, both must be empty.
            if (!ControlClient.IsToken(state.ControlToken) || !Guid.TryParseExact(state.ControlDeviceId, "N", out _))
                throw new ProfileException(L10n.Text("Некорректные настройки поддержки."));
        }
        else if (state.ControlToken is { Length: > 0 } || state.ControlDeviceId is { Length: > 0 })
            throw new ProfileException(L10n.Text("Некорректные настройки поддержки."));
        if (state.FavoriteIds is null || state.FavoriteIds.Count > 1000)
            throw new ProfileException(L10n.Text("Некорректное избранное."));
        if (state.SubscriptionUrl is not null)
            _ = SubscriptionClient.ValidateUrl(state.SubscriptionUrl);
        // The update interval must be one of SubscriptionUpdates.Intervals, and the failure
        // counter must stay within 0 to 6.
        if (!SubscriptionUpdates.Intervals.Contains(state.SubscriptionUpdateHours) ||
            state.SubscriptionRefreshFailures is < 0 or > 6)
            throw new ProfileException(L10n.Text("Некорректный интервал обновления подписки."));
        if (state.PreviousSubscription is { } previous)
        {
            // The previous subscription is copied into a bare SavedState so it goes through this
            // same method, then is stored again as a snapshot.
            var validated = Validate(new SavedState
            {
                SubscriptionUrl = previous.SubscriptionUrl,
                Servers = previous.Servers,
                SelectedId = previous.SelectedId,
                FavoriteIds = previous.FavoriteIds,
                UpdatedAt = previous.UpdatedAt,
                ProviderName = previous.ProviderName,
                ProviderSupportUrl = previous.ProviderSupportUrl,
                ProviderChannelUrl = previous.ProviderChannelUrl,
                ProviderWebsiteUrl = previous.ProviderWebsiteUrl,
                ProviderMessage = previous.ProviderMessage,
                ProviderLogoPng = previous.ProviderLogoPng,
                ExpiresAt = previous.ExpiresAt,
                UsedBytes = previous.UsedBytes,
                TotalBytes = previous.TotalBytes
            });
            state = state with { PreviousSubscription = SubscriptionUpdates.Snapshot(validated) };
        }
        // The index is taken from the raw list before deduplication, so it still points at the
        // same position in normalized. For example, Servers [A, B] with SelectedId "B" gives index
        // 1, and normalized[1].Id is used.
        var selectedIndex = state.Servers.FindIndex(p => p is not null && p.Id == state.SelectedId);
        var normalized = state.Servers.Select(SubscriptionParser.ValidateProfile).ToList();
        // If the selected id is not found, the first server is chosen. With no servers, SelectedId
        // becomes null.
        var selected = selectedIndex >= 0 ? normalized[selectedIndex].Id : normalized.FirstOrDefault()?.Id;
        return state with
        {
            ProviderLogoPng = ProviderLogo.NormalizePng(state.ProviderLogoPng),
            ProviderMessage = SubscriptionMetadata.NormalizeMessage(state.ProviderMessage),
            ProviderName = SubscriptionMetadata.NormalizeName(state.ProviderName),
            ProviderSupportUrl = SubscriptionMetadata.NormalizeSupportUrl(state.ProviderSupportUrl),
            ProviderChannelUrl = SubscriptionMetadata.NormalizeProviderUrl(state.ProviderChannelUrl),
            ProviderWebsiteUrl = SubscriptionMetadata.NormalizeProviderUrl(state.ProviderWebsiteUrl),
            Servers = normalized.DistinctBy(p => p.Id).ToList(),
            SelectedId = selected,
            FavoriteIds = [.. state.FavoriteIds.Distinct().Where(id => normalized.Any(p => p.Id == id))]
        };
    }

    public void Save(SavedState state)
    {
        // Validation happens before anything is written, so an invalid state never reaches disk.
        state = Validate(state);
        ProfileProtection.PrepareDirectory(folder);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        // The limit is 1024 bytes under Load's 16 MiB cap. If protection adds up to 1024 bytes,
        // the file still passes Load.
        if (plain.Length > 16 * 1024 * 1024 - 1024)
        {
            CryptographicOperations.ZeroMemory(plain);
            throw new ProfileException(L10n.Text("Подписка и её резервная копия слишком велики."));
        }
        byte[] protectedData;
        try { protectedData = ProfileProtection.Protect(plain, folder); }
        finally { CryptographicOperations.ZeroMemory(plain); }
        // A unique temp name combined with CreateNew never overwrites an existing file.
        var tempPath = Path.Combine(folder, $"profiles-{Guid.NewGuid():N}.tmp");
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before the move replaces the
            // live file.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedData, 0, protectedData.Length);
                stream.Flush(true);
            }
            // The old profile is replaced only after a complete write. If the move does not
            // happen, the finally block deletes the temp file.
            File.Move(tempPath, FilePath, overwrite: true);
        }
        finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
    }

    /// <summary>
    /// Rejects a null history or library snapshot, then sends it through Validate as a state of its
    /// own.
    /// </summary>
    private static SubscriptionSnapshot NormalizeSnapshot(SubscriptionSnapshot? s)
    {
        if (s is null) throw new ProfileException(L10n.Text("Повреждена история подписок."));
        var normalized = Validate(new SavedState
        {
            SubscriptionUrl = s.SubscriptionUrl, ProviderName = s.ProviderName,
            ProviderSupportUrl = s.ProviderSupportUrl, ProviderChannelUrl = s.ProviderChannelUrl,
            ProviderWebsiteUrl = s.ProviderWebsiteUrl, ProviderMessage = s.ProviderMessage, ProviderLogoPng = s.ProviderLogoPng,
            Servers = s.Servers, SelectedId = s.SelectedId, FavoriteIds = s.FavoriteIds,
            UpdatedAt = s.UpdatedAt, ExpiresAt = s.ExpiresAt, UsedBytes = s.UsedBytes, TotalBytes = s.TotalBytes
        });
        return SubscriptionUpdates.Snapshot(normalized);
    }

    /// <summary>
    /// Checks the subscription library, presets, notifications and fallback URLs, and normalizes
    /// them. Validate calls it before anything else.
    /// </summary>
    private static SavedState ValidateExtensions(SavedState state)
    {
        // OtherSubscriptions must hold fewer than MaxSubscriptions entries, so together with the
        // active one the total is at most MaxSubscriptions. Notification keys are limited to 90
        // characters, and subscription ids to 64.
        if (state.ActiveSubscriptionId is null || !Regex.IsMatch(state.ActiveSubscriptionId, "^[a-zA-Z0-9_-]{1,64}$") ||
            state.OtherSubscriptions is null || state.OtherSubscriptions.Count >= SubscriptionLibrary.MaxSubscriptions ||
            state.SubscriptionHistory is null || state.SubscriptionHistory.Count > SubscriptionLibrary.MaxHistory ||
            state.FallbackUrls is null || state.FallbackUrls.Count > 2 ||
            state.Presets is null || state.Presets.Count > 12 ||
            state.NetworkPolicy is null || !L10n.IsSupported(state.Language) ||
            state.NotificationHistory is null || state.NotificationHistory.Count > 40 ||
            state.NotificationHistory.Keys.Any(k => !Regex.IsMatch(k, "^[a-zA-Z0-9_-]{1,90}$")) ||
            state.NotifyDays is < 1 or > 30 || state.NotifyTrafficPercent is < 1 or > 90)
            throw new ProfileException(L10n.Text("Некорректные дополнительные настройки."));

        // The set starts with the active id, so a library entry that repeats it, or repeats
        // another entry, fails ids.Add.
        var ids = new HashSet<string>([state.ActiveSubscriptionId]);
        var others = state.OtherSubscriptions.Select(entry =>
        {
            if (entry is null || entry.Id is null ||
                !Regex.IsMatch(entry.Id, "^[a-zA-Z0-9_-]{1,64}$") || !ids.Add(entry.Id) ||
                entry.History is null || entry.History.Count > SubscriptionLibrary.MaxHistory ||
                entry.FallbackUrls is null || entry.FallbackUrls.Count > 2 ||
                !SubscriptionUpdates.Intervals.Contains(entry.UpdateHours))
                throw new ProfileException(L10n.Text("Повреждена библиотека подписок."));
            // An unnamed entry gets a default localized name. Fallback URLs are stored as their
            // absolute form without duplicates.
            return entry with
            {
                Name = SubscriptionMetadata.NormalizeName(entry.Name) ?? L10n.Text("Подписка"),
                Snapshot = NormalizeSnapshot(entry.Snapshot),
                History = entry.History.Select(NormalizeSnapshot).ToList(),
                FallbackUrls = [.. entry.FallbackUrls.Select(u => SubscriptionClient.ValidateUrl(u).AbsoluteUri).Distinct()]
            };
        }).ToList();
        // A preset id must be a 32-hex-digit Guid. Its server id must be at most 128 characters
        // with no control characters. Among presets with the same id, only the first is kept.
        var presets = state.Presets.Select(p =>
        {
            if (p is null || !Enum.IsDefined(p.Mode) || p.Policy is null ||
                !Guid.TryParseExact(p.Id, "N", out _) ||
                p.SubscriptionId is not null && !Regex.IsMatch(p.SubscriptionId, "^[a-zA-Z0-9_-]{1,64}$") ||
                p.ServerId is not null && (p.ServerId.Length > 128 || p.ServerId.Any(char.IsControl)))
                throw new ProfileException(L10n.Text("Повреждён профиль подключения."));
            return p with { Name = SubscriptionMetadata.NormalizeName(p.Name) ?? L10n.Text("Профиль"), Policy = p.Policy.Validate() };
        }).DistinctBy(p => p.Id).ToList();
        // The pending migration URL is optional, but when present it must pass
        // SubscriptionClient.ValidateUrl and is stored as its absolute URI.
        return state with
        {
            SubscriptionLabel = SubscriptionMetadata.NormalizeName(state.SubscriptionLabel),
            OtherSubscriptions = others,
            Presets = presets,
            NetworkPolicy = state.NetworkPolicy.Validate(),
            SubscriptionHistory = state.SubscriptionHistory.Select(NormalizeSnapshot).ToList(),
            FallbackUrls = [.. state.FallbackUrls.Select(u => SubscriptionClient.ValidateUrl(u).AbsoluteUri).Distinct()],
            PendingMigrationUrl = state.PendingMigrationUrl is null
                ? null : SubscriptionClient.ValidateUrl(state.PendingMigrationUrl).AbsoluteUri
        };
    }
}
