using System.Security.Cryptography;
using System.Text.Json;
using Dalneto.Core;

namespace Dalneto.Desktop.Services;

/// <summary>One probe of a server: the round trip in milliseconds, or null when it did not connect.</summary>
public sealed record ServerMeasurement(ServerProfile Profile, int? Milliseconds, DateTimeOffset CheckedAt)
{
    /// <summary>How long a measurement stands in for a new probe (automatic selection rechecks every 3 minutes).</summary>
    public static readonly TimeSpan FreshPeriod = TimeSpan.FromMinutes(3);

    /// <summary>The probe connected through the server and passed the health check.</summary>
    public bool Success => Milliseconds is >= 0;
    public bool Reachable => Success;
    /// <summary>Success for a profile that names at least one remote server (an address the count of physical servers holds).</summary>
    public bool RemoteReachable => Success && Profile.PhysicalServers.Count > 0;
    public long? Microseconds => Milliseconds is int value and >= 0 ? value * 1000L : null;

    /// <summary>True while the measurement is recent and was made on the profile whose hash is given.</summary>
    public bool FreshFor(string profileHash) =>
        profileHash == Hash(Profile) && DateTimeOffset.UtcNow - CheckedAt is var age && age >= TimeSpan.Zero && age < FreshPeriod;

    /// <summary>A hash of everything the probe connects with; the list-only members do not count.</summary>
    public static string Hash(ServerProfile profile) => Convert.ToHexStringLower(SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(profile with { Name = "", DisplayName = "", ListTitle = "", Description = "", CountryCode = "" })));
}
