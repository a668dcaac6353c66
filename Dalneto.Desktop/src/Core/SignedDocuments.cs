using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalneto.Core;

/// <summary>
/// Documents the publisher signs. A signed release is the envelope {"manifest": base64 JSON, "signature":
/// base64 DER ECDSA P-256/SHA-256 over those JSON bytes}, checked against the key of the brand.
/// </summary>
public static partial class SignedDocuments
{
    private const int MaxBytes = 256 * 1024;
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private sealed record Envelope(string? Manifest, string? Signature);

    /// <summary>
    /// The release the document holds, once its signature (when signed), app id, platform and dates hold;
    /// otherwise a ProfileException whose message says why it was refused.
    /// </summary>
    public static ReleaseManifest Release(string json, string publicKey, string appId, string currentVersion, DateTimeOffset now, bool signed, string architecture)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ProfileException(L10n.Text("Издатель пока не опубликовал обновления."));
        if (json.Length > MaxBytes) throw Damaged();
        byte[] payload;
        if (signed)
        {
            byte[] signature;
            try
            {
                var envelope = JsonSerializer.Deserialize<Envelope>(json, Options) ?? throw new JsonException();
                payload = Convert.FromBase64String(envelope.Manifest ?? throw new JsonException());
                signature = Convert.FromBase64String(envelope.Signature ?? throw new JsonException());
            }
            catch (Exception error) when (error is JsonException or FormatException) { throw Damaged(); }
            using var key = ECDsa.Create();
            try
            {
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey ?? ""), out _);
                if (key.KeySize != 256) throw new CryptographicException();
            }
            catch (Exception error) when (error is FormatException or CryptographicException)
            {
                throw new ProfileException(L10n.Text("Ключ издателя для проверки обновлений не задан или повреждён."));
            }
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                throw new ProfileException(L10n.Text("Подпись обновления недействительна. Обновление отклонено."));
        }
        else payload = Encoding.UTF8.GetBytes(json);
        ReleaseManifest manifest;
        try { manifest = JsonSerializer.Deserialize<ReleaseManifest>(payload, Options) ?? throw new JsonException(); }
        catch (JsonException) { throw Damaged(); }
        if (!Version.TryParse(manifest.Version, out _) || manifest.Published == default || manifest.Expires <= manifest.Published
            || manifest.Rollout is < 0 or > 100 || (manifest.MinimumVersion is not null && !Version.TryParse(manifest.MinimumVersion, out _))
            || !Valid(manifest))
            throw Damaged();
        if (manifest.AppId != appId) throw new ProfileException(L10n.Text("Обновление выпущено для другого приложения. Обновление отклонено."));
        if (!manifest.Architecture.Equals(architecture, StringComparison.OrdinalIgnoreCase))
            throw new ProfileException(L10n.Text("Обновление собрано для другой платформы. Обновление отклонено."));
        // A day of leeway covers a wrong clock on either side; an expired manifest may be a replayed old one.
        if (manifest.Published > now.AddDays(1)) throw new ProfileException(L10n.Text("Манифест обновления ещё не вступил в силу. Проверьте дату и время на компьютере."));
        if (manifest.Expires <= now) throw new ProfileException(L10n.Text("Срок действия манифеста обновления истёк. Обновление отклонено."));
        if (manifest.MinimumVersion is not null && Version.Parse(currentVersion) < Version.Parse(manifest.MinimumVersion))
            throw new ProfileException(L10n.Format("Версию {0} нельзя обновить автоматически. Установите новую версию с сайта издателя.", currentVersion));
        return manifest;
    }

    /// <summary>
    /// Whether the staged rollout includes this installation: the cohort and version always hash to the
    /// same one of 100 slots, so a check repeated later gives the same answer.
    /// </summary>
    public static bool RolloutEligible(ReleaseManifest manifest, string cohort)
    {
        if (manifest.Rollout >= 100) return true;
        var slot = BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.Version + "\n" + cohort))) % 100;
        return slot < manifest.Rollout;
    }

    // A downloadable release names its package, catalog and blocks with their hashes; the change log
    // is opened in the browser, so it must be HTTPS.
    private static bool Valid(ReleaseManifest manifest) =>
        (manifest.ChangelogUrl is null || Uri.TryCreate(manifest.ChangelogUrl, UriKind.Absolute, out var changes) && changes.Scheme == Uri.UriSchemeHttps)
        && (manifest.Url is null || Address(manifest.Url) && Address(manifest.Catalog) && Address(manifest.Chunks)
            && Hash().IsMatch(manifest.Sha256 ?? "") && Hash().IsMatch(manifest.CatalogSha256 ?? "") && manifest.Bytes > 0 && manifest.CatalogBytes > 0);

    private static bool Address(string? value) => Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out var uri)
        && (!uri.IsAbsoluteUri || uri.Scheme == Uri.UriSchemeHttps);

    private static ProfileException Damaged() => new(L10n.Text("Манифест обновления повреждён. Обновление отклонено."));

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Hash();
}
