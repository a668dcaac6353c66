using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalneto.Desktop.Services;

/// <summary>
/// Steps reported while an update is prepared; Retrying and FullPackage follow a failed attempt.
/// </summary>
public enum UpdatePreparationStage
{
    Downloading,
    Verifying,
    Extracting,
    Checking,
    Retrying,
    FullPackage,
}

/// <summary>
/// Says what triggered a subscription refresh: the timer, a new connection or the user.
/// </summary>
public enum SubscriptionRefreshReason
{
    Scheduled,
    Connected,
    Manual,
}
